using System.IO;
using System.Globalization;
using GalroVik.Preview.Preview;
using HEICConverter.Core.Conversion;

namespace HEICConverter.Core.Preview;

/// <summary>The inline preview: a PNG of the image scaled to fit a box, and its pixel size, through ImageMagick.</summary>
public sealed class PreviewService
{
    private readonly Lazy<string?> _magickPath = new(MagickCommand.Find);

    /// <summary>PNG bytes of the image with its longest side at most maxSize; empty when ImageMagick is missing or fails.</summary>
    public async Task<byte[]> GeneratePreviewAsync(string path, int maxSize, CancellationToken cancellationToken)
    {
        if (_magickPath.Value is not { } magick)
            return [];
        var (exitCode, output, _) = await MagickCommand.RunAsync(magick,
            [path + "[0]", "-auto-orient", "-thumbnail", $"{maxSize}x{maxSize}>", "png:-"], cancellationToken).ConfigureAwait(false);
        return exitCode == 0 ? output : [];
    }

    public async Task<BasicImageMetadata> GetBasicMetadataAsync(string path, CancellationToken cancellationToken)
    {
        var metadata = new BasicImageMetadata { FileName = Path.GetFileName(path), FileSize = new FileInfo(path).Length };
        if (_magickPath.Value is not { } magick)
            return metadata;
        var (exitCode, output, _) = await MagickCommand.RunAsync(magick,
            [path + "[0]", "-auto-orient", "-format", "%w %h", "info:"], cancellationToken).ConfigureAwait(false);
        var parts = System.Text.Encoding.ASCII.GetString(output).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (exitCode == 0 && parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width)
            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
        {
            metadata.Width = width;
            metadata.Height = height;
        }
        return metadata;
    }
}
