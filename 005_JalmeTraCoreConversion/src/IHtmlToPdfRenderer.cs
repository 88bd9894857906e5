namespace JalmeTra.Core.Conversion;

/// <summary>Renders HTML to a PDF file; the app supplies one (Core has no HTML engine of its own).</summary>
public interface IHtmlToPdfRenderer
{
    bool IsAvailable { get; }

    Task<bool> RenderAsync(string html, string outputPath, PdfPageSetup pageSetup, CancellationToken cancellationToken = default);
}

/// <summary>Page setup for an HTML-to-PDF render.</summary>
public sealed class PdfPageSetup
{
    public static PdfPageSetup Default { get; } = new();
}
