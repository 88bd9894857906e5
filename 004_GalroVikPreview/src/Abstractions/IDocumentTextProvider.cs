/*
 * Contract for providers that claim a path, label its format, and return preview text capped at a
 * character limit or an error.
 */
namespace GalroVik.Preview.Abstractions;

public interface IDocumentTextProvider
{
    bool CanHandle(string path);

    string GetFormatLabel(string path);

    bool TryGetPreviewText(string path, int maxCharacters, out string text, out string error);
}
