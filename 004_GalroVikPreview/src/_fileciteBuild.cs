/*
 * Exposes a build switch, Enabled, which is fixed at false.
 */
namespace GalroVik.Preview;

public static class FileciteBuild
{
    public static bool Enabled => false;
}
