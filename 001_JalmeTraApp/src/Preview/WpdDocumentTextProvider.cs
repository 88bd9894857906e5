/*
 * Gives the library preview text from WordPerfect files: CanHandle accepts ".wpd" in any letter
 * case, and TryGetPreviewText extracts up to the character limit, returning false with a message
 * when no text comes back.
 */
using GalroVik.Preview.Abstractions;
using JalmeTra.Core.Metadata;

namespace JalmeTra.App.Preview;

/// <summary>
/// The Conversion Library's text view of WordPerfect sources, read with JalmeTra.Core's
/// <see cref="WpdTextExtractor"/>.
/// </summary>
public sealed class WpdDocumentTextProvider : IDocumentTextProvider
{
    public bool CanHandle(string path) =>
        string.Equals(System.IO.Path.GetExtension(path), ".wpd", StringComparison.OrdinalIgnoreCase);

    public string GetFormatLabel(string path) => "WordPerfect";

    public bool TryGetPreviewText(string path, int maxCharacters, out string text, out string error)
    {
        // A null result becomes "", so unreadable files and files with no text both take the
        // failure path below.
        text = WpdTextExtractor.ExtractText(path, maxCharacters) ?? "";
        error = text.Length == 0 ? "No text could be read from this WordPerfect file." : "";
        return text.Length > 0;
    }
}
