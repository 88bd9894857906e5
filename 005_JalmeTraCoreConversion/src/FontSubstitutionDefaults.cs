/*
 * Defines the built-in font replacement rules for WordPerfect documents as thirteen entries, each
 * mapping a source font to a target font. FontMappingService uses this list as the fallback when
 * no saved rules can be read, and writes it to disk when the user resets.
 */
using System.Collections.Generic;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// The entries are shared mutable objects, so code that edits rules should work on copies, as
/// FontMappingService.Load does through Clone.
/// </summary>
public static class FontSubstitutionDefaults
{
    /// <summary>Common vendor fonts from WordPerfect documents.</summary>
    public static IReadOnlyList<FontMappingEntry> WordPerfect { get; } = new List<FontMappingEntry>
    {
        new() { SourceFont = "WP Typographic", TargetFont = "Times New Roman" },
        new() { SourceFont = "WP Boxed", TargetFont = "Courier New" },
        new() { SourceFont = "WP CyrillicA", TargetFont = "Arial" },
        new() { SourceFont = "WP GreekCentury", TargetFont = "Times New Roman" },
        new() { SourceFont = "WP GreekCourier", TargetFont = "Courier New" },
        new() { SourceFont = "WP GreekHelve", TargetFont = "Arial" },
        new() { SourceFont = "WP IconicSymbolsA", TargetFont = "Segoe UI Symbol" },
        new() { SourceFont = "WP MathA", TargetFont = "Cambria Math" },
        new() { SourceFont = "WP MultinationalA", TargetFont = "Arial" },
        new() { SourceFont = "WP Phonetic", TargetFont = "Arial" },
        new() { SourceFont = "WP TypographicSymbols", TargetFont = "Symbol" },
        new() { SourceFont = "Century Schoolbook", TargetFont = "Century Schoolbook" },
        new() { SourceFont = "Univers", TargetFont = "Arial" }
    };
}
