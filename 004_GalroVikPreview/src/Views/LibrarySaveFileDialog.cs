using System.Windows;
using GalroVik.Preview.Localization;

namespace GalroVik.Preview.Views;

/// <summary>One file type offered by <see cref="LibrarySaveFileDialog"/>, e.g. "HTML page" / ".html".</summary>
internal sealed class LibrarySaveFormatOption
{
    public required string DisplayName { get; init; }
    public required string Extension { get; init; }
}

/// <summary>Asks where to save an export, offering the given formats.</summary>
internal static class LibrarySaveFileDialog
{
    /// <summary>The chosen path, ending in the chosen format's extension; null when cancelled.</summary>
    public static string? Prompt(Window? owner, string title, string defaultFileName, IReadOnlyList<LibrarySaveFormatOption> formats)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = string.IsNullOrWhiteSpace(title) ? LibraryStrings.SaveDialog_DefaultTitle : title,
            FileName = defaultFileName,
            Filter = string.Join("|", formats.Select(f => $"{f.DisplayName} (*{f.Extension})|*{f.Extension}")),
            DefaultExt = formats.Count > 0 ? formats[0].Extension : "",
            AddExtension = true,
            OverwritePrompt = true,
        };
        if ((owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) != true)
            return null;

        // The filter index (1-based) names the chosen format; a name typed without it gets it added.
        var chosen = formats.Count > 0 ? formats[Math.Clamp(dialog.FilterIndex - 1, 0, formats.Count - 1)] : null;
        var path = dialog.FileName;
        if (chosen != null && !path.EndsWith(chosen.Extension, StringComparison.OrdinalIgnoreCase))
            path += chosen.Extension;
        return path;
    }
}
