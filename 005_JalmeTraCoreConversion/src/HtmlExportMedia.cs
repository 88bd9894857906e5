/*
 * Moves an HTML export and the local files it links to into the output folder. A regex visits each
 * double-quoted src or href. Bare file names that exist beside the produced HTML are copied under
 * a new name, the original is deleted, and the reference is rewritten. A dictionary maps each
 * original name to its new one, so repeated references share one copy. The rewritten HTML is then
 * written to the output path; the produced HTML file itself is left in place.
 */
using System.Text.RegularExpressions;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Moves an HTML export and the image files it references (written beside it by LibreOffice)
/// to the final output, renaming the images after the output so exports sharing a folder never
/// collide.
/// </summary>
public static class HtmlExportMedia
{
    /// <summary>
    /// Only double-quoted values match; single-quoted or unquoted attributes are left untouched.
    /// </summary>
    private static readonly Regex Reference = new("(?<attr>(?:src|href)\\s*=\\s*\")(?<ref>[^\"]+)\"", RegexOptions.IgnoreCase);

    public static void FinalizeHtmlWithMedia(string producedHtmlPath, string outputPath, Action<string>? log)
    {
        var sourceDir = Path.GetDirectoryName(Path.GetFullPath(producedHtmlPath))!;
        var outputDir = Path.GetDirectoryName(Path.GetFullPath(outputPath))!;
        Directory.CreateDirectory(outputDir);
        var producedStem = Path.GetFileNameWithoutExtension(producedHtmlPath);
        var outputStem = Path.GetFileNameWithoutExtension(outputPath);

        var html = File.ReadAllText(producedHtmlPath);
        var moved = new Dictionary<string, string>(StringComparer.Ordinal);
        html = Reference.Replace(html, m =>
        {
            var reference = m.Groups["ref"].Value;
            // A colon (scheme or drive), a slash, a backslash or a leading # means the reference
            // is not a plain file beside the HTML, so it is kept as is.
            if (reference.Contains(':') || reference.Contains('/') || reference.Contains('\\') || reference.StartsWith('#'))
                return m.Value;
            var name = Uri.UnescapeDataString(reference);
            var mediaPath = Path.Combine(sourceDir, name);
            if (!File.Exists(mediaPath) || string.Equals(name, Path.GetFileName(producedHtmlPath), StringComparison.OrdinalIgnoreCase))
                return m.Value;

            if (!moved.TryGetValue(name, out var newName))
            {
                // With producedStem tmp1, image tmp1_html_a.png and output Report.html, the copy
                // is Report_html_a.png; an image not starting with the stem, such as img.png,
                // becomes Report_img.png.
                newName = name.StartsWith(producedStem, StringComparison.Ordinal)
                    ? outputStem + name[producedStem.Length..]
                    : outputStem + "_" + name;
                File.Copy(mediaPath, Path.Combine(outputDir, newName), overwrite: true);
                TryDelete(mediaPath);
                moved[name] = newName;
            }

            // The new name is escaped again so spaces and similar characters stay valid in the
            // attribute.
            return m.Groups["attr"].Value + Uri.EscapeDataString(newName) + "\"";
        });

        File.WriteAllText(outputPath, html);
        if (moved.Count > 0)
            log?.Invoke($"HTML export: moved {moved.Count} media file(s) beside {Path.GetFileName(outputPath)}");
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
