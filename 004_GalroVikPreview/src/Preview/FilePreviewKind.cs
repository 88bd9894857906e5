/*
 * The two preview kinds a file can be given: image or text.
 */
namespace GalroVik.Preview.Preview;

public enum FilePreviewKind
{
    Image,
    Text,
}
