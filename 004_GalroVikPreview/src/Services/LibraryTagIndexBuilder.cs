/*
 * Builds and maintains a tag index over a set of documents. A full build extracts terms from each
 * document and counts how many documents contain each term. It keeps terms shared by at least two
 * but not too many documents, ranks up to 28 tags per file and records where each tag appears in
 * the body. It then links files that share uncommon terms. Incremental removal and upsert edit an
 * existing index in place and estimate document frequency from the stored index instead of
 * recounting the corpus. Externally produced JSON tags are merged into a copy of the index.
 */
using System.IO;
using System.Text.Json;

namespace GalroVik.Preview.Services;

internal static class LibraryTagIndexBuilder
{
    /// <summary>
    /// Upper bound on tags chosen per file in both Build and UpsertDocuments; frontmatter tags
    /// compete for these same slots.
    /// </summary>
    private const int MaxTagsPerFile = 28;
    /// <summary>
    /// Related lists are cut to this many entries in the order they were added, not by score.
    /// </summary>
    private const int MaxRelatedPerFile = 8;
    /// <summary>
    /// FindOccurrences stops after this many matches of one tag in one body.
    /// </summary>
    private const int MaxOccurrencesPerTagFile = 3;
    /// <summary>
    /// Characters of context kept on each side of a match when building a snippet.
    /// </summary>
    private const int SnippetRadius = 40;
    /// <summary>
    /// Two files become related only when the summed weights of the terms they share reach this
    /// value.
    /// </summary>
    private const double MinRelatedScore = 0.35;

