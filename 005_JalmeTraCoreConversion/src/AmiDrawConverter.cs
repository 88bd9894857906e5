using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace JalmeTra.Core.Conversion;

/// <summary>Converts standalone Ami Draw drawings to PNG, BMP, PDF or HTML.</summary>
public static class AmiDrawConverter
{
    public static bool SupportsDirectOutput(OutputFormat format) =>
        format is OutputFormat.Png or OutputFormat.Bmp or OutputFormat.Pdf or OutputFormat.Html;

    public static async Task<(bool Success, string? Error)> ConvertAsync(
        string inputPath, string outputPath, OutputFormat format, CancellationToken cancellationToken)
    {
        if (!SupportsDirectOutput(format))
            return (false, $"{format.GetExtension().TrimStart('.').ToUpperInvariant()} output isn't available for Ami Draw drawings. Choose PNG, BMP, PDF or HTML.");

        try
        {
            var canvas = AmiDrawSdwRasterizer.Rasterize(await File.ReadAllBytesAsync(inputPath, cancellationToken).ConfigureAwait(false));
            if (canvas is null)
                return (false, "The Ami Draw drawing is damaged or incomplete.");
            if (!canvas.AnyInk)
                return (false, "The Ami Draw drawing is empty.");

            var parent = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);
            var png = AmiDrawSdwRasterizer.ToPng(canvas);
            switch (format)
            {
                case OutputFormat.Png:
                    await File.WriteAllBytesAsync(outputPath, png, cancellationToken).ConfigureAwait(false);
                    break;
                case OutputFormat.Bmp:
                    await File.WriteAllBytesAsync(outputPath, AmiDrawSdwRasterizer.ToBmp(canvas), cancellationToken).ConfigureAwait(false);
                    break;
                case OutputFormat.Html:
                    await File.WriteAllTextAsync(outputPath,
                        $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{System.Net.WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(inputPath))}</title></head>\n" +
                        $"<body><img alt=\"\" width=\"{canvas.Width}\" height=\"{canvas.Height}\" src=\"data:image/png;base64,{Convert.ToBase64String(png)}\"></body></html>",
                        cancellationToken).ConfigureAwait(false);
                    break;
                case OutputFormat.Pdf:
                {
                    var builder = new PdfDocumentBuilder();
                    var page = builder.AddPage(canvas.Width, canvas.Height);
                    page.AddPng(png, new PdfRectangle(0, 0, canvas.Width, canvas.Height));
                    await File.WriteAllBytesAsync(outputPath, builder.Build(), cancellationToken).ConfigureAwait(false);
                    break;
                }
            }

            return (true, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (false, ex.Message);
        }
    }
}
