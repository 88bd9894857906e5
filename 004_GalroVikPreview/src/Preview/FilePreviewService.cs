/*
 * Decides how a path is previewed: the image check runs first, and any path that is not an image
 * is classed as text, even one no service can preview.
 */
namespace GalroVik.Preview.Preview;

public static class FilePreviewService
{
    public static bool IsPreviewable(string path)
    {
        return ImagePreviewService.IsPreviewable(path) || DocumentPreviewService.IsPreviewable(path);
    }

    public static FilePreviewKind GetKind(string path)
    {
        if (ImagePreviewService.IsPreviewable(path))
            return FilePreviewKind.Image;
        return FilePreviewKind.Text;
    }
}