    /// <summary>
    /// Build the deterministic tag index from document inputs.
    /// Algorithm: tokenize → per-term doc frequency → filter/score/select top N.
    /// </summary>
    public static LibraryTagIndex Build(
        IReadOnlyList<LibraryTagDocumentInput> documents,
        string? sourceRoot = null)
    {
        // A fresh build starts in state None; CloneIndex, used by MergeLlmTags, is what sets
        // Completed.
        var index = new LibraryTagIndex
        {
            BuiltAt = DateTimeOffset.UtcNow,
            SourceRoot = sourceRoot,
            EnrichmentState = LibraryTagEnrichmentState.None,
        };

        // Pass 1: extract terms per document and compute document frequency.
        var extractedTerms = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Frontmatter tags are kept apart from extracted terms so pass 2 can rank them separately
        // and give them a bonus.
        var normalizedFrontmatter = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Maps each term to the set of file ids containing it; the set size is the document
        // frequency. Frontmatter tags are added too, so a tag listed in two files' frontmatter
        // counts as frequency 2.
        var postings = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (LibraryTagDocumentInput document in documents)
        {
            // Build keys files by FileId exactly as given, whereas UpsertDocuments normalizes it
            // first; a repeated FileId replaces the earlier entry.
            index.FilesById[document.FileId] = new FileTagInfo { FileId = document.FileId };

            // Every path segment loses its extension and the segments are joined with spaces, e.g.
            // "notes/db/Index.md" becomes "notes db Index", so folder names can also yield terms.
            string fileName = string.Join(' ',
                document.FileId.Replace('\\', '/').Split('/')
                    .Select(Path.GetFileNameWithoutExtension));
            var terms = LibraryTagTermExtractor.ExtractTerms(
                document.Title + "\n" + fileName, document.Body);
            extractedTerms[document.FileId] = terms;
            normalizedFrontmatter[document.FileId] = NormalizeTags(document.FrontmatterTags);

            // The posting sets ignore duplicates, so a term found both in the text and in the
            // frontmatter records the file once.
            foreach (string term in terms.Concat(normalizedFrontmatter[document.FileId]))
            {
                if (!postings.TryGetValue(term, out var postingSet))
                    postings[term] = postingSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                postingSet.Add(document.FileId);
            }
        }

        // The frequency ceiling is 15% of the corpus rounded up, never below 8: 40 documents give
        // ceil(6)=6, so 8 is used; 200 documents give 30.
        int maxDf = Math.Max(8, (int)Math.Ceiling(documents.Count * 0.15));

        // Pass 2: filter and score per-document, select top tags.
        var selectedTags = new Dictionary<string, List<(string Tag, TagOccurrenceSource Source)>>(StringComparer.OrdinalIgnoreCase);
        foreach (LibraryTagDocumentInput document in documents)
        {
            // Extracted terms qualify only if 2 to maxDf files contain them, which drops terms
            // unique to one file and very common ones. Frontmatter tags are added only when that
            // filter did not already admit them, and they get 10 added to their weight. Ties are
            // broken by multi-word first, then longer, then alphabetical, so the selection does
            // not depend on input order.
            var candidates = extractedTerms[document.FileId]
                .Where(term => postings[term].Count >= 2 && postings[term].Count <= maxDf)
                .Select(term => (
                    Term: term,
                    Weight: LibraryTagTermExtractor.TermWeight(term, postings[term].Count),
                    Source: TagOccurrenceSource.Deterministic))
                .Concat(
                    normalizedFrontmatter[document.FileId]
                        .Where(term => !extractedTerms[document.FileId].Contains(term)
                            || postings[term].Count < 2
                            || postings[term].Count > maxDf)
                        .Select(term => (
                            Term: term,
                            Weight: LibraryTagTermExtractor.TermWeight(term, postings[term].Count) + 10d,
                            Source: TagOccurrenceSource.Frontmatter)))
                .OrderByDescending(candidate => candidate.Weight)
                .ThenByDescending(candidate => candidate.Term.Contains(' ') ? 1 : 0)
                .ThenByDescending(candidate => candidate.Term.Length)
                .ThenBy(candidate => candidate.Term, StringComparer.OrdinalIgnoreCase)
                .Take(MaxTagsPerFile)
                .Select(candidate => (candidate.Term, candidate.Source))
                .ToList();

            // The list keeps rank order, which is the order tags are appended to the file's Tags.
            selectedTags[document.FileId] = candidates;
        }

        // Pass 3: write FilesById tags and TagsByName occurrences.
        foreach (LibraryTagDocumentInput document in documents)
        {
            // Tags are written only after every file's selection is made, so all scoring above
            // uses the complete postings.
            foreach ((string tag, TagOccurrenceSource source) in selectedTags[document.FileId])
            {
                index.FilesById[document.FileId].Tags.Add(tag);

                if (!index.TagsByName.TryGetValue(tag, out var entry))
                {
                    // Score uses the corpus-wide frequency, so whichever file creates the entry
                    // first produces the same value.
                    entry = new TagEntry
                    {
                        Tag = tag,
                        Score = LibraryTagTermExtractor.TermWeight(tag, postings[tag].Count),
                    };
                    index.TagsByName[tag] = entry;
                }

                // A deterministic tag that comes only from the title or file name has no body
                // match and adds no occurrence, so its entry can end with DocCount 0 while it
                // still appears in the file's Tags.
                entry.Occurrences.AddRange(FindOccurrences(document, tag, source));
            }
        }

        // Finalize per-tag doc counts.
        foreach (TagEntry entry in index.TagsByName.Values)
        {
            // DocCount is the number of distinct files that have occurrences, which can differ
            // from the posting-set size.
            entry.DocCount = entry.Occurrences
                .Select(occurrence => occurrence.FileId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        // Relatedness uses all postings, including terms that were not selected as tags.
        ApplyRelatedFiles(index, postings, maxDf);

        return index;
    }

    /// <summary>
    /// Remove all contributions from a file. Used for incremental re-enrichment.
    /// Clears FilesById, removes tag occurrences, removes orphaned tags.
    /// </summary>
    public static void RemoveFileContributions(LibraryTagIndex index, string fileId)
    {
        // A blank id is a no-op.
        if (string.IsNullOrWhiteSpace(fileId))
            return;

        string normalized = LibraryTagSeedResolver.NormalizeFileId(fileId);

        // Remove from FilesById.
        index.FilesById.Remove(normalized);

        // Also remove any keys that normalize to the same file id.
        var keysToRemove = index.FilesById.Keys
            .Where(id => string.Equals(LibraryTagSeedResolver.NormalizeFileId(id), normalized, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Also removes entries whose stored key differs from the normalized id but normalizes to
        // it, such as the raw keys written by Build.
        foreach (string key in keysToRemove)
        {
            index.FilesById.Remove(key);
        }

        // Remove from TagsByName occurrences and prune empty tags.
        foreach (string tagName in index.TagsByName.Keys.ToList())
        {
            TagEntry entry = index.TagsByName[tagName];
            // Occurrences are matched by normalized id, so a raw and a normalized spelling of the
            // same file are both removed.
            entry.Occurrences.RemoveAll(occurrence =>
                string.Equals(
                    LibraryTagSeedResolver.NormalizeFileId(occurrence.FileId),
                    normalized,
                    StringComparison.OrdinalIgnoreCase));

            entry.DocCount = entry.Occurrences
                .Select(occurrence => occurrence.FileId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            // Any tag left without occurrences is dropped, even if other files still list it in
            // their Tags.
            if (entry.DocCount == 0)
                index.TagsByName.Remove(tagName);
        }

        // Remove from other files' RelatedFileIds.
        foreach (FileTagInfo file in index.FilesById.Values)
        {
            // The removed file's own entry is already gone; this only clears references to it held
            // by other files.
            file.RelatedFileIds.RemoveAll(related =>
                string.Equals(
                    LibraryTagSeedResolver.NormalizeFileId(related),
                    normalized,
                    StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Upsert documents into an existing index. Removes old contributions first,
    /// then rebuilds contributions for the updated documents.
    /// </summary>
    public static void UpsertDocuments(
        LibraryTagIndex index,
        IReadOnlyList<LibraryTagDocumentInput> documents,
        string? sourceRoot = null)
    {
        // A null or empty batch leaves the index untouched, including BuiltAt.
        if (documents == null || documents.Count == 0)
            return;

        // Remove stale contributions for these documents.
        foreach (LibraryTagDocumentInput document in documents)
            RemoveFileContributions(index, document.FileId);

        // After the removals above, the corpus size is estimated as the remaining files plus the
        // incoming batch, with a minimum of 1.
        int corpusDocs = Math.Max(1, index.FilesById.Count + documents.Count);
        int maxDf = Math.Max(8, (int)Math.Ceiling(corpusDocs * 0.15));

        foreach (LibraryTagDocumentInput document in documents)
        {
            // Upserted files are keyed by the normalized id, and the same id is stamped on their
            // occurrences.
            string normalizedFileId = LibraryTagSeedResolver.NormalizeFileId(document.FileId);
            index.FilesById[normalizedFileId] = new FileTagInfo { FileId = normalizedFileId };

            string fileName = string.Join(' ',
                normalizedFileId.Replace('\\', '/').Split('/')
                    .Select(Path.GetFileNameWithoutExtension));
            var terms = LibraryTagTermExtractor.ExtractTerms(document.Title + "\n" + fileName, document.Body);
            var frontmatter = NormalizeTags(document.FrontmatterTags);

            // Frequency is estimated from the index plus one for this document, e.g. a tag with
            // DocCount 3 gives Df 4, which is kept when maxDf is 8. Unlike Build, there is no
            // lower bound of 2, so terms unique to this document can be chosen. Frontmatter tags
            // are excluded only when they also appear among the extracted terms.
            var selected = terms
                .Select(term => (
                    Term: term,
                    Weight: LibraryTagTermExtractor.TermWeight(term, EstimateDocFrequency(index, term) + 1),
                    Source: TagOccurrenceSource.Deterministic,
                    Df: EstimateDocFrequency(index, term) + 1))
                .Where(candidate => candidate.Df <= maxDf)
                .Select(candidate => (candidate.Term, candidate.Weight, candidate.Source))
                .Concat(
                    frontmatter
                        .Where(term => !terms.Contains(term))
                        .Select(term => (
                            Term: term,
                            Weight: LibraryTagTermExtractor.TermWeight(term, EstimateDocFrequency(index, term) + 1) + 10d,
                            Source: TagOccurrenceSource.Frontmatter)))
                .OrderByDescending(candidate => candidate.Weight)
                .ThenByDescending(candidate => candidate.Term.Contains(' ') ? 1 : 0)
                .ThenByDescending(candidate => candidate.Term.Length)
                .ThenBy(candidate => candidate.Term, StringComparer.OrdinalIgnoreCase)
                .Take(MaxTagsPerFile)
                .Select(candidate => (candidate.Term, candidate.Source))
                .ToList();

            // A copy with the normalized FileId makes the occurrences agree with the FilesById
            // key.
            var updatedDoc = new LibraryTagDocumentInput
            {
                FileId = normalizedFileId,
                AbsolutePath = document.AbsolutePath,
                Title = document.Title,
                Body = document.Body,
                FrontmatterTags = document.FrontmatterTags,
            };

            // DocCount values are refreshed only after this loop, so frequency estimates for later
            // documents in the same batch read the counts as they stood before.
            foreach ((string tag, TagOccurrenceSource source) in selected)
            {
                index.FilesById[normalizedFileId].Tags.Add(tag);

                if (!index.TagsByName.TryGetValue(tag, out var entry))
                {
                    entry = new TagEntry
                    {
                        Tag = tag,
                        Score = LibraryTagTermExtractor.TermWeight(tag, EstimateDocFrequency(index, tag) + 1),
                    };
                    index.TagsByName[tag] = entry;
                }

                entry.Occurrences.AddRange(FindOccurrences(updatedDoc, tag, source));
            }
        }

        // Recounts every entry, not only the touched ones.
        foreach (TagEntry entry in index.TagsByName.Values)
        {
            entry.DocCount = entry.Occurrences
                .Select(occurrence => occurrence.FileId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        // Related-file links are not rebuilt here; upserted files keep whatever RelatedFileIds
        // their new FileTagInfo starts with.
        index.BuiltAt = DateTimeOffset.UtcNow;
        // A blank source root keeps the previous value.
        if (!string.IsNullOrWhiteSpace(sourceRoot))
            index.SourceRoot = sourceRoot;
    }

    /// <summary>
    /// Estimate document frequency for a single term during incremental scoring.
    /// </summary>
    private static int EstimateDocFrequency(LibraryTagIndex index, string tag)
    {
        // Prefers the stored DocCount. Otherwise it counts the files whose Tags list the term,
        // which catches tags without an entry in TagsByName.
        if (index.TagsByName.TryGetValue(tag, out TagEntry? entry))
            return entry.DocCount;

        return index.FilesById.Values.Count(file =>
            file.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Works on a clone, so the deterministic index passed in keeps its own lists. Response entries
    /// whose FileId is not among the documents, or not a key in the index, are skipped.
    /// ToDictionary throws if two documents share a FileId ignoring case.
    /// </summary>
    public static LibraryTagIndex MergeLlmTags(
        LibraryTagIndex deterministicIndex,
        IReadOnlyList<LibraryTagDocumentInput> documents,
        string jsonResponse)
    {
        var merged = CloneIndex(deterministicIndex);
        var byFileId = documents.ToDictionary(document => document.FileId, StringComparer.OrdinalIgnoreCase);

        foreach (LlmTagResponse file in ParseLlmTagResponse(jsonResponse))
        {
            if (!byFileId.TryGetValue(file.FileId, out LibraryTagDocumentInput? document)
                || !merged.FilesById.TryGetValue(document.FileId, out FileTagInfo? fileInfo))
            {
                continue;
            }

            // Invalid tags become null and are removed by OfType; the first eight distinct valid
            // tags are kept.
            foreach (string tag in file.Tags.Select(NormalizeLlmTag)
                         .OfType<string>()
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .Take(8))
            {
                if (!fileInfo.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                    fileInfo.Tags.Add(tag);

                if (!merged.TagsByName.TryGetValue(tag, out TagEntry? entry))
                {
                    // Tags that exist only in the LLM response get an entry without a Score.
                    entry = new TagEntry { Tag = tag };
                    merged.TagsByName[tag] = entry;
                }

                // Only one LLM occurrence is recorded per file and tag, so merging the same
                // response twice adds nothing new.
                if (!entry.Occurrences.Any(occurrence =>
                        string.Equals(occurrence.FileId, document.FileId, StringComparison.OrdinalIgnoreCase)
                        && occurrence.Source == TagOccurrenceSource.Llm))
                {
                    // No position is given, so CreateOccurrence uses the first body match or falls
                    // back to the bare tag as the snippet.
                    entry.Occurrences.Add(CreateOccurrence(document, tag, TagOccurrenceSource.Llm));
                }
            }
        }

        foreach (TagEntry entry in merged.TagsByName.Values)
        {
            // The recount includes the LLM occurrences just added.
            entry.DocCount = entry.Occurrences
                .Select(occurrence => occurrence.FileId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        return merged;
    }

    /// <summary>
    /// Each term found in 2 to min(8, maxDf) files adds its weight to every pair of those files; a
    /// term in 3 files touches 3 pairs, and the cap of 8 limits this to 28 pairs.
    /// </summary>
    private static void ApplyRelatedFiles(
        LibraryTagIndex index,
        Dictionary<string, HashSet<string>> postings,
        int maxDf)
    {
        var pairScores = new Dictionary<(string A, string B), double>();
        foreach (KeyValuePair<string, HashSet<string>> posting in postings.Where(posting =>
                     posting.Value.Count >= 2 && posting.Value.Count <= 8 && posting.Value.Count <= maxDf))
        {
            string term = posting.Key;
            HashSet<string> fileIds = posting.Value;
            List<string> ids = fileIds.ToList();
            for (int left = 0; left < ids.Count; left++)
            {
                for (int right = left + 1; right < ids.Count; right++)
                {
                    string a = ids[left];
                    string b = ids[right];
                    // Ordering the pair makes (a,b) and (b,a) share one score entry.
                    if (string.Compare(a, b, StringComparison.OrdinalIgnoreCase) > 0)
                        (a, b) = (b, a);

                    var key = (a, b);
                    pairScores[key] = pairScores.TryGetValue(key, out double score)
                        ? score + LibraryTagTermExtractor.TermWeight(term, fileIds.Count)
                        : LibraryTagTermExtractor.TermWeight(term, fileIds.Count);
                }
            }
        }

        foreach (KeyValuePair<(string A, string B), double> pair in pairScores.Where(pair => pair.Value >= MinRelatedScore))
        {
            (string a, string b) = pair.Key;
            // Each qualifying pair is visited once, so each link is added once in each direction.
            index.FilesById[a].RelatedFileIds.Add(b);
            index.FilesById[b].RelatedFileIds.Add(a);
        }

        foreach (FileTagInfo file in index.FilesById.Values)
        {
            // Keeps the first entries in the order they were added.
            var related = file.RelatedFileIds.Take(MaxRelatedPerFile).ToList();
            file.RelatedFileIds.Clear();
            file.RelatedFileIds.AddRange(related);
        }
    }

    /// <summary>
    /// Lists are copied, but the TagOccurrence objects in them are shared with the source.
    /// </summary>
    private static LibraryTagIndex CloneIndex(LibraryTagIndex source)
    {
        var clone = new LibraryTagIndex
        {
            BuiltAt = source.BuiltAt,
            SourceRoot = source.SourceRoot,
            EnrichmentState = LibraryTagEnrichmentState.Completed,
        };

        foreach (KeyValuePair<string, FileTagInfo> entry in source.FilesById)
        {
            clone.FilesById[entry.Key] = new FileTagInfo
            {
                FileId = entry.Value.FileId,
                Tags = entry.Value.Tags.ToList(),
                RelatedFileIds = entry.Value.RelatedFileIds.ToList(),
            };
        }

        foreach (KeyValuePair<string, TagEntry> entry in source.TagsByName)
        {
            clone.TagsByName[entry.Key] = new TagEntry
            {
                Tag = entry.Value.Tag,
                DocCount = entry.Value.DocCount,
                Score = entry.Value.Score,
                Occurrences = entry.Value.Occurrences.ToList(),
            };
        }

        return clone;
    }

    /// <summary>
    /// Strips a Markdown code fence: for "```json\n[...]\n```", the text between the first newline
    /// and the last ``` is kept. Malformed JSON makes the deserializer throw, and a literal null
    /// yields an empty list.
    /// </summary>
    private static IReadOnlyList<LlmTagResponse> ParseLlmTagResponse(string response)
    {
        string trimmed = response.Trim();
        if (trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            int firstNewline = trimmed.IndexOf('\n');
            int closing = trimmed.LastIndexOf("```", StringComparison.Ordinal);
            if (firstNewline >= 0 && closing > firstNewline)
                trimmed = trimmed[(firstNewline + 1)..closing].Trim();
        }

        return JsonSerializer.Deserialize<List<LlmTagResponse>>(
            trimmed,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<LlmTagResponse>();
    }

    /// <summary>
    /// A null input becomes empty; blank values and values over 80 characters return null, which
    /// the caller filters out.
    /// </summary>
    private static string? NormalizeLlmTag(string raw)
    {
        string value = raw?.Trim() ?? "";
        return string.IsNullOrWhiteSpace(value) || value.Length > 80 ? null : value;
    }

    /// <summary>
    /// Trims values and removes blank and case-insensitive duplicate entries.
    /// </summary>
    private static HashSet<string> NormalizeTags(IReadOnlyList<string>? tags)
    {
        if (tags is null)
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        return new HashSet<string>(
            tags.Where(tag => !string.IsNullOrWhiteSpace(tag))
                .Select(tag => tag.Trim()),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Searches case-insensitively for up to three non-overlapping matches. A frontmatter tag with
    /// no match still gets one occurrence, which puts its file in DocCount.
    /// </summary>
    private static List<TagOccurrence> FindOccurrences(
        LibraryTagDocumentInput document,
        string tag,
        TagOccurrenceSource source)
    {
        var occurrences = new List<TagOccurrence>();
        string body = document.Body ?? string.Empty;
        int searchFrom = 0;

        while (occurrences.Count < MaxOccurrencesPerTagFile)
        {
            int occurrenceStart = body.IndexOf(tag, searchFrom, StringComparison.OrdinalIgnoreCase);
            if (occurrenceStart < 0)
                break;

            occurrences.Add(CreateOccurrence(document, tag, source, occurrenceStart));
            // Advancing by at least 1 keeps an empty tag from matching the same position forever.
            searchFrom = occurrenceStart + Math.Max(1, tag.Length);
        }

        if (occurrences.Count == 0 && source == TagOccurrenceSource.Frontmatter)
            occurrences.Add(CreateOccurrence(document, tag, source, null));

        return occurrences;
    }

    private static TagOccurrence CreateOccurrence(
        LibraryTagDocumentInput document,
        string tag,
        TagOccurrenceSource source,
        int? occurrenceStart = null)
    {
        string body = document.Body ?? string.Empty;
        // Without a given position, the first match in the body is used, or -1 when none exists.
        int actualStart = occurrenceStart ?? body.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
        // Example: a match at 100 with a 5-character tag in a 300-character body gives a snippet
        // from 60 to 145.
        int snippetStart = Math.Max(0, actualStart - SnippetRadius);
        // A missing match sets the end to 0, and the snippet falls back to the tag itself below.
        int snippetEnd = actualStart < 0
            ? 0
            : Math.Min(body.Length, actualStart + tag.Length + SnippetRadius);

        // Start is clamped to 0 for a missing match; Length is the tag length when a match exists
        // and 0 otherwise.
        return new TagOccurrence
        {
            FileId = document.FileId,
            AbsolutePath = document.AbsolutePath,
            Start = Math.Max(0, actualStart),
            Length = Math.Max(0, actualStart) > 0 || actualStart >= 0 ? tag.Length : 0,
            Snippet = actualStart >= 0 ? body[snippetStart..snippetEnd] : tag,
            Source = source,
        };
    }

    /// <summary>
    /// Shape of each element of the response array; property names match case-insensitively through
    /// the serializer options.
    /// </summary>
    private sealed class LlmTagResponse
    {
        public string FileId { get; init; } = "";
        public List<string> Tags { get; init; } = new();
    }
}
