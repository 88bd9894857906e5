/*
 * Builds and maintains the library's tag index and drives the navigation pane that lists tags and
 * the files that carry them. RebuildTagIndexAsync takes one of three paths: reuse a stored index
 * unchanged, catch a stored index up by extracting only new or changed files, or build a fresh
 * index. Text extraction runs on a worker thread while progress is marshalled back to the UI
 * thread. Each path then merges user-assigned tags, drops files no longer in the library,
 * refreshes the nav lists and, when _hasOkf is false, rebuilds the tag graph. The nav handlers
 * read _tagIndex to fill the tag list, the files for the selected tag and the related-files list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow
{
    /// <summary>
    /// The previous _tagIndexCts is cancelled first, so a newer call supersedes a rebuild still in
    /// flight. The new source is linked to the caller's token, so either side can stop the work.
    /// Cancellation is swallowed, and _tagIndex is only replaced after the last cancellation check,
    /// so a cancelled run leaves the previous index showing.
    /// </summary>
    private async Task RebuildTagIndexAsync(
        IReadOnlyList<LibraryIndexDocument> files,
        string libraryRoot,
        CancellationToken cancellationToken)
    {
        _tagIndexCts?.Cancel();
        _tagIndexCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _tagIndexCts.Token;
        // Only files whose extension the extractor accepts are indexed, but the fingerprint below
        // is computed over the full file list.
        var indexable = files.Where(f => LibraryTextExtractor.CanIndex(f.Extension)).ToList();
        // With nothing indexable, an empty index is still built so user tags can be merged and the
        // nav pane and graph have something to show. This path neither prunes nor saves to the
        // store.
        if (indexable.Count == 0)
        {
            ApplyTagLoadProgress(Localization.LibraryStrings.Tags_LoadNoTaggable, 100);
            _tagIndex = LibraryTagIndexBuilder.Build(Array.Empty<LibraryTagDocumentInput>(), libraryRoot);
            MergeUserTagsIntoIndex();
            RefreshNavTags();
            RefreshRelatedFiles();
            await ApplyTagGraphIfNoOkfAsync().ConfigureAwait(true);
            return;
        }

        var fingerprint = LibraryIndexService.ComputeFingerprint(files);
        // If no index matches the current fingerprint, any stored index is reused and only the
        // files it lacks, or that were written after it was built, are indexed, instead of
        // rebuilding everything.
        var cachedIndex = LibraryTagIndexStore.TryLoad(libraryRoot, fingerprint)
                          ?? LibraryTagIndexStore.TryLoadAny(libraryRoot);
        if (cachedIndex != null)
        {
            // A file needs indexing if its normalized id is absent from the cached index or it was
            // written after the index's BuiltAt. An edited file is therefore re-extracted even
            // though its id is already present.
            var missing = indexable
                .Where(f => !cachedIndex.FilesById.ContainsKey(NormalizeId(f.RelativePath)) || f.LastWriteUtc > cachedIndex.BuiltAt)
                .ToList();
            // Everything is current, so the cached index is adopted without extraction. Saving it
            // under the current fingerprint lets the next TryLoad match exactly instead of falling
            // back to TryLoadAny.
            if (missing.Count == 0)
            {
                var totalTags = cachedIndex.TagsByName.Count;
                ApplyTagLoadProgress(
                    Localization.LibraryStrings.Format(Localization.LibraryStrings.Tags_LoadReadyCached, totalTags),
                    100);
                _tagIndex = cachedIndex;
                MergeUserTagsIntoIndex();
                // The cached index can still list files deleted since it was built; pruning
                // against _libraryFiles removes them.
                PruneTagIndexMissingFiles();
                RefreshNavTags();
                RefreshRelatedFiles();
                UpdatePropertiesPane(_selectedLibraryFile);
                await ApplyTagGraphIfNoOkfAsync().ConfigureAwait(true);
                LibraryTagIndexStore.Save(libraryRoot, fingerprint, cachedIndex);
                return;
            }

            try
            {
                var missingTotal = missing.Count;
                ApplyTagLoadProgress(
                    Localization.LibraryStrings.Format(Localization.LibraryStrings.Tags_LoadCatchUp, 0, missingTotal),
                    0);
                // Extraction runs on the thread pool, and the token is checked once per file so a
                // superseding rebuild stops it between files.
                var inputs = await Task.Run(() =>
                {
                    var list = new List<LibraryTagDocumentInput>(missing.Count);
                    for (var i = 0; i < missing.Count; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        var file = missing[i];
                        var current = i + 1;
                        // Progress is throttled to the first file, the last file and every fifth
                        // one. For 12 files, updates fire at 1, 5, 10 and 12, which is 8.33%,
                        // 41.67%, 83.33% and 100%.
                        if (current == 1 || current == missingTotal || current % 5 == 0)
                        {
                            var pct = current * 100d / missingTotal;
                            // Dispatcher.Invoke blocks the worker until the UI thread has applied
                            // the update. Because current and file are declared inside the loop,
                            // each closure reports its own file.
                            Dispatcher.Invoke(() =>
                                ApplyTagLoadProgress(
                                    Localization.LibraryStrings.Format(
                                        Localization.LibraryStrings.Tags_LoadCatchUp,
                                        current,
                                        missingTotal),
                                    pct,
                                    file.RelativePath));
                        }

                        // The extractor's out result is discarded; the document is added with
                        // whatever body TryExtract returns.
                        list.Add(new LibraryTagDocumentInput
                        {
                            FileId = NormalizeId(file.RelativePath),
                            AbsolutePath = file.AbsolutePath,
                            Title = file.Title,
                            Body = LibraryTextExtractor.TryExtract(file.AbsolutePath, out _),
                            FrontmatterTags = ResolveSeedTags(file),
                        });
                    }

                    return list;
                }, token).ConfigureAwait(true);
                // UpsertDocuments changes cachedIndex in place on a worker thread, before it is
                // assigned to _tagIndex.
                await Task.Run(() =>
                    LibraryTagIndexBuilder.UpsertDocuments(cachedIndex, inputs, libraryRoot),
                    token).ConfigureAwait(true);
                // A cancel that arrives during the upsert still stops here, before the index is
                // published or saved.
                token.ThrowIfCancellationRequested();
                _tagIndex = cachedIndex;
                MergeUserTagsIntoIndex();
                PruneTagIndexMissingFiles();
                RefreshNavTags();
                RefreshRelatedFiles();
                UpdatePropertiesPane(_selectedLibraryFile);
                await ApplyTagGraphIfNoOkfAsync().ConfigureAwait(true);
                LibraryTagIndexStore.Save(libraryRoot, fingerprint, cachedIndex);
                ApplyTagLoadProgress(
                    Localization.LibraryStrings.Format(Localization.LibraryStrings.Tags_LoadReady, _tagIndex.TagsByName.Count),
                    100);
            }
            catch (OperationCanceledException)
            {
            }

            return;
        }

        try
        {
            // No stored index exists, so every indexable file is extracted and a complete index is
            // built.
            var indexTotal = indexable.Count;
            ApplyTagLoadProgress(
                Localization.LibraryStrings.Format(Localization.LibraryStrings.Tags_LoadIndexing, 0, indexTotal),
                0);
            var inputs = await Task.Run(() =>
            {
                var list = new List<LibraryTagDocumentInput>(indexable.Count);
                for (var i = 0; i < indexable.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var file = indexable[i];
                    var current = i + 1;
                    if (current == 1 || current == indexTotal || current % 5 == 0)
                    {
                        var pct = current * 100d / indexTotal;
                        Dispatcher.Invoke(() =>
                            ApplyTagLoadProgress(
                                Localization.LibraryStrings.Format(
                                    Localization.LibraryStrings.Tags_LoadIndexing,
                                    current,
                                    indexTotal),
                                pct,
                                file.RelativePath));
                    }

                    list.Add(new LibraryTagDocumentInput
                    {
                        FileId = NormalizeId(file.RelativePath),
                        AbsolutePath = file.AbsolutePath,
                        Title = file.Title,
                        Body = LibraryTextExtractor.TryExtract(file.AbsolutePath, out _),
                        FrontmatterTags = ResolveSeedTags(file),
                    });
                }

                return list;
            }, token).ConfigureAwait(true);

            // The graph-building step is reported at a fixed 95% because Build gives no progress
            // of its own.
            ApplyTagLoadProgress(Localization.LibraryStrings.Tags_LoadBuildingGraph, 95);
            var index = await Task.Run(() =>
                LibraryTagIndexBuilder.Build(inputs, libraryRoot),
                token).ConfigureAwait(true);
            // Checked again after Build, so a superseded run never overwrites a newer index.
            token.ThrowIfCancellationRequested();

            _tagIndex = index;
            MergeUserTagsIntoIndex();
            PruneTagIndexMissingFiles();
            RefreshNavTags();
            RefreshRelatedFiles();
            UpdatePropertiesPane(_selectedLibraryFile);
            await ApplyTagGraphIfNoOkfAsync().ConfigureAwait(true);
            LibraryTagIndexStore.Save(libraryRoot, fingerprint, index);
            ApplyTagLoadProgress(
                Localization.LibraryStrings.Format(Localization.LibraryStrings.Tags_LoadReady, _tagIndex.TagsByName.Count),
                100);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Adds tags from _userTags into the current index. A tag not yet present gets a new entry with
    /// Score 50. Each tagged file gets a zero-length occurrence with snippet "User tag" and
    /// Frontmatter as its source. Existing occurrences are matched by file id, ignoring case, so
    /// merging again does not duplicate them.
    /// </summary>
    private void MergeUserTagsIntoIndex()
    {
        if (_tagIndex == null)
            return;

        foreach (var (tag, count, fileIds) in _userTags.EnumerateTagPostings())
        {
            if (!_tagIndex.TagsByName.TryGetValue(tag, out var entry))
            {
                entry = new TagEntry { Tag = tag, Score = 50d };
                _tagIndex.TagsByName[tag] = entry;
            }

            foreach (var fileId in fileIds)
            {
                // When the id does not resolve to a library file, the id itself is stored as the
                // path.
                var absolutePath = FindLibraryFile(fileId)?.AbsolutePath ?? fileId;
                if (!entry.Occurrences.Any(o =>
                        string.Equals(o.FileId, fileId, StringComparison.OrdinalIgnoreCase)))
                {
                    entry.Occurrences.Add(new TagOccurrence
                    {
                        FileId = fileId,
                        AbsolutePath = absolutePath,
                        Start = 0,
                        Length = 0,
                        Snippet = "User tag",
                        Source = TagOccurrenceSource.Frontmatter,
                    });
                }

                if (!_tagIndex.FilesById.TryGetValue(fileId, out var fileInfo))
                {
                    fileInfo = new FileTagInfo { FileId = fileId };
                    _tagIndex.FilesById[fileId] = fileInfo;
                }

                if (!fileInfo.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                    fileInfo.Tags.Add(tag);
            }

            // DocCount counts distinct files, not occurrences. Occurrences in a.md, A.md and b.md
            // give 2.
            entry.DocCount = entry.Occurrences
                .Select(o => o.FileId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }
    }

    /// <summary>
    /// Removes index data for files that are no longer in _libraryFiles. It runs after
    /// MergeUserTagsIntoIndex, so user tags on files outside the library are removed too.
    /// </summary>
    private void PruneTagIndexMissingFiles()
    {
        if (_tagIndex == null)
            return;

        var liveIds = new HashSet<string>(
            _libraryFiles.Select(f => NormalizeId(f.RelativePath)),
            StringComparer.OrdinalIgnoreCase);
        // The keys are copied with ToList before removal, because changing a dictionary while
        // enumerating its keys throws.
        foreach (var fileId in _tagIndex.FilesById.Keys.Where(id => !liveIds.Contains(id)).ToList())
            _tagIndex.FilesById.Remove(fileId);

        foreach (var tag in _tagIndex.TagsByName.Keys.ToList())
        {
            var entry = _tagIndex.TagsByName[tag];
            entry.Occurrences.RemoveAll(o => !liveIds.Contains(o.FileId));
            entry.DocCount = entry.Occurrences
                .Select(o => o.FileId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            // A tag left with no files is dropped entirely, so it disappears from the nav list and
            // the graph.
            if (entry.DocCount == 0)
                _tagIndex.TagsByName.Remove(tag);
        }
    }

    /// <summary>
    /// When _hasOkf is set, the graph is not rebuilt from tags. ApplyOkfAvailability runs on both
    /// branches so the UI reflects the current state either way. Rendering only happens if the
    /// graph tab is active.
    /// </summary>
    private async Task ApplyTagGraphIfNoOkfAsync()
    {
        if (_hasOkf || _tagIndex == null)
        {
            ApplyOkfAvailability();
            return;
        }

        _graph = LibraryTagGraphBuilder.Build(_tagIndex, _tagGraphDensity, _libraryRoot, _libraryFiles);
        ApplyOkfAvailability();
        if (_activeTab?.Kind == LibraryTabKind.Graph)
        {
            await EnsureGraphWebViewAsync().ConfigureAwait(true);
            await RenderGraphAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Each call raises the density one step: Sparse to Dense, and any other non-Full value to
    /// Full. At Full the graph is left unchanged and only the status text reports its size.
    /// </summary>
    private async Task ExpandTagGraphAsync()
    {
        if (_hasOkf || _tagIndex == null)
            return;

        if (_tagGraphDensity == LibraryTagGraphDensity.Full)
        {
            StatusText.Text = Localization.LibraryStrings.Format(
                Localization.LibraryStrings.Graph_StatusAlreadyFull,
                _graph.ConceptCount,
                _graph.EdgeCount);
            return;
        }

        _tagGraphDensity = _tagGraphDensity == LibraryTagGraphDensity.Sparse
            ? LibraryTagGraphDensity.Dense
            : LibraryTagGraphDensity.Full;
        _graph = LibraryTagGraphBuilder.Build(_tagIndex, _tagGraphDensity, _libraryRoot, _libraryFiles);
        ApplyOkfAvailability();
        StatusText.Text = _tagGraphDensity switch
        {
            LibraryTagGraphDensity.Dense => Localization.LibraryStrings.Format(Localization.LibraryStrings.Graph_StatusDenser, _graph.ConceptCount, _graph.EdgeCount),
            LibraryTagGraphDensity.Full => Localization.LibraryStrings.Format(Localization.LibraryStrings.Graph_StatusFull, _graph.ConceptCount, _graph.EdgeCount),
            _ => StatusText.Text
        };
        if (_activeTab?.Kind == LibraryTabKind.Graph)
        {
            await EnsureGraphWebViewAsync().ConfigureAwait(true);
            await RenderGraphAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// A graph can come either from OKF or from the tag index, so either one is enough.
    /// </summary>
    private bool HasGraphAvailable => _hasOkf || _tagIndex != null;

    /// <summary>
    /// Appends a localized tag count to an existing status, separated by a middle dot.
    /// </summary>
    private static string AppendTagsToStatus(string status, int count) =>
        status + " · " + Localization.LibraryStrings.Format(Localization.LibraryStrings.Library_StatusTags, count);

    /// <summary>
    /// Unbinds all three nav lists and shows the hint that tags are built when a library is opened.
    /// </summary>
    private void ClearNavData()
    {
        NavTagsList.ItemsSource = null;
        NavTagFilesList.ItemsSource = null;
        NavRelatedFilesList.ItemsSource = null;
        NavStatusText.Text = Localization.LibraryStrings.Tags_BuildOnOpen;
    }

    private void NavTagFilterBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshNavTags();

    /// <summary>
    /// Filters by a case-insensitive substring match and sorts by name, ignoring case. A null index
    /// yields an empty list and the "indexing" status. The count shown is the filtered count, not
    /// the total.
    /// </summary>
    private void RefreshNavTags()
    {
        var filter = NavTagFilterBox.Text?.Trim() ?? "";
        var tags = _tagIndex?.TagsByName.Values
                       .Where(tag => string.IsNullOrEmpty(filter) || tag.Tag.Contains(filter, StringComparison.OrdinalIgnoreCase))
                       .OrderBy(tag => tag.Tag, StringComparer.OrdinalIgnoreCase)
                       .ToList()
                   ?? new List<TagEntry>();

        NavTagsList.ItemsSource = tags;
        NavTagsEmptyText.Visibility = tags.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NavStatusText.Text = _tagIndex == null
            ? Localization.LibraryStrings.Tags_Indexing
            : Localization.LibraryStrings.Format(Localization.LibraryStrings.Tags_CountReady, tags.Count);
        // If the selection is empty or was filtered out, it is cleared and the files pane falls
        // back to its placeholder state.
        if (NavTagsList.SelectedItem is not TagEntry selected || tags.All(tag => !string.Equals(tag.Tag, selected.Tag, StringComparison.OrdinalIgnoreCase)))
        {
            NavTagsList.SelectedItem = null;
            ShowTagFiles(null);
        }
    }

    private void NavTagsList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        ShowTagFiles(NavTagsList.SelectedItem as TagEntry);

    /// <summary>
    /// A null tag puts the files pane into its "choose a tag" placeholder state.
    /// </summary>
    private void ShowTagFiles(TagEntry? tag)
    {
        if (tag == null)
        {
            NavTagFilesList.ItemsSource = null;
            NavTagFilesList.Visibility = Visibility.Collapsed;
            NavSelectedTagChip.Visibility = Visibility.Collapsed;
            NavSelectedTagText.Text = "";
            NavTagFilesHeader.Text = Localization.LibraryStrings.Tags_SelectTagAbove;
            NavTagFilesHeader.Visibility = Visibility.Visible;
            NavTagFilesCountBadge.Visibility = Visibility.Collapsed;
            NavTagFilesCountText.Text = "";
            NavTagFilesEmptyText.Text = Localization.LibraryStrings.Tags_ChooseTagHint;
            NavTagFilesEmptyText.Visibility = Visibility.Visible;
            return;
        }

        // Occurrences are grouped by file id, ignoring case, and each group becomes one row that
        // carries its first occurrence. Ids that no longer resolve to a library file are dropped,
        // so the count badge counts files, not occurrences.
        var items = tag.Occurrences
            .GroupBy(occurrence => occurrence.FileId, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var file = FindLibraryFile(group.Key);
                return file == null ? null : new NavFileItem(file, group.First(), tag.Tag);
            })
            .OfType<NavFileItem>()
            .OrderBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        NavTagFilesList.ItemsSource = items;
        NavSelectedTagText.Text = tag.Tag;
        NavSelectedTagChip.Visibility = Visibility.Visible;
        NavTagFilesHeader.Visibility = Visibility.Collapsed;
        // Uses the singular string for exactly one file and the formatted plural string otherwise,
        // including zero.
        NavTagFilesCountText.Text = items.Count == 1
            ? Localization.LibraryStrings.Tags_FileCountOne
            : Localization.LibraryStrings.Format(Localization.LibraryStrings.Tags_FileCountMany, items.Count);
        NavTagFilesCountBadge.Visibility = Visibility.Visible;
        // The count badge stays visible even at zero; only the list is swapped for the no-match
        // message.
        if (items.Count == 0)
        {
            NavTagFilesList.Visibility = Visibility.Collapsed;
            NavTagFilesEmptyText.Text = Localization.LibraryStrings.Tags_NoMatchingFiles;
            NavTagFilesEmptyText.Visibility = Visibility.Visible;
            return;
        }

        NavTagFilesEmptyText.Visibility = Visibility.Collapsed;
        NavTagFilesList.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Switches the left sidebar to navigation before selecting, so the selected tag is visible.
    /// </summary>
    private void ShowTagDocuments(string tagName)
    {
        SetLeftSidebarMode(LeftSidebarMode.Nav);
        SelectTagInNav(tagName);
    }

    /// <summary>
    /// Unknown tags are ignored. The filter is cleared first so the entry is present in the rebuilt
    /// list before it is selected. Clearing the text fires TextChanged, which rebuilds the list.
    /// Afterwards the tag list, file list and related list all show the tag, and the first nav tab
    /// is selected.
    /// </summary>
    private void SelectTagInNav(string tagName)
    {
        if (_tagIndex == null || !_tagIndex.TagsByName.TryGetValue(tagName, out var entry))
            return;

        if (!string.IsNullOrEmpty(NavTagFilterBox.Text))
            NavTagFilterBox.Text = "";

        NavTagsList.SelectedItem = entry;
        ShowTagFiles(entry);
        UpdateRelatedFilesForTag(entry);
        if (NavTabs != null)
            NavTabs.SelectedIndex = 0;
    }

    /// <summary>
    /// Name-based overload; it does nothing when there is no index or the tag is not in it.
    /// </summary>
    private void UpdateRelatedFilesForTag(string tagName)
    {
        if (_tagIndex != null && _tagIndex.TagsByName.TryGetValue(tagName, out var entry))
            UpdateRelatedFilesForTag(entry);
    }

    /// <summary>
    /// Uses the same grouping and title sort as ShowTagFiles, but fills the related-files list
    /// instead.
    /// </summary>
    private void UpdateRelatedFilesForTag(TagEntry entry)
    {
        NavRelatedFilesList.ItemsSource = entry.Occurrences
            .GroupBy(occurrence => occurrence.FileId, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var file = FindLibraryFile(group.Key);
                return file == null ? null : new NavFileItem(file, group.First(), entry.Tag);
            })
            .OfType<NavFileItem>()
            .OrderBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns immediately while _suppressNavListOpen is set, so setting the selection from code
    /// does not open a file.
    /// </summary>
    private void NavTagFilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressNavListOpen)
            return;

        // Navigation only starts when the selected row has both an occurrence and a tag.
        if (NavTagFilesList.SelectedItem is NavFileItem item &&
            item.Occurrence is { } occ &&
            item.Tag is { } tag)
        {
            // The task is discarded, so navigation runs without blocking the selection change.
            _ = NavigateToTagOccurrenceAsync(occ, tag);
        }
    }
}
