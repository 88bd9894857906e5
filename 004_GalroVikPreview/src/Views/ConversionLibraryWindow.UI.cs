/*
 * Drives the library window's file browsing, tag navigation and index refreshes. The tag index
 * links the selected file to related files, and picking one records the active tag and its
 * occurrence index, selects the file, then highlights the match. Plain text previews use the
 * native find box, while HTML previews get an injected script. Search-index rebuilds run one at a
 * time per library root, and a new rebuild cancels the previous one. The full refresh recollects
 * files, refilters the tree, deletes the tag sidecar, then rebuilds the search index before the
 * tag index. The file tree is filtered, sorted and grouped off the UI thread, and a request
 * counter discards results that a newer filter call has superseded.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow
{
    /// <summary>
    /// Builds the related-files list for the current selection, where a selected library file wins
    /// over a selected concept. Related ids are resolved against _libraryFiles, and OfType drops
    /// ids with no loaded file. Each remaining file is paired with the first occurrence of a shared
    /// tag, so a click can jump straight to it.
    /// </summary>
    private void RefreshRelatedFiles()
    {
        var selectedId = _selectedLibraryFile?.RelativePath ?? _selectedConcept?.RelativePath;
        if (string.IsNullOrWhiteSpace(selectedId)
            || _tagIndex == null
            || !_tagIndex.FilesById.TryGetValue(NormalizeId(selectedId), out var selectedFile))
        {
            // The list is cleared when there is no selection, no tag index, or the selection is
            // not indexed, so entries from an earlier selection never linger.
            NavRelatedFilesList.ItemsSource = null;
            return;
        }

        var relatedFiles = selectedFile.RelatedFileIds
            .Select(FindLibraryFile)
            .OfType<LibraryIndexDocument>()
            .Select(file =>
            {
                // The raw selectedId is passed on because FindRelatedOccurrence normalizes ids
                // itself.
                var occurrence = FindRelatedOccurrence(selectedId, file.RelativePath, out var tag);
                return new NavFileItem(file, occurrence, tag);
            })
            .ToList();
        NavRelatedFilesList.ItemsSource = relatedFiles;
    }

    /// <summary>
    /// Items that carry both an occurrence and a tag go through tag navigation, which selects the
    /// file itself. Other items only select the file.
    /// </summary>
    private void NavRelatedFilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The flag lets code change the list selection without opening a file.
        if (_suppressNavListOpen)
        {
            return;
        }

        if (NavRelatedFilesList.SelectedItem is not NavFileItem item)
        {
            return;
        }

        if (item.Occurrence != null && !string.IsNullOrWhiteSpace(item.Tag))
        {
            // Fire-and-forget: the task is discarded, so this handler never sees its completion or
            // exceptions.
            _ = NavigateToTagOccurrenceAsync(item.Occurrence, item.Tag);
            return;
        }

        SelectLibraryFile(item.File);
    }

    /// <summary>
    /// Linear scan over the loaded files, comparing normalized ids case-insensitively. The first
    /// match wins, and the result is null when nothing matches.
    /// </summary>
    private LibraryIndexDocument? FindLibraryFile(string fileId)
    {
        return _libraryFiles.FirstOrDefault(file => string.Equals(
            NormalizeId(file.RelativePath),
            NormalizeId(fileId),
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Walks the selected file's tags in their stored order and returns the first occurrence, found
    /// through any of them, that lies in the related file. The out tag takes the index's own
    /// spelling (tagInfo.Tag) and stays null when nothing is found.
    /// </summary>
    private TagOccurrence? FindRelatedOccurrence(string selectedId, string relatedId, out string? tag)
    {
        tag = null;
        if (_tagIndex == null || !_tagIndex.FilesById.TryGetValue(NormalizeId(selectedId), out var selectedFile))
        {
            return null;
        }

        foreach (var selectedTag in selectedFile.Tags)
        {
            // A tag listed on the file but missing from TagsByName is skipped and does not end the
            // search.
            if (!_tagIndex.TagsByName.TryGetValue(selectedTag, out var tagInfo))
            {
                continue;
            }

            var occurrence = tagInfo.Occurrences.FirstOrDefault(item => string.Equals(
                NormalizeId(item.FileId),
                NormalizeId(relatedId),
                StringComparison.OrdinalIgnoreCase));
            if (occurrence != null)
            {
                tag = tagInfo.Tag;
                return occurrence;
            }
        }

        return null;
    }

    /// <summary>
    /// Records the active tag state, opens the file, waits briefly, then highlights. The highlight
    /// step reads the fields set here, so they must be assigned before it runs.
    /// </summary>
    private async Task NavigateToTagOccurrenceAsync(TagOccurrence occurrence, string tag)
    {
        // Returns without touching the active tag state when the file is no longer loaded or the
        // tag is blank.
        if (FindLibraryFile(occurrence.FileId) is not { } file || string.IsNullOrWhiteSpace(tag))
        {
            return;
        }

        _activeTag = tag;

        // Conserver toutes les occurrences de ce terme dans ce document pour que
        // l'index sélectionné corresponde aux vrais numéros d'occurrence.
        _activeTagOccurrences = _tagIndex?.TagsByName.TryGetValue(tag, out var info) == true
            ? info.Occurrences
                .Where(item => string.Equals(NormalizeId(item.FileId), NormalizeId(occurrence.FileId), StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.Start)
                .ToList()
            : new List<TagOccurrence> { occurrence };

        // Position of the clicked occurrence among this document's occurrences sorted by Start.
        // For example, with starts 10, 250 and 900 and a click on 250, the index is 1 and the
        // second match is highlighted. FindIndex gives -1 when nothing matches, and Math.Max turns
        // that into 0, the first occurrence.
        _activeTagOccurrenceIndex = Math.Max(0, _activeTagOccurrences.FindIndex(item =>
            item.Start == occurrence.Start && item.Length == occurrence.Length));

        // Selecting the file starts its preview, which is why the highlight waits afterwards.
        SelectLibraryFile(file);

        // Give the content a moment to appear before highlighting
        await Task.Delay(100).ConfigureAwait(true);
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the highlight needs
        // because it touches controls.
        await HighlightActiveTagOccurrenceAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Chooses a highlight path from the preview state. A visible text host uses the text-box find.
    /// A missing WebView core does nothing. A PDF only stops any find in progress and reports the
    /// tag in the status bar. Any other document gets the DOM-marking script.
    /// </summary>
    private async Task HighlightActiveTagOccurrenceAsync()
    {
        if (string.IsNullOrWhiteSpace(_activeTag))
        {
            return;
        }

        // In the text preview the find box is filled with the tag, and the search starts at the
        // selection start, so the first match from there is selected.
        if (PreviewTextHost.Visibility == Visibility.Visible)
        {
            // Pas de WebView ici : barre de recherche native du TextBox
            if (PreviewFindBar is { } findBar)
            {
                findBar.Visibility = Visibility.Visible;
            }

            if (PreviewFindBox is { } findBox)
            {
                findBox.Text = _activeTag;
            }

            FindInTextBox(PreviewTextBox, _activeTag, forward: true, startFromSelectionStart: true);
            return;
        }

        // Without an initialized CoreWebView2 there is no document to script, so the method
        // returns silently.
        if (PreviewWebView.CoreWebView2 == null)
        {
            return;
        }

        // For PDFs the DOM script is not run. The find bar is hidden and the status text names the
        // tag instead.
        if (IsSelectedLibraryFile(".pdf"))
        {
            if (PreviewFindBar is { } findBar)
            {
                findBar.Visibility = Visibility.Collapsed;
            }

            try { PreviewWebView.CoreWebView2.Find.Stop(); }
            catch { /* WebView non initialisée ou déjà stoppée : pas d'impact sur l'UX */ }

            StatusText.Text = LibraryStrings.Format(
                LibraryStrings.Tags_OpenedForTag, _activeTag);
            return;
        }

        // Afficher la barre de recherche de façon synchrone, avant le premier await.
        if (PreviewFindBar is { } localFindBar)
        {
            localFindBar.Visibility = Visibility.Visible;
        }

        if (PreviewFindBox is { } localFindBox)
        {
            localFindBox.Text = _activeTag;
        }

        // JSON serialization yields a quoted and escaped JavaScript string literal, so quotes or
        // backslashes in the tag cannot break the script.
        var tagJson = System.Text.Json.JsonSerializer.Serialize(_activeTag, (System.Text.Json.JsonSerializerOptions?)null);
        var targetIdx = _activeTagOccurrenceIndex;
        // The $$ raw string needs double braces for interpolation, so the script's single braces
        // stay literal. The script first unwraps earlier highlight marks and calls normalize,
        // which merges the split text nodes back together. It then walks the text nodes outside
        // script, style and mark elements and counts case-insensitive, non-overlapping matches in
        // document order. It wraps match number wanted in a mark and scrolls it to the centre. A
        // match split across two text nodes is not counted, and when fewer matches exist the
        // script returns false.
        var script = $$"""
(function() {
  var old = document.querySelectorAll('mark[data-library-tag-highlight]');
  old.forEach(function(mark) {
    var p = mark.parentNode;
    p.replaceChild(document.createTextNode(mark.textContent), mark);
    p.normalize();
  });

  var needle = {{tagJson}}.toLocaleLowerCase();
  // Index (0-based) de l'occurrence à mettre en surbrillance.
  var wanted = {{targetIdx}};
  var found = 0;
  var match = null;
  var walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
  for (var node; node = walker.nextNode();) {
    var p = node.parentElement;
    if (!p || p.closest('script,style,mark')) continue;
    var value = node.nodeValue.toLocaleLowerCase();
    var offset = 0, at;
    while ((at = value.indexOf(needle, offset)) >= 0) {
      if (found++ === wanted) { match = { node: node, at: at }; break; }
      offset = at + needle.length;
    }
    if (match) break;
  }

  if (!match) return false;

  var range = document.createRange();
  range.setStart(match.node, match.at);
  range.setEnd(match.node, match.at + needle.length);
  var mark = document.createElement('mark');
  mark.setAttribute('data-library-tag-highlight', 'true');
  mark.style.cssText = 'background:#facc15;color:#111827;border-radius:2px;padding:0 1px';
  range.surroundContents(mark);
  mark.scrollIntoView({ block: 'center' });
  return true;
})()
""";

        // Only an exception from ExecuteScriptAsync reaches the window-level find fallback. The
        // script's returned value is not read.
        try
        {
            await PreviewWebView.CoreWebView2.ExecuteScriptAsync(script).ConfigureAwait(true);
        }
        catch
        {
            // Dernier recours.
            await TryWindowFindAsync(_activeTag, forward: true, startFromSelectionStart: true).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// The extension is compared including its dot and case-insensitively, and the result is false
    /// when no file is selected.
    /// </summary>
    private bool IsSelectedLibraryFile(string extension)
        => _selectedLibraryFile is not null
           && string.Equals(_selectedLibraryFile.Extension, extension, StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<string> ResolveSeedTags(LibraryIndexDocument file)
    {
        return LibraryTagSeedResolver.ResolveSeedTags(file);
    }

    /// <summary>
    /// Incremental variant that keeps forceRebuild false.
    /// </summary>
    private Task RebuildSearchIndexAsync(
        IReadOnlyList<LibraryIndexDocument> precollectedFiles,
        IProgress<LibraryLoadProgress>? progress,
        CancellationToken ct)
    {
        return RebuildSearchIndexAsync(precollectedFiles, forceRebuild: false, progress, ct);
    }

    private async Task RebuildSearchIndexAsync(
        IReadOnlyList<LibraryIndexDocument> precollectedFiles,
        bool forceRebuild,
        IProgress<LibraryLoadProgress>? progress,
        CancellationToken ct)
    {
        // Without a library root there is nothing to index, so the method returns before touching
        // the status text.
        if (string.IsNullOrEmpty(_libraryRoot))
        {
            return;
        }

        // Cancelling the previous source stops an older rebuild still running. Linking to ct lets
        // the caller cancel this one as well.
        _indexCts?.Cancel();
        _indexCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _indexCts.Token;

        SearchStatusText.Text = forceRebuild
            ? LibraryStrings.Search_RefreshingIndex
            : LibraryStrings.Search_UpdatingIndex;
        try
        {
            // A Progress created here captures the UI context, so its callback runs on the UI
            // thread. In a non-forced rebuild only the three search-index milestones update the
            // status, while a forced rebuild shows every phase. A non-empty Detail is appended to
            // the phase text.
            var uiProgress = progress ?? new Progress<LibraryLoadProgress>(p =>
            {
                if (!forceRebuild
                    && p.Milestone is not (LibraryLoadMilestone.IndexingSearchIndex_Start
                        or LibraryLoadMilestone.IndexingSearchIndex_EmbeddingProgress
                        or LibraryLoadMilestone.IndexingSearchIndex_Ready))
                {
                    return;
                }

                SearchStatusText.Text = string.IsNullOrEmpty(p.Detail)
                    ? p.PhaseText
                    : LibraryStrings.Format(
                        LibraryStrings.Search_PhaseDetailFormat, p.PhaseText, p.Detail);
            });

            // The rebuild runs inside an exclusive gate for this library root, so two rebuilds of
            // the same root never overlap. The inner await uses ConfigureAwait(false) because it
            // touches no UI, while the outer one returns to the UI thread for the status updates.
            await LibraryRagHost.RunExclusiveForLibraryRootAsync(
                    _libraryRoot,
                    async gateCt =>
                    {
                        await _libraryIndex
                            .RebuildAsync(
                                _libraryRoot!,
                                precollectedFiles,
                                forceRebuild,
                                uiProgress,
                                gateCt)
                            .ConfigureAwait(false);
                    },
                    token)
                .ConfigureAwait(true);

            SearchStatusText.Text = LibraryStrings.Format(
                LibraryStrings.Search_ReadyIndexed, _libraryIndex.IndexedCount);

            // Persist indexed state so the library list shows [X indexed files]
            if (!string.IsNullOrEmpty(_libraryRoot))
            {
                // Stores the indexed count together with the saved library id, then redraws the
                // libraries panel so it shows the new count.
                LibraryLibrarySession.RememberIndexed(_libraryRoot, _libraryIndex.IndexedCount, _currentSavedLibraryId);
                RefreshLibrariesPanel();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported in the status bar and rethrown to the caller. Any other
            // failure is only shown there and is swallowed.
            SearchStatusText.Text = LibraryStrings.Search_IndexingCancelled;
            throw;
        }
        catch (Exception ex)
        {
            SearchStatusText.Text = LibraryStrings.Format(
                LibraryStrings.Search_IndexFailed, ex.Message);
        }
    }

    /// <summary>
    /// Re-parcourt le dossier de la bibliothèque et reconstruit les index de recherche et de tags.
    /// </summary>
    public async Task RefreshLibraryIndexAsync()
    {
        // Unlike the rebuild, this public entry point throws when no existing folder is open.
        if (string.IsNullOrEmpty(_libraryRoot) || !Directory.Exists(_libraryRoot))
        {
            throw new InvalidOperationException(LibraryStrings.Agent_OpenFolderBeforeRefresh);
        }

        var root = _libraryRoot;
        // CancellationToken.None makes the whole refresh uncancellable from here.
        var ct = CancellationToken.None;
        // Wait for any pending RAG rebuild before re-collecting files.
        await LibraryRagHost.FlushPendingAsync(ct).ConfigureAwait(true);

        // Files are collected on the thread pool. They are then stored and the tree refiltered on
        // the UI thread, so the list reflects the disk before the slower index rebuilds start.
        var files = await Task.Run(() => LibraryIndexService.CollectLibraryFiles(root, progress: null, ct), ct)
            .ConfigureAwait(true);
        _libraryFiles = files;
        await ApplyFilterAsync().ConfigureAwait(true);

        try
        {
            var fingerprint = LibraryIndexService.ComputeFingerprint(files);
            var sidecarPath = LibraryTagIndexStore.GetSidecarPath(root);
            // Deleting the tag sidecar means the tag rebuild cannot reuse persisted data. Any
            // failure here is ignored.
            if (File.Exists(sidecarPath)) File.Delete(sidecarPath);
        }
        catch { /* Échec de l'invalidation : la reconstruction a lieu quand même. */ }

        // The forced search rebuild runs before the tag rebuild. If it throws
        // OperationCanceledException, the tag rebuild and pane update are skipped.
        await RebuildSearchIndexAsync(files, forceRebuild: true, progress: null, ct)
            .ConfigureAwait(true);
        await RebuildTagIndexAsync(files, root, ct).ConfigureAwait(true);
        // Re-renders the properties pane for the current selection only after both rebuilds have
        // finished.
        UpdatePropertiesPane(_selectedLibraryFile);
    }

    /// <summary>
    /// As an async void handler, any exception escaping it would have no caller to observe it, so
    /// picker and load failures are shown in a warning box instead.
    /// </summary>
    private async void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        try
        {
            // The picker is seeded with the current root only if that folder still exists.
            var initial = !string.IsNullOrEmpty(_libraryRoot) && Directory.Exists(_libraryRoot)
                ? _libraryRoot
                : null;
            var selected = PreviewBootstrap.Options.FolderPicker(this, initial);
            // A cancelled or empty pick leaves the current library untouched.
            if (string.IsNullOrEmpty(selected))
            {
                return;
            }

            await LoadLibraryAsync(selected);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                LibraryStrings.Format(LibraryStrings.Library_FolderPickerFailed, ex.Message),
                LibraryStrings.Library_OpenFolderTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_libraryRoot) && Directory.Exists(_libraryRoot))
        {
            await LoadLibraryAsync(_libraryRoot);
        }
    }

    /// <summary>
    /// Debounces filtering. The timer is created once, and each keystroke restarts its 300 ms
    /// interval. Typing "abc" quickly therefore triggers a single filter, 300 ms after the last
    /// key.
    /// </summary>
    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_filterDebounceTimer == null)
        {
            _filterDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _filterDebounceTimer.Tick += (_, _) =>
            {
                // Stopping first makes each restart fire the timer only once.
                _filterDebounceTimer.Stop();
                _ = ApplyFilterAsync();
            };
        }

        _filterDebounceTimer.Stop();
        _filterDebounceTimer.Start();
    }

    /// <summary>
    /// Combo <i>Regrouper par</i> modifié : réapplique le filtre avec le nouveau regroupement.
    /// </summary>
    private void GroupOrSort_Changed(object sender, SelectionChangedEventArgs e)
    {
        _ = ApplyFilterAsync();
    }

    /// <summary>
    /// Parses the selected item's string Tag as a group mode. Extension is the fallback when the
    /// combo is missing, has no selection, or holds an unparseable tag.
    /// </summary>
    private LibraryGroupMode GetSelectedGroupMode()
    {
        if (GroupByCombo?.SelectedItem is ComboBoxItem { Tag: string s } && Enum.TryParse<LibraryGroupMode>(s, out var m))
            return m;
        return LibraryGroupMode.Extension;
    }

    private LibrarySortMode GetSelectedSortMode()
    {
        return _sortMode;
    }

    // --- Menu localisé des modes de tri -----------------------------------
    // Le ContextMenu du bouton est ouvert depuis son handler Click ; chaque entrée choisit mode + intitulé.

    private void SortMenuButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's context menu on a normal click and anchors it to the button.
        if (sender is not Button { ContextMenu: { } menu } btn) return;
        menu.PlacementTarget = btn;
        menu.IsOpen = true;
    }

    private void SortMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag must be a LibrarySortMode name, otherwise the click is ignored.
        if (sender is not MenuItem { Tag: string tag } mi
            || !Enum.TryParse<LibrarySortMode>(tag, out var mode))
        {
            return;
        }

        _sortMode = mode;
        // Checks only the clicked entry, so the five items behave like radio buttons.
        foreach (var item in new[] {
                     SortNameAscMenuItem, SortNameDescMenuItem,
                     SortDateNewestMenuItem, SortDateOldestMenuItem, SortSizeMenuItem })
        {
            item.IsChecked = ReferenceEquals(item, mi);
        }
        // The button caption reuses the chosen item's header.
        SortMenuButton.Content = LibraryStrings.Format(LibraryStrings.Library_SortButtonFormat, mi.Header);
        _ = ApplyFilterAsync();
    }

    /// <summary>
    /// Sizes the properties panel to the scroll viewport. It falls back to ActualWidth and returns
    /// when layout has not produced a width yet. For example, vw 300 gives panelMax 288, and with
    /// an unmeasured tag host the tag list gets 288 - 24 - 28 = 236. Each width has a floor of 40.
    /// </summary>
    private void ConstrainPropertiesPanelWidth()
    {
        if (PropDetailsScroll is null || PropDetailsPanel is null) return;

        var vw = PropDetailsScroll.ViewportWidth;
        if (vw <= 0) vw = PropDetailsScroll.ActualWidth;
        if (vw <= 0) return;

        const double outerGap = 12;
        const double tagIndentGridColMarginL = 28, tagButtonW = 24;

        var panelMax = Math.Max(40, vw - outerGap);
        PropDetailsPanel.MaxWidth = panelMax;

        double tagListW;
        if (PropTagsHost is { ActualWidth: > 1 } h)
        {
            tagListW = h.ActualWidth;
        }
        else
        {
            tagListW = Math.Max(40, panelMax - tagButtonW - tagIndentGridColMarginL);
        }

        tagListW = Math.Max(40, tagListW);
        // The width is reassigned only when unset or when it differs by more than half a pixel,
        // which avoids extra layout passes on sub-pixel changes.
        if (PropTagsList is not null
            && (double.IsNaN(PropTagsList.Width) || Math.Abs(PropTagsList.Width - tagListW) > 0.5))
        {
            PropTagsList.Width = tagListW;
            PropTagsList.MaxWidth = tagListW;
        }
    }

    /// <summary>
    /// Deplier / replier tous les groupes de l'arborescence.
    /// </summary>
    private void ExpandCollapseFolders_Click(object sender, RoutedEventArgs e)
    {
        // The flag toggles even when the tree has no items, so the icon always follows the stored
        // state.
        _foldersExpanded = !_foldersExpanded;
        if (ConceptTree.ItemsSource is IEnumerable<ConceptTreeNode> rootNodes)
        {
            SetExpandedRecursive(rootNodes, _foldersExpanded);
        }

        ApplyExpandCollapseFoldersIcon();
    }

    /// <summary>
    /// Met à jour les chevrons et l'info-bulle du bouton selon l'etat deplie / replie.
    /// </summary>
    private void ApplyExpandCollapseFoldersIcon()
    {
        if (ExpandCollapseFoldersButton is null) return;
        ExpandCollapseIconTop.Text = _foldersExpanded ? "\uE70E" : "\uE70D";
        ExpandCollapseIconBottom.Text = _foldersExpanded ? "\uE70D" : "\uE70E";
        ExpandCollapseFoldersButton.ToolTip = _foldersExpanded
            ? LibraryStrings.Common_CollapseAll
            : LibraryStrings.Common_ExpandAll;
    }

    /// <summary>
    /// Only nodes with children get IsExpanded set, and leaves are left untouched.
    /// </summary>
    private static void SetExpandedRecursive(IEnumerable<ConceptTreeNode> nodes, bool expand)
    {
        foreach (var node in nodes)
        {
            if (node.Children.Count != 0)
            {
                node.IsExpanded = expand;
                SetExpandedRecursive(node.Children, expand);
            }
        }
    }

    private async Task ApplyFilterAsync()
    {
        // The query, file snapshot and modes are read on the UI thread before Task.Run, because
        // the background work must not touch controls or a _libraryFiles that a later refresh may
        // replace.
        var query = FilterBox.Text?.Trim() ?? "";
        var snapshot = _libraryFiles;

        var groupMode = GetSelectedGroupMode();
        var sortMode = GetSelectedSortMode();

        // Each call takes a new id. If another call starts while this one awaits, the ids differ
        // and this result is dropped. For example, call 5 finishing after call 6 has started is
        // discarded.
        var requestId = ++_filterRequestId;

        (ObservableCollection<ConceptTreeNode> roots, string statusMessage) = await Task.Run(
            () =>
            {
                IEnumerable<LibraryIndexDocument> filtered = snapshot;
                if (!string.IsNullOrEmpty(query))
                {
                    // A substring match, case-insensitive, on title, relative path or extension.
                    // An empty query keeps every file.
                    filtered = snapshot.Where(f =>
                        f.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || f.RelativePath.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || f.Extension.Contains(query, StringComparison.OrdinalIgnoreCase));
                }

                return BuildFileTree(filtered.ToList(), groupMode, sortMode);
            }).ConfigureAwait(true);

        if (requestId != _filterRequestId)
        {
            return;
        }

        // With a query, unfold all groups so the matches are visible.
        if (!string.IsNullOrEmpty(query))
        {
            ExpandAllGroups(roots);
        }

        // Multi-selection is cleared because the tree items are about to be replaced.
        ClearMultiSelection(true);
        ConceptTree.ItemsSource = roots;

        TreeHeaderText.Text = LibraryStrings.Library_TreeHeaderSearch;

        // The status line is replaced only when the builder returned a message.
        if (!string.IsNullOrEmpty(statusMessage))
        {
            StatusText.Text = statusMessage;
        }
    }

    /// <summary>Deplie recursivement tous les groupes non vides.</summary>
    private static void ExpandAllGroups(IEnumerable<ConceptTreeNode> nodes)
    {
        // Nodes without children are skipped, and every group is opened at each depth.
        foreach (var n in nodes)
        {
            if (n.Children.Count == 0)
            {
                continue;
            }

            n.IsExpanded = true;
            ExpandAllGroups(n.Children);
        }
    }

    /// <summary>
    /// Applique le tri sélectionné sur la liste brute des fichiers avant leur
    /// regroupement.
    /// </summary>
    private static IEnumerable<LibraryIndexDocument> ApplySort(IEnumerable<LibraryIndexDocument> files, LibrarySortMode sort)
    {
        // Size sorts largest first. LINQ ordering is stable, so ties keep their input order. An
        // unknown mode throws ArgumentOutOfRangeException when this method is called.
        return sort switch
        {
            LibrarySortMode.Name => files.OrderBy(f => f.Title, StringComparer.OrdinalIgnoreCase),
            LibrarySortMode.NameDesc => files.OrderByDescending(f => f.Title, StringComparer.OrdinalIgnoreCase),
            LibrarySortMode.DateNewest => files.OrderByDescending(f => f.LastWriteUtc),
            LibrarySortMode.DateOldest => files.OrderBy(f => f.LastWriteUtc),
            LibrarySortMode.Size => files.OrderByDescending(f => f.SizeBytes),
            _ => throw new ArgumentOutOfRangeException(nameof(sort), sort, null),
        };
    }

    /// <summary>Clé de regroupement « Dossier » : dossier relatif en slash-avant, ou <see cref="RootFolderGroupKey"/> à la racine.</summary>
    private static string FolderKey(LibraryIndexDocument f)
    {
        // Slashes become the platform separator so GetDirectoryName can split the path. For
        // example, "docs/a/b.md" yields "docs/a", while a root file such as "b.md" has no
        // directory and gets RootFolderGroupKey.
        var dir = Path.GetDirectoryName(f.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        return string.IsNullOrEmpty(dir)
            ? RootFolderGroupKey
            : dir.Replace('\\', '/');
    }

    /// <summary>Localise le libelle de l'en-tete de dossier a partir de la clé interne.</summary>
    private static string FolderGroupLabel(string folderKey) =>
        folderKey == RootFolderGroupKey
            ? LibraryStrings.Common_RootFolder
            : folderKey;

    /// <summary>Clé de regroupement « Extension » : extension sans point et en majuscules, <see cref="NoExtensionGroupKey"/> si absente.</summary>
    private static string ExtensionGroupKey(LibraryIndexDocument f)
        => string.IsNullOrEmpty(f.Extension)
            ? NoExtensionGroupKey
            : f.Extension.TrimStart('.').ToUpperInvariant();

    /// <summary>Localise le libelle de l'en-tete d'extension a partir de la clé interne.</summary>
    private static string ExtensionGroupLabel(string extensionKey) =>
        extensionKey == NoExtensionGroupKey
            ? LibraryStrings.Library_GroupNoExtension
            : extensionKey;
}
