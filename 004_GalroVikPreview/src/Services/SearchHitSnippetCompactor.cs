/*
 * Turns a raw full-text search snippet into a short display: recognised photo metadata lines
 * become up to three chips, and the other text becomes an excerpt with collapsed whitespace and a
 * length cap. Compact splits the snippet into lines, pulls attribute lines out with one regex,
 * skips lines equal to the title, and builds the chips in a fixed order. When any chip exists the
 * excerpt stays empty. Otherwise the leftover lines are joined and capped by CollapseAndCap,
 * falling back to the whole raw snippet if nothing was left.
 */
using System.Collections.Generic;

using System.Text;
using System.Text.RegularExpressions;
namespace GalroVik.Preview.Services;

/// <summary>
/// One pass that turns a raw FTS <c>snippet()</c> into compact chips plus a short excerpt.
/// Photo metadata lines (place-name, camera, taken, …) become <see cref="DetailChips"/>;
/// the remaining text becomes <see cref="SnippetText"/>.
/// </summary>
internal sealed record SearchHitSnippetCompact(
    IReadOnlyList<string> DetailChips,
    string SnippetText)
{
    /// <summary>Chip row under the title; empty when only plain text matched.</summary>
    public bool HasDetails => DetailChips.Count > 0;

    /// <summary>Short body preview for the list, not the whole index entry.</summary>
    public bool HasSnippet => !string.IsNullOrWhiteSpace(SnippetText);

    /// <summary>
    /// Chips "Harbour" and "Camera X" give "Harbour · Camera X"; with no chips the result is empty.
    /// </summary>
    public string DetailLine => DetailChips.Count > 0 ? string.Join(" · ", DetailChips) : "";
}

internal static class SearchHitSnippetCompactor
{
    public const int DefaultMaxSnippetChars = 160;

    /// <summary>
    /// Matches a whole line. The key ignores case, and spaces are allowed around the colon.
    /// Alternation order does not matter here, because a colon must follow the key.
    /// </summary>
    private static readonly Regex AttributeLine = new(
        @"^(place-name|place|taken|camera|dimensions|orientation)\s*:\s*(.+)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Chips: place-name, else place, then taken, then camera - dimension/orientation skipped.</summary>
    public static SearchHitSnippetCompact Compact(
        string? snippet,
        string? title = null,
        int maxSnippetChars = DefaultMaxSnippetChars)
    {
        // A null or blank snippet gives no chips and empty text.
        if (string.IsNullOrWhiteSpace(snippet))
            return new SearchHitSnippetCompact(Array.Empty<string>(), "");

        // Turns CRLF and lone CR into LF so a single split handles all three line endings.
        string normalized = snippet.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        string[] lines = normalized.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        string? placeName = null, place = null, taken = null, camera = null;
        List<string> secondary = [];

        foreach (string line in lines)
        {
            string t = line.Trim();
            // Bare ellipsis lines carry no text and are dropped.
            if (t.Length == 0 || t == "…" || t == "...") continue;
            // A line repeating the title, ignoring case, adds nothing and is skipped.
            if (!string.IsNullOrWhiteSpace(title) &&
                string.Equals(t, title.Trim(), StringComparison.OrdinalIgnoreCase))
                continue;

            Match m = AttributeLine.Match(t);
            if (m.Success)
            {
                string key = m.Groups[1].Value.ToLowerInvariant();
                string value = m.Groups[2].Value.Trim();
                // An attribute line whose value trims to nothing is dropped entirely, not kept as
                // text.
                if (value.Length == 0) continue;
                switch (key)
                {
                    // If a key appears twice, the later line overwrites the earlier one.
                    case "place-name":
                        placeName = value;
                        continue;
                    case "place":
                        place = value;
                        continue;
                    case "taken":
                        taken = value;
                        continue;
                    case "camera":
                        camera = value;
                        continue;
                    // dimensions / orientation are noise for search results
                    case "dimensions":
                    case "orientation":
                        continue;
                    default:
                        continue;
                }
            }

            // Only lines that did not match an attribute reach the excerpt.
            secondary.Add(t);
        }

        List<string> chips = new(3);
        // place-name wins over place, and taken and camera follow, giving at most three chips in
        // that order.
        if (!string.IsNullOrWhiteSpace(placeName)) chips.Add(placeName.Trim());
        else if (!string.IsNullOrWhiteSpace(place)) chips.Add(place.Trim());
        if (!string.IsNullOrWhiteSpace(taken)) chips.Add(taken.Trim());
        if (!string.IsNullOrWhiteSpace(camera)) chips.Add(camera.Trim());

        // Removes lines that repeat a chip or any word of two or more characters from one. With
        // chip "Old Town, Harbour", a line "harbour" is removed.
        if (chips.Count > 0)
            secondary = secondary.Where(line => !IsRedundantWithChips(line, chips)).ToList();

        // Prose excerpt only when no chips were found; metadata lines are filtered above.
        string body = chips.Count > 0 ? "" : CollapseAndCap(string.Join(' ', secondary), maxSnippetChars);
        // If every line was filtered out, for example when all lines equalled the title, the raw
        // snippet itself is collapsed and used.
        if (chips.Count == 0 && string.IsNullOrWhiteSpace(body))
            body = CollapseAndCap(snippet, maxSnippetChars);

        return new SearchHitSnippetCompact(chips, body);
    }

    /// <summary>
    /// Compares whole lines only, so a line that merely contains a chip word is kept.
    /// </summary>
    private static bool IsRedundantWithChips(string line, IReadOnlyList<string> chips)
    {
        foreach (string chip in chips)
        {
            if (string.Equals(line, chip, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string part in chip.Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (part.Length >= 2 && string.Equals(line, part, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    private static string CollapseAndCap(string? text, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";

        StringBuilder sb = new(text.Length);
        bool pendingSpace = false;
        // Runs of whitespace become one space. Leading whitespace is skipped because nothing has
        // been appended yet.
        foreach (char c in text)
        {
            if (c == '\n' || c == '\r' || char.IsWhiteSpace(c))
            {
                if (sb.Length > 0 && !pendingSpace)
                {
                    sb.Append(' ');
                    pendingSpace = true;
                }
                continue;
            }
            pendingSpace = false;
            sb.Append(c);
        }

        string result = sb.ToString().Trim();
        if (result.Length <= maxChars) return result;

        // With a cap of 160 and the last space at 150, the cut ends at 150. A last space before 80
        // leaves a mid-word cut. Trailing punctuation is then removed and "…" added, so the result
        // can be one character over the cap.
        string cut = result[..maxChars].TrimEnd();
        int lastSpace = cut.LastIndexOf(' ');
        if (lastSpace >= maxChars / 2) cut = cut[..lastSpace];
        return cut.TrimEnd(',', '.', ';', ':') + "…";
    }
}
