/*
 * Contract for media backends that return an optional first-frame thumbnail path and an optional
 * probe result.
 */
namespace GalroVik.Preview.Abstractions;

public interface IMediaPreviewBackend
{
    string? TryGetFirstFrameThumbnailPath(string absoluteMediaPath);

    MediaProbeResult? TryProbe(string absoluteMediaPath);
}
