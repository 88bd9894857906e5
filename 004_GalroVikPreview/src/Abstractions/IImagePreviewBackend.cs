/*
 * Contract for recognising image paths and looking up a Magick path, which may be null.
 */
namespace GalroVik.Preview.Abstractions;

public interface IImagePreviewBackend
{
    bool IsImage(string path);

    string? FindMagickPath();
}
