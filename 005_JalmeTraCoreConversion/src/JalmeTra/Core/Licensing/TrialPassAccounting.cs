namespace JalmeTra.Core.Licensing;

/// <summary>
/// A run converts the same files once per chosen format; the trial is charged for the files of the
/// first format pass only.
/// </summary>
public static class TrialPassAccounting
{
    public static int FilesToRecord(bool isTrial, bool isFirstPass, int successCount) =>
        isTrial && isFirstPass ? successCount : 0;
}
