/*
 * Compiles converted Markdown files into a folder-based knowledge-map bundle and reads such
 * bundles back. Compile writes one concept file per input, prefixed with YAML frontmatter built
 * from the source path, then writes index.md and log.md at the bundle root and, if asked, raw
 * copies under _markdown. LoadBundle and ReadBodyForPreview read concept files through
 * ParseFrontmatter, which reverses BuildFrontmatter, and LoadBundle skips the index, the log and
 * the _markdown copies. Concept paths come from each source path relative to a root, sanitized and
 * made unique within one Compile call.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Lightweight Open Knowledge Format (OKF v0.2) bundle under <c>knowledge-map/</c>.
/// </summary>
public static class OkfKnowledgeMapCompiler
{
    public const string BundleFolderName = "knowledge-map";
    /// <summary>
    /// LoadBundle recognises this folder by the literal _markdown/ prefix, so that check must
    /// change with it.
    /// </summary>
    public const string MarkdownStagingFolderName = "_markdown";

    /// <summary>
    /// SourcePath supplies the title, the type and the concept path, MarkdownPath supplies the
    /// body, and DetectedFormatLabel, when present, feeds the type and the source_format field.
    /// </summary>
    public sealed class ConceptInput
    {
        public required string SourcePath { get; init; }
        public required string MarkdownPath { get; init; }
        public string? DetectedFormatLabel { get; init; }
    }

    /// <summary>
    /// ConceptCount and ConceptRelativePaths count only inputs whose every step completed; Errors
    /// holds one line per skipped or failed input.
    /// </summary>
    public sealed class CompileResult
    {
        public required string BundleRoot { get; init; }
        public int ConceptCount { get; set; }
        public List<string> ConceptRelativePaths { get; } = new();
        public List<string> Errors { get; } = new();
    }

    /// <summary>
    /// Inputs are handled in order and independently: a missing Markdown file or any exception adds
    /// to Errors and the loop moves on. Cancellation is checked outside the try, so it escapes as
    /// OperationCanceledException, and index.md and log.md are then not written.
    /// </summary>
    public static CompileResult Compile(
        string outputBaseDirectory,
        string sourceRootPath,
        IReadOnlyList<ConceptInput> inputs,
        bool keepMarkdownCopies,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputBaseDirectory);
        var bundleRoot = Path.Combine(outputBaseDirectory, BundleFolderName);
        Directory.CreateDirectory(bundleRoot);

        var result = new CompileResult { BundleRoot = bundleRoot };
        var index = new List<(string RelativePath, string Title, string Type)>();
        // Seeded with the root index.md and log.md so that no concept takes those names; matching
        // ignores case, so A.md and a.md collide. A path stays reserved even if its write later
        // fails.
        var usedConceptPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "index.md", "log.md" };

        foreach (var input in inputs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(input.MarkdownPath) || !File.Exists(input.MarkdownPath))
            {
                result.Errors.Add($"Missing Markdown for {input.SourcePath}");
                continue;
            }

            try
            {
                var body = File.ReadAllText(input.MarkdownPath);
                // If the source lies outside sourceRootPath, only its file name is used, which
                // puts the concept at the bundle root.
                var relativeSource = GetRelativePathSafe(sourceRootPath, input.SourcePath);
                // Two sources that map to the same concept path, such as a.doc and a.wpd, or a
                // source that maps to index.md or log.md, get a numbered suffix.
                var conceptRelative = MakeUniqueConceptPath(ToConceptRelativePath(relativeSource), usedConceptPaths);
                var conceptFull = Path.Combine(bundleRoot, conceptRelative.Replace('/', Path.DirectorySeparatorChar));

                var dir = Path.GetDirectoryName(conceptFull);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // The title comes from the raw source name, not the sanitized concept name, so Q1
                // budget.wk1 keeps its space.
                var title = Path.GetFileNameWithoutExtension(input.SourcePath);
                var conceptType = InferConceptType(input.DetectedFormatLabel, input.SourcePath);
                var frontmatter = BuildFrontmatter(
                    type: conceptType,
                    title: title,
                    sourcePath: input.SourcePath,
                    relativeSourcePath: relativeSource,
                    detectedFormat: input.DetectedFormatLabel ?? "");

                // Written as UTF-8 without a byte order mark; an existing file at that path is
                // replaced.
                File.WriteAllText(conceptFull, frontmatter + body, new UTF8Encoding(false));

                if (keepMarkdownCopies)
                {
                    // The copy mirrors the concept path, so reports/a.md goes to
                    // _markdown/reports/a.md, overwriting any earlier copy.
                    var stagingRelative = Path.Combine(MarkdownStagingFolderName, conceptRelative);
                    var stagingFull = Path.Combine(bundleRoot, stagingRelative.Replace('/', Path.DirectorySeparatorChar));
                    var stagingDir = Path.GetDirectoryName(stagingFull);
                    if (!string.IsNullOrEmpty(stagingDir))
                        Directory.CreateDirectory(stagingDir);
                    File.Copy(input.MarkdownPath, stagingFull, overwrite: true);
                }

                index.Add((conceptRelative.Replace('\\', '/'), title, conceptType));
                result.ConceptRelativePaths.Add(conceptRelative.Replace('\\', '/'));
            }
            catch (Exception ex)
            {
                result.Errors.Add($"{input.SourcePath}: {ex.Message}");
            }
        }

        result.ConceptCount = index.Count;
        WriteIndex(bundleRoot, index);
        WriteLog(bundleRoot, index.Count, result.Errors.Count);
        return result;
    }

    /// <summary>
    /// A missing folder gives an empty list, and a null or negative maxBodyChars keeps full bodies.
    /// A missing title falls back to the file name, a missing type to Document, and a missing
    /// description to an empty string.
    /// </summary>
    public static IReadOnlyList<OkfConceptInfo> LoadBundle(string bundleRoot, int? maxBodyChars = null)
    {
        if (!Directory.Exists(bundleRoot))
            return Array.Empty<OkfConceptInfo>();

        var list = new List<OkfConceptInfo>();
        foreach (var md in Directory.EnumerateFiles(bundleRoot, "*.md", SearchOption.AllDirectories))
        {
            var name = Path.GetFileName(md);
            // Matches by file name at any depth, not only at the bundle root.
            if (name.Equals("index.md", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("log.md", StringComparison.OrdinalIgnoreCase))
                continue;

            var rel = Path.GetRelativePath(bundleRoot, md).Replace('\\', '/');
            if (rel.StartsWith("_markdown/", StringComparison.OrdinalIgnoreCase))
                continue;

            var text = File.ReadAllText(md);
            ParseFrontmatter(text, out var meta, out var body);
            if (maxBodyChars is { } max && max >= 0 && body.Length > max)
                body = body[..max];

            list.Add(new OkfConceptInfo
            {
                AbsolutePath = md,
                RelativePath = rel,
                Title = meta.TryGetValue("title", out var t) && !string.IsNullOrWhiteSpace(t)
                    ? t
                    : Path.GetFileNameWithoutExtension(md),
                Type = meta.TryGetValue("type", out var ty) && !string.IsNullOrWhiteSpace(ty) ? ty : "Document",
                Body = body,
                Description = meta.TryGetValue("description", out var d) ? d : ""
            });
        }

        return list.OrderBy(c => c.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// A blank path or missing file gives an empty body with truncated false. Example: a body of
    /// 5000 characters with maxBodyChars 2000 returns the first 2000 characters with truncated
    /// true.
    /// </summary>
    public static string ReadBodyForPreview(string absolutePath, int maxBodyChars, out bool truncated)
    {
        truncated = false;
        if (string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
            return "";
        ParseFrontmatter(File.ReadAllText(absolutePath), out _, out var body);
        if (maxBodyChars >= 0 && body.Length > maxBodyChars)
        {
            truncated = true;
            return body[..maxBodyChars];
        }

        return body;
    }

    private static void WriteIndex(string bundleRoot, List<(string RelativePath, string Title, string Type)> concepts)
    {
        var sb = new StringBuilder();
        sb.AppendLine("---");
        sb.AppendLine("type: Index");
        sb.AppendLine("title: Knowledge Map");
        sb.AppendLine("description: Browsable map of converted legacy files (Open Knowledge Format).");
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("# Knowledge Map");
        sb.AppendLine();
        sb.AppendLine($"Generated by Legacy File Converter. **{concepts.Count}** concept(s).");
        sb.AppendLine();
        sb.AppendLine("## Documents");
        sb.AppendLine();
        foreach (var c in concepts.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            var linkTarget = c.RelativePath.StartsWith('/') ? c.RelativePath[1..] : c.RelativePath;
            // Each segment is percent-encoded on its own so the slashes stay as separators: My
            // Docs/a-b.md becomes My%20Docs/a-b.md, because directory names are not sanitized.
            linkTarget = string.Join("/", linkTarget.Split('/').Select(s => Uri.EscapeDataString(s)));
            sb.AppendLine($"- [{EscapeMarkdownLinkText(c.Title)}]({linkTarget}) `{c.Type}`");
        }

        File.WriteAllText(Path.Combine(bundleRoot, "index.md"), sb.ToString(), new UTF8Encoding(false));
    }

    private static void WriteLog(string bundleRoot, int conceptCount, int errorCount)
    {
        var sb = new StringBuilder();
        sb.AppendLine("---");
        sb.AppendLine("type: Log");
        sb.AppendLine("title: Compile log");
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("# Compile log");
        sb.AppendLine();
        // Uses local time, unlike the UTC timestamp in each concept's frontmatter.
        sb.AppendLine($"- **When:** {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"- **Concepts:** {conceptCount}");
        sb.AppendLine($"- **Errors:** {errorCount}");
        sb.AppendLine();
        File.WriteAllText(Path.Combine(bundleRoot, "log.md"), sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Every value passes through YamlEscape, source_format is written only for a non-blank label,
    /// and the trailing blank line separates the frontmatter from the body.
    /// </summary>
    private static string BuildFrontmatter(
        string type,
        string title,
        string sourcePath,
        string relativeSourcePath,
        string detectedFormat)
    {
        var sb = new StringBuilder();
        sb.AppendLine("---");
        sb.AppendLine($"type: {YamlEscape(type)}");
        sb.AppendLine($"title: {YamlEscape(title)}");
        sb.AppendLine($"description: Converted from {YamlEscape(Path.GetFileName(sourcePath))}");
        sb.AppendLine($"source_path: {YamlEscape(sourcePath)}");
        sb.AppendLine($"source_relative: {YamlEscape(relativeSourcePath.Replace('\\', '/'))}");
        if (!string.IsNullOrWhiteSpace(detectedFormat))
            sb.AppendLine($"source_format: {YamlEscape(detectedFormat)}");
        sb.AppendLine("tags: [legacy-conversion, knowledge-map]");
        sb.AppendLine($"timestamp: {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}");
        sb.AppendLine("---");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Checks run in order: spreadsheet, presentation, then image. A label that names both
    /// spreadsheet and image therefore gives Spreadsheet. Both inputs are lowercased first, so a
    /// .JPG file with no label gives Image.
    /// </summary>
    private static string InferConceptType(string? detectedFormatLabel, string sourcePath)
    {
        var label = (detectedFormatLabel ?? "").ToLowerInvariant();
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (label.Contains("spreadsheet") || ext is ".123" or ".wk1" or ".wk3" or ".wq1" or ".xls" or ".xlsx" or ".csv")
            return "Spreadsheet";
        if (label.Contains("presentation") || ext is ".ppt" or ".pptx" or ".shw")
            return "Presentation";
        if (label.Contains("image") || ext is ".jpg" or ".jpeg" or ".png" or ".tif" or ".tiff" or ".heic" || CameraRawFormats.IsCameraRawExtension(ext))
            return "Image";
        return "Document";
    }

    /// <summary>
    /// Example: Reports\2001\Q1 budget.wk1 becomes Reports/2001/Q1-budget.md. Only the file name is
    /// sanitized, and an empty path or a name that sanitizes to nothing becomes document.md.
    /// </summary>
    private static string ToConceptRelativePath(string relativeSourcePath)
    {
        var normalized = relativeSourcePath.Replace('\\', '/').TrimStart('/');
        if (string.IsNullOrWhiteSpace(normalized))
            normalized = "document.md";
        var dir = Path.GetDirectoryName(normalized)?.Replace('\\', '/') ?? "";
        var fileBase = Path.GetFileNameWithoutExtension(normalized);
        fileBase = SanitizeFileName(fileBase);
        if (string.IsNullOrWhiteSpace(fileBase))
            fileBase = "document";
        var mdName = fileBase + ".md";
        return string.IsNullOrEmpty(dir) ? mdName : dir + "/" + mdName;
    }

    /// <summary>
    /// Tries the given path, then stem-2.md, stem-3.md and so on until HashSet.Add succeeds, which
    /// also reserves the name it returns; for example, a taken docs/a.md gives docs/a-2.md. Cutting
    /// three characters for the stem relies on the .md suffix that ToConceptRelativePath always
    /// adds.
    /// </summary>
    private static string MakeUniqueConceptPath(string conceptRelative, HashSet<string> used)
    {
        var candidate = conceptRelative;
        var stem = conceptRelative[..^3];
        for (var n = 2; !used.Add(candidate); n++)
            candidate = $"{stem}-{n}.md";
        return candidate;
    }

    /// <summary>
    /// Characters invalid in file names on the current platform become '-', runs of whitespace
    /// become one '-', and leading or trailing '-' and '.' are trimmed. Example: "  .notes "
    /// becomes "-.notes-" and then notes.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
            sb.Append(invalid.Contains(ch) ? '-' : ch);
        return Regex.Replace(sb.ToString(), @"\s+", "-").Trim('-', '.');
    }

    /// <summary>
    /// Example: root C:\src with file C:\other\a.doc gives ..\other\a.doc, which has a .. segment,
    /// so a.doc is returned. A rooted result, as when the paths have different roots, or any
    /// exception also gives the file name alone.
    /// </summary>
    private static string GetRelativePathSafe(string root, string fullPath)
    {
        try
        {
            var relative = Path.GetRelativePath(root, fullPath);
            // A path outside the root also falls back to the file name alone.
            if (Path.IsPathRooted(relative) || relative.Split('/', '\\').Contains(".."))
                return Path.GetFileName(fullPath);
            return relative;
        }
        catch
        {
            return Path.GetFileName(fullPath);
        }
    }

    /// <summary>
    /// Null or empty input gives two double-quote characters, an empty YAML string. A value with
    /// any listed character, a newline or a space at either end is wrapped in double quotes with
    /// backslashes and quotes escaped, so Q1: Budget is written quoted.
    /// </summary>
    private static string YamlEscape(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "\"\"";
        if (value.IndexOfAny(new[] { ':', '#', '{', '}', '[', ']', ',', '&', '*', '?', '|', '>', '<', '=', '!', '%', '@', '`', '"', '\'' }) >= 0
            || value.Contains('\n') || value.StartsWith(' ') || value.EndsWith(' '))
        {
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        return value;
    }

    private static string EscapeMarkdownLinkText(string text) =>
        text.Replace("[", "\\[").Replace("]", "\\]");

    /// <summary>
    /// Frontmatter counts only when the text starts with --- and a line break, and only once a
    /// later line trims to ---. Otherwise meta stays empty and body is the whole text.
    /// </summary>
    private static void ParseFrontmatter(string text, out Dictionary<string, string> meta, out string body)
    {
        meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        body = text;
        if (!text.StartsWith("---\r\n", StringComparison.Ordinal) && !text.StartsWith("---\n", StringComparison.Ordinal))
            return;

        var start = text.StartsWith("---\r\n", StringComparison.Ordinal) ? 5 : 4;
        var index = start;
        // When the text ends in a newline, index can reach text.Length; the slice is then empty
        // and the loop stops at lineEnd < 0.
        while (index <= text.Length)
        {
            var lineEnd = text.IndexOf('\n', index);
            var line = lineEnd >= 0 ? text[index..lineEnd] : text[index..];
            if (line.EndsWith('\r'))
                line = line[..^1];

            // The lines between the two markers become meta, and everything after the closing
            // line, with its leading line breaks removed, becomes the body.
            if (line.Trim().Equals("---", StringComparison.Ordinal))
            {
                var yaml = text[start..index].Trim('\r', '\n');
                var afterClose = lineEnd < 0 ? text.Length : lineEnd + 1;
                body = text[afterClose..].TrimStart('\r', '\n');
                foreach (var raw in yaml.Split('\n'))
                {
                    var t = raw.TrimEnd('\r');
                    // Splits at the first colon only, so source_path: C:\docs\a.doc keeps
                    // C:\docs\a.doc. Lines with no key are skipped, a later duplicate key wins,
                    // and outer double quotes are stripped.
                    var colon = t.IndexOf(':');
                    if (colon <= 0)
                        continue;
                    var key = t[..colon].Trim();
                    var val = t[(colon + 1)..].Trim().Trim('"');
                    if (!string.IsNullOrEmpty(key))
                        meta[key] = val;
                }

                return;
            }

            if (lineEnd < 0)
                break;
            index = lineEnd + 1;
        }
    }
}

/// <summary>
/// One entry from LoadBundle; RelativePath uses '/', and Body may be truncated.
/// </summary>
public sealed class OkfConceptInfo
{
    public required string AbsolutePath { get; init; }
    public required string RelativePath { get; init; }
    public required string Title { get; init; }
    public required string Type { get; init; }
    public required string Body { get; init; }
    public string Description { get; init; } = "";
}
