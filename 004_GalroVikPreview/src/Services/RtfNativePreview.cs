using System.IO;
using System.Windows;
using System.Windows.Documents;

namespace GalroVik.Preview.Services;

/// <summary>RTF shown natively: WPF reads it into the FlowDocument of the tab's RTF host.</summary>
internal static class RtfNativePreview
{
    public static bool CanPreview(string extension) =>
        string.Equals(extension, ".rtf", StringComparison.OrdinalIgnoreCase);

    /// <summary>Throws when the file cannot be read or is not RTF.</summary>
    public static FlowDocument Load(string path)
    {
        var document = new FlowDocument();
        using var stream = File.OpenRead(path);
        new TextRange(document.ContentStart, document.ContentEnd).Load(stream, DataFormats.Rtf);
        return document;
    }
}
