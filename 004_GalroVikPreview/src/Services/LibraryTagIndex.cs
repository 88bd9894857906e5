using System.Text.Json.Serialization;

namespace GalroVik.Preview.Services;

/// <summary>
/// The library's tag index: each file's tags and related files, and each tag's occurrences.
/// Both maps ignore case, also after a reload from the sidecar.
/// </summary>
[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
internal sealed class LibraryTagIndex
{
    public DateTimeOffset BuiltAt { get; set; }

    public string? SourceRoot { get; set; }

    public LibraryTagEnrichmentState EnrichmentState { get; set; }

    public Dictionary<string, FileTagInfo> FilesById { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, TagEntry> TagsByName { get; } = new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class FileTagInfo
{
    public string FileId { get; set; } = "";

    public List<string> Tags { get; set; } = new();

    public List<string> RelatedFileIds { get; set; } = new();
}

internal sealed class TagEntry
{
    public string Tag { get; set; } = "";

    public double Score { get; set; }

    public int DocCount { get; set; }

    public List<TagOccurrence> Occurrences { get; set; } = new();
}

/// <summary>Where a tag was found in a file: the match and the text around it.</summary>
internal sealed class TagOccurrence
{
    public string FileId { get; set; } = "";

    public string AbsolutePath { get; set; } = "";

    public int Start { get; set; }

    public int Length { get; set; }

    public string Snippet { get; set; } = "";

    public TagOccurrenceSource Source { get; set; }
}

/// <summary>One document as the tag index builder reads it.</summary>
internal sealed class LibraryTagDocumentInput
{
    public string FileId { get; init; } = "";

    public string AbsolutePath { get; init; } = "";

    public string Title { get; init; } = "";

    public string? Body { get; init; }

    public IReadOnlyList<string>? FrontmatterTags { get; init; }
}
