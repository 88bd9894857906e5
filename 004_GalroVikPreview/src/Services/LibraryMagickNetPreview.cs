namespace GalroVik.Preview.Services;

/// <summary>OpenCL switch for the ImageMagick the library drives (magick processes started from this one).</summary>
internal static class LibraryMagickNetPreview
{
    /// <summary>ImageMagick reads MAGICK_OCL_DEVICE at start; OFF keeps every later magick child off OpenCL.</summary>
    public static void DisableOpenCl() =>
        Environment.SetEnvironmentVariable("MAGICK_OCL_DEVICE", "OFF");
}
