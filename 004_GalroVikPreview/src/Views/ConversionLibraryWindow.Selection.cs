/*
 * Handles selection and preview in the library window. Tree clicks and JSON messages from the
 * graph WebView both lead into SelectConcept or SelectLibraryFile. These set the selected concept
 * and file, activate or prepare a document tab, and then update the tree and graph. The updateTree
 * and updateGraph flags keep each source from being re-selected by its own event. ShowLibraryFile
 * picks a renderer by file extension. Each renderer builds HTML and loads it into the file's tab
 * if one exists, otherwise into the general preview, and shows an error page when reading or
 * parsing fails.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalroVik.Preview.Abstractions;
using GalroVik.Preview.Services;
using Microsoft.Web.WebView2.Core;

namespace GalroVik.Preview.Views;

/// <summary>Library window: folder tree, document preview and concept graph.</summary>
public partial class ConversionLibraryWindow : Window {
    /// <summary>
    /// Maps an internal type key to its localized label; a key not listed here is returned
    /// unchanged, so callers see the raw string rather than an empty label.
    /// </summary>
    private static string FileTypeDisplayName(string type) => type switch {
        "Spreadsheet" => GalroVik.Preview.Localization.LibraryStrings.FileType_Spreadsheet,
        "SQLite" => GalroVik.Preview.Localization.LibraryStrings.FileType_Sqlite,
        "Presentation" => GalroVik.Preview.Localization.LibraryStrings.FileType_Presentation,
        "Image" => GalroVik.Preview.Localization.LibraryStrings.FileType_Image,
        "Pdf" => GalroVik.Preview.Localization.LibraryStrings.FileType_Pdf,
        "Audio" => GalroVik.Preview.Localization.LibraryStrings.FileType_Audio,
        "Video" => GalroVik.Preview.Localization.LibraryStrings.FileType_Video,
        "Document" => GalroVik.Preview.Localization.LibraryStrings.FileType_Document,
        _ => type,
    };

    /// <summary>
    /// The leading dot is trimmed and the text lower-cased first, so ".XLSX" and "xlsx" both give
    /// "Spreadsheet"; any extension not listed, including an empty one, also ends up as "Document",
    /// so the result is never empty.
    /// </summary>
    private static string ExtToType(string ext) => ext.TrimStart('.').ToLowerInvariant() switch {
        "xlsx" or "xls" or "csv" or "ods" => "Spreadsheet",
        "sqlite" or "db" => "SQLite",
        "pptx" or "ppt" => "Presentation",
        "jpg" or "jpeg" or "jfif" or "png" or "gif" or "bmp" or "ico" or "svg"
            or "tif" or "tiff" or "webp" or "heic" or "heif" or "avif" => "Image",
        "pdf" => "Pdf",
        "mp3" or "wav" or "ogg" or "m4a" or "flac" => "Audio",
        "mp4" or "webm" or "mkv" => "Video",
        "md" or "txt" or "html" or "htm" or "docx" or "doc" or "epub" or "odt"
            or "rtf" or "tex" or "ltx" or "srt" or "vtt" => "Document",
        _ => "Document",
    };

    private void ConceptTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
        // Either suppression flag makes the event a no-op, and both checks run before the node is
        // examined, so a selection made while a flag is set never reaches SelectLibraryFile or
        // SelectConcept.
        if (_suppressTreeSelect)
            return;
        if (_suppressTreeOpen)
            return;
        if (e.NewValue is not ConceptTreeNode node)
            return;
        // A node carrying a library file takes precedence over its concept; updateTree is false
        // because the tree already shows this node as selected.
        if (node.LibraryFile != null) {
            SelectLibraryFile(node.LibraryFile, updateTree: false);
            return;
        }

        // Nodes with neither a file nor a concept id, such as plain grouping nodes, are ignored;
        // for a concept, only the graph is told to follow the tree.
        if (node.Concept == null || string.IsNullOrEmpty(node.ConceptId))
            return;
        SelectConcept(node.ConceptId, updateTree: false, updateGraph: true);
    }

    /// <summary>
    /// Receives JSON from the graph page, shaped as {"type": ..., ...}, and dispatches on the type
    /// case-insensitively. The target method runs through Dispatcher.Invoke, which calls it
    /// synchronously on the UI thread. Any exception from parsing or from the dispatched call falls
    /// into the catch at the end, so a bad message leaves the window unchanged.
    /// </summary>
    private void Graph_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
        try {
            string text = e.TryGetWebMessageAsString();
            if (string.IsNullOrWhiteSpace(text))
                return;

            using JsonDocument doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("type", out JsonElement typeEl))
                return;

            string type = typeEl.GetString() ?? "";
            if (string.Equals(type, "select", StringComparison.OrdinalIgnoreCase)) {
                if (!doc.RootElement.TryGetProperty("id", out JsonElement idEl))
                    return;
                string id = idEl.GetString() ?? "";
                // Folder ids are dropped here; tag ids refresh the related-files list instead of
                // selecting a concept, for example "tag:physics" passes "physics" to
                // UpdateRelatedFilesForTag.
                if (string.IsNullOrWhiteSpace(id) || id.StartsWith("folder:", StringComparison.OrdinalIgnoreCase))
                    return;
                if (id.StartsWith("tag:", StringComparison.OrdinalIgnoreCase)) {
                    var tag = id["tag:".Length..];
                    Dispatcher.Invoke(() => { UpdateRelatedFilesForTag(tag); });
                    return;
                }
                // updateGraph is false because the graph sent this selection and already
                // highlights the node.
                Dispatcher.Invoke(() => { SelectConcept(id, updateTree: true, updateGraph: false); });
                return;
            }

            if (string.Equals(type, "openNode", StringComparison.OrdinalIgnoreCase)) {
                if (!doc.RootElement.TryGetProperty("id", out JsonElement idEl))
                    return;
                string id = idEl.GetString() ?? "";
                if (string.IsNullOrWhiteSpace(id))
                    return;
                Dispatcher.Invoke(() => { HandleGraphNodeOpened(id); });
                return;
            }

            if (string.Equals(type, "selectEdge", StringComparison.OrdinalIgnoreCase)) {
                // Missing endpoint ids become empty strings and missing labels fall back to the
                // ids, so a message with only from and to still gets readable labels; non-string
                // entries in "files" are dropped by OfType.
                string fromId = doc.RootElement.TryGetProperty("from", out JsonElement fromEl)
                    ? fromEl.GetString() ?? ""
                    : "";
                string toId = doc.RootElement.TryGetProperty("to", out JsonElement toEl)
                    ? toEl.GetString() ?? ""
                    : "";
                string fromLabel = doc.RootElement.TryGetProperty("fromLabel", out JsonElement fromLabelEl)
                    ? fromLabelEl.GetString() ?? fromId
                    : fromId;
                string toLabel = doc.RootElement.TryGetProperty("toLabel", out JsonElement toLabelEl)
                    ? toLabelEl.GetString() ?? toId
                    : toId;
                List<string> files = doc.RootElement.TryGetProperty("files", out JsonElement filesEl)
                    && filesEl.ValueKind == JsonValueKind.Array
                    ? filesEl.EnumerateArray().Select(el => el.GetString()).OfType<string>().ToList()
                    : [];
                // The endpoint check runs only after all fields are read, so an edge missing
                // either end is dropped without touching the UI.
                if (string.IsNullOrWhiteSpace(fromId) || string.IsNullOrWhiteSpace(toId))
                    return;
                Dispatcher.Invoke(() => { ShowEdgeDocuments(fromId, toId, fromLabel, toLabel, files); });
                return;
            }

            if (string.Equals(type, "expandGraph", StringComparison.OrdinalIgnoreCase)) {
                // Invoke hands back the Task from ExpandTagGraphAsync, which is discarded without
                // awaiting, so a failure inside that task does not reach the catch below.
                _ = Dispatcher.Invoke(() => ExpandTagGraphAsync());
                return;
            }

            if (string.Equals(type, "layoutSave", StringComparison.OrdinalIgnoreCase)) {
                // Layouts are only persisted when a library root is known, because the store is
                // keyed by that root.
                if (string.IsNullOrWhiteSpace(_libraryRoot))
                    return;
                if (!doc.RootElement.TryGetProperty("nodes", out JsonElement nodesEl) ||
                    nodesEl.ValueKind != JsonValueKind.Array)
                    return;
                // Ids are compared case-insensitively, so two nodes whose ids differ only in case
                // share one entry and the later one wins.
                var layouts = new Dictionary<string, GraphNodeLayout>(StringComparer.OrdinalIgnoreCase);
                foreach (JsonElement nodeEl in nodesEl.EnumerateArray()) {
                    string? nodeId = nodeEl.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                    if (string.IsNullOrWhiteSpace(nodeId))
                        continue;
                    // A missing or non-numeric coordinate becomes 0, and pinned is true only for a
                    // JSON literal true, so "true" as a string or the number 1 both count as
                    // unpinned.
                    double x = nodeEl.TryGetProperty("x", out var xEl) && xEl.TryGetDouble(out var xv) ? xv : 0;
                    double y = nodeEl.TryGetProperty("y", out var yEl) && yEl.TryGetDouble(out var yv) ? yv : 0;
                    bool pinned = nodeEl.TryGetProperty("pinned", out var pinnedEl)
                        && pinnedEl.ValueKind == JsonValueKind.True;
                    layouts[nodeId] = new GraphNodeLayout(x, y, pinned);
                }

                // The root is copied into a local so the delegate saves under the value that was
                // checked above.
                string root = _libraryRoot;
                Dispatcher.Invoke(() => LibraryGraphLayoutStore.Save(root, layouts));
            }
        } catch {
            // ignore malformed bridge messages
        }
    }

    /// <summary>
    /// Double-click or open from the graph: tag nodes list the documents carrying that tag, and
    /// other ids open the matching file, passing false where SelectLibraryFile passes its Ctrl-key
    /// flag.
    /// </summary>
    private void HandleGraphNodeOpened(string id) {
        if (id.StartsWith("tag:", StringComparison.OrdinalIgnoreCase)) {
            string tagName = id["tag:".Length..];
            ShowTagDocuments(tagName);
            return;
        }

        var libraryFile = FindLibraryFile(id);
        if (libraryFile != null)
            OpenOrActivateFile(libraryFile, false);
    }

    private void ShowEdgeDocuments(string fromId, string toId, string fromLabel, string toLabel, IReadOnlyList<string> files) {
        // File ids sent by the page win; only when the page sent none are they worked out from the
        // edge's endpoints.
        IReadOnlyList<string> documentIds = files.Count > 0
            ? files
            : ResolveEdgeFiles(fromId, toId);
        // Ids with no matching library file are dropped, duplicate documents are removed, and the
        // rest are sorted by title ignoring case before being wrapped for the list.
        List<NavFileItem> items = documentIds
            .Select(FindLibraryFile)
            .OfType<LibraryIndexDocument>()
            .Distinct()
            .OrderBy(f => f.Title, StringComparer.OrdinalIgnoreCase)
            .Select(f => new NavFileItem(f))
            .ToList();

        // Switches the sidebar to navigation, clears any tag selection and moves to the second nav
        // tab, so the edge's documents replace whatever the related-files list showed before.
        SetLeftSidebarMode(LeftSidebarMode.Nav);
        NavTagsList.SelectedItem = null;
        if (NavTabs != null)
            NavTabs.SelectedIndex = 1;
        NavRelatedFilesList.ItemsSource = items;
        // The empty-state text is set in both cases: it names the two endpoints and says whether
        // any shared documents were found.
        NavRelatedEmptyText.Text = items.Count == 0
            ? GalroVik.Preview.Localization.LibraryStrings.Format(GalroVik.Preview.Localization.LibraryStrings.Graph_EdgeNoSharedDocs, fromLabel, toLabel)
            : GalroVik.Preview.Localization.LibraryStrings.Format(GalroVik.Preview.Localization.LibraryStrings.Graph_EdgeSharedDocs, fromLabel, toLabel);
        StatusText.Text = GalroVik.Preview.Localization.LibraryStrings.Format(GalroVik.Preview.Localization.LibraryStrings.Graph_EdgeStatus, fromLabel, toLabel);
    }

    /// <summary>
    /// Documents linking the two nodes at either end of a graph edge: intersection for tag↔tag,
    /// otherwise the file node(s) themselves (file→tag / tag file).
    /// </summary>
    private List<string> ResolveEdgeFiles(string fromId, string toId) {
        // Example: "tag:a" and "tag:b" give the files carrying both tags; "tag:a" and "notes/x.md"
        // give ["notes/x.md"]; two non-tag ids give both ids unchanged.
        string? fromTag = StripTagPrefix(fromId);
        string? toTag = StripTagPrefix(toId);
        if (fromTag != null && toTag != null)
            return FilesForTag(fromTag).Intersect(FilesForTag(toTag), StringComparer.OrdinalIgnoreCase).ToList();
        if (fromTag != null)
            return [toId];
        if (toTag != null)
            return [fromId];
        return [fromId, toId];
    }

    /// <summary>
    /// Returns an empty set when no tag index is loaded or the tag is unknown, so an edge touching
    /// such a tag resolves to no documents rather than failing.
    /// </summary>
    private HashSet<string> FilesForTag(string tag) {
        if (_tagIndex == null || !_tagIndex.TagsByName.TryGetValue(tag, out TagEntry? entry))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return new HashSet<string>(entry.Occurrences.Select(o => o.FileId), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for ids without the prefix; the bare id "tag:" yields an empty string, not
    /// null, so it is still treated as a tag.
    /// </summary>
    private static string? StripTagPrefix(string id) =>
        id.StartsWith("tag:", StringComparison.OrdinalIgnoreCase) ? id["tag:".Length..] : null;

    /// <summary>
    /// Being async void, callers cannot await this and carry on once it reaches its first await;
    /// the edge-case returns leave the earlier selection fields set. The id is normalized before
    /// the lookup, and an unknown id returns without changing any selection.
    /// </summary>
    private async void SelectConcept(string id, bool updateTree, bool updateGraph) {
        id = NormalizeId(id);
        if (!_byId.TryGetValue(id, out OkfConceptInfo? concept))
            return;

        _selectedConcept = concept;
        // The backing file is found by comparing each file's normalized relative path to the id,
        // so a concept without a file leaves _selectedLibraryFile null.
        _selectedLibraryFile = _libraryFiles.FirstOrDefault(f =>
            string.Equals(NormalizeId(f.RelativePath), id, StringComparison.OrdinalIgnoreCase));

        if (_selectedLibraryFile != null) {
            LibraryDocumentTab? fileTab = FindTab(_selectedLibraryFile);
            // A tab that has already loaded its content is only activated and re-synced; the
            // concept is not rendered again.
            if (fileTab is { IsLoaded: true }) {
                ActivateTab(fileTab);
                RefreshRelatedFiles();
                if (updateTree)
                    SelectTreeNodeByPath(id);
                SyncGraphSelection(id, updateGraph);
                return;
            }

            // Otherwise an existing tab is reused, not a new one opened, and its WebView must
            // exist before ShowConcept can render into it.
            LibraryDocumentTab tab = PrepareTabForFile(_selectedLibraryFile, newTab: false);
            await EnsureTabWebViewAsync(tab).ConfigureAwait(true);
            // If another tab became active during the await, this selection is abandoned; the tab
            // stays unmarked as loaded, so a later selection renders it again.
            if (!ReferenceEquals(_activeTab, tab))
                return;
            ShowConcept(concept);
            tab.IsLoaded = true;
        } else if (_activeTab != null) {
            ShowConcept(concept);
        } else {
            return;
        }

        RefreshRelatedFiles();

        if (updateTree)
            SelectTreeNodeByPath(id);
        SyncGraphSelection(id, updateGraph);
    }

    private void SyncGraphSelection(string id, bool updateGraph) {
        // Nothing is sent unless asked for and the graph page has reported ready with a live
        // CoreWebView2.
        if (!updateGraph || !_graphReady || GraphWebView.CoreWebView2 == null)
            return;
        // Backslashes are doubled before quotes are escaped, so the id fits a single-quoted
        // JavaScript string: a'b becomes a\'b, and doing quotes first would have their added
        // backslashes doubled too.
        string escaped = id.Replace("\\", "\\\\").Replace("'", "\\'");
        try {
            // The script checks for window.selectNode first, and the returned task is discarded,
            // so the catch only sees exceptions thrown synchronously by the call.
            _ = GraphWebView.CoreWebView2.ExecuteScriptAsync(
                $"window.selectNode && window.selectNode('{escaped}')");
        } catch {
            // ignore script failures
        }
    }

    private void SelectLibraryFile(LibraryIndexDocument file, bool updateTree = true) {
        _selectedLibraryFile = file;
        string id = NormalizeId(file.RelativePath);
        // Files that are also concepts are handed entirely to SelectConcept, which picks the same
        // file again from its path.
        if (_byId.TryGetValue(id, out OkfConceptInfo? concept)) {
            SelectConcept(id, updateTree, updateGraph: true);
            return;
        }

        _selectedConcept = null;
        // Holding Ctrl while selecting forces the file into a new tab instead of reusing the
        // current one.
        bool forceNewTab = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        OpenOrActivateFile(file, forceNewTab);
        if (updateTree)
            SelectTreeNodeByPath(id);
    }

    private void ShowLibraryFile(LibraryIndexDocument file) {
        // The extension is lower-cased and given a leading dot when missing, so "MD" becomes ".md"
        // and an empty extension becomes ".".
        string ext = file.Extension.ToLowerInvariant();
        if (string.IsNullOrEmpty(ext) || !ext.StartsWith('.'))
            ext = "." + ext.TrimStart('.');

        // The first matching branch wins, so .md, the plain-text set, .csv and the SQLite
        // extensions are claimed here before the broader renderer checks below can see them.
        if (ext == ".md") {
            ShowMarkdownOrTextPreview(file, asPlainText: false);
        } else if (PlainTextPreviewExtensions.Contains(ext)) {
            ShowRawFilePreview(file);
        } else if (ext == ".csv") {
            ShowCsvSpreadsheetPreview(file);
        } else if (ext == ".sqlite" || ext == ".db") {
            ShowSqlitePreview(file);
        } else if (ext == ".xlsx") {
            ShowXlsxPreview(file);
        } else if (ext == ".pdf") {
            // For rendered formats the open-externally bar is shown first, and the async previews
            // are started without awaiting, so this method returns before they finish.
            ShowExternalOpenBar(file);
            _ = ShowPdfPreviewAsync(file);
        } else if (EpubHtmlPreview.CanPreview(ext) || OdtHtmlPreview.CanPreview(ext)
            || OfficeHtmlPreview.CanPreview(ext)) {
            ShowExternalOpenBar(file);
            _ = ShowOfficeHtmlPreviewAsync(file);
        } else if (RtfNativePreview.CanPreview(ext)) {
            ShowExternalOpenBar(file);
            ShowRtfPreview(file);
        } else if (LibreOfficeHtmlPreview.CanPreview(ext)) {
            ShowExternalOpenBar(file);
            _ = ShowLibreOfficeHtmlPreviewAsync(file);
        } else if (HtmlPreviewExtensions.Contains(ext) || NativeImageExtensions.Contains(ext)
            || MagickPreviewExtensions.Contains(ext) || WebViewMediaExtensions.Contains(ext)) {
            ShowExternalOpenBar(file);
            _ = ShowMediaPreviewAsync(file);
        } else {
            // Any extension no renderer accepts falls back to the bounded text or hex view.
            ShowRawFilePreview(file);
        }
    }

#pragma warning disable CA1416 // Windows is the supported host platform
    /// <summary>
    /// Shows a binary/unknown file as a bounded Text/Hex preview and keeps the view-mode
    /// buttons in sync with what is actually displayed.
    /// </summary>
    private void ShowRawFilePreview(LibraryIndexDocument file, RawFileViewMode? requestedMode = null) {
        // Uses the same extension normalization as ShowLibraryFile, so its plain-text check
        // matches the routing decision.
        string ext = file.Extension.ToLowerInvariant();
        if (string.IsNullOrEmpty(ext) || !ext.StartsWith('.'))
            ext = "." + ext.TrimStart('.');

        LibraryDocumentTab? tab = FindTab(file);
        // Plain-text files hide the open-externally bar in their tab, or in the window when there
        // is no tab; other files show it.
        if (PlainTextPreviewExtensions.Contains(ext)) {
            if (tab != null)
                tab.Surface.ExternalOpenBar.Visibility = Visibility.Collapsed;
            else if (ExternalOpenBar != null)
                ExternalOpenBar.Visibility = Visibility.Collapsed;
        } else {
            ShowExternalOpenBar(file);
        }

        if (!File.Exists(file.AbsolutePath)) {
            ShowRawReadError(file, tab, GalroVik.Preview.Localization.LibraryStrings.Preview_FileNotFoundOnDisk);
            return;
        }

        byte[] bytes;
        bool truncated;
        try {
            // Only a prefix of the file is read; truncated reports whether more remained and
            // drives the notice added below.
            bytes = RawFilePreview.ReadPrefix(file.AbsolutePath, out truncated);
        } catch (Exception ex) {
            ShowRawReadError(file, tab, GalroVik.Preview.Localization.LibraryStrings.Format(GalroVik.Preview.Localization.LibraryStrings.Preview_CouldNotReadFileError, ex.Message));
            return;
        }

        string? extractedText = null;
        // An optional text provider may extract readable text, called with a limit of 524288;
        // whitespace-only results are discarded so they cannot force the text view.
        IDocumentTextProvider? provider = PreviewBootstrap.Options.DocumentTextProvider;
        if (provider != null && provider.CanHandle(file.AbsolutePath)
            && provider.TryGetPreviewText(file.AbsolutePath, 524288, out string text, out _)
            && !string.IsNullOrWhiteSpace(text))
            extractedText = text;

        // ChooseMode receives the requested mode, which is null on the first show and set by the
        // Text or Hex buttons afterwards.
        RawFileViewMode mode = RawFilePreview.ChooseMode(bytes, extractedText, requestedMode);
        string body = mode == RawFileViewMode.Text
            ? RawFilePreview.TextForDisplay(bytes, extractedText)
            : RawFilePreview.FormatHex(bytes);

        var notices = new StringBuilder();
        // The not-a-text-document notice appears only in hex mode when nothing was extracted and
        // the bytes do not look like text; the truncation notice follows after a blank line, and
        // both are put in front of the body.
        if (mode == RawFileViewMode.Hex && string.IsNullOrWhiteSpace(extractedText)
            && !RawFilePreview.LooksLikeText(bytes))
            notices.Append(GalroVik.Preview.Localization.LibraryStrings.Preview_NotATextDocument);
        if (truncated) {
            if (notices.Length > 0) notices.Append("\n\n");
            notices.Append(GalroVik.Preview.Localization.LibraryStrings.Preview_ShowingFileStart);
        }
        if (notices.Length > 0)
            body = notices.ToString() + "\n\n" + body;

        string html = BuildPlainTextHtml(file.Title, file.RelativePath, body, IsDarkTheme());
        // The view bar is set to show which mode is actually displayed, which may differ from the
        // one requested.
        if (tab != null) {
            NavigateHtmlOnTab(tab, html);
            tab.Surface.ShowRawViewBar(mode == RawFileViewMode.Text);
        } else {
            NavigatePreview(html);
            _activeTab?.Surface.ShowRawViewBar(mode == RawFileViewMode.Text);
        }
    }

    private void ShowRawReadError(LibraryIndexDocument file, LibraryDocumentTab? tab, string message) {
        // The Text and Hex bar is hidden on error because there is no content to switch between.
        tab?.Surface.HideRawViewBar();
        string html = BuildPlainTextHtml(file.Title, file.RelativePath, message, IsDarkTheme());
        if (tab != null)
            NavigateHtmlOnTab(tab, html);
        else
            NavigatePreview(html);
    }

    private void RawViewText_Click(object sender, RoutedEventArgs e) =>
        SwitchRawView(sender as Button, RawFileViewMode.Text);

    private void RawViewHex_Click(object sender, RoutedEventArgs e) =>
        SwitchRawView(sender as Button, RawFileViewMode.Hex);

    /// <summary>
    /// Finds the tab whose surface owns the clicked button and re-renders that tab's file in the
    /// requested mode; a button that matches no tab is ignored.
    /// </summary>
    private void SwitchRawView(Button? button, RawFileViewMode mode) {
        if (button == null)
            return;
        foreach (LibraryDocumentTab tab in _tabs) {
            if (ReferenceEquals(tab.Surface.RawViewTextButton, button) ||
                ReferenceEquals(tab.Surface.RawViewHexButton, button)) {
                ShowRawFilePreview(tab.File, mode);
                return;
            }
        }
    }
#pragma warning restore CA1416

    private void ShowMarkdownOrTextPreview(LibraryIndexDocument file, bool asPlainText) {
        string body;
        try {
            bool truncated;
            // The body is read up to PreviewBodyChars; a read failure becomes the body text, so
            // the page still renders with the error message.
            body = OkfKnowledgeMapCompiler.ReadBodyForPreview(file.AbsolutePath, PreviewBodyChars, out truncated);
        } catch (Exception ex) {
            body = GalroVik.Preview.Localization.LibraryStrings.Format(GalroVik.Preview.Localization.LibraryStrings.Preview_CouldNotReadFileError, ex.Message);
        }

        // The open-externally bar is hidden because Markdown and text previews are complete in
        // themselves.
        LibraryDocumentTab? tab = FindTab(file);
        if (tab != null)
            tab.Surface.ExternalOpenBar.Visibility = Visibility.Collapsed;
        else if (ExternalOpenBar != null)
            ExternalOpenBar.Visibility = Visibility.Collapsed;

        // asPlainText picks the bare text page; otherwise the full page also shows a type label
        // taken from the extension.
        string html = asPlainText
            ? BuildPlainTextHtml(file.Title, file.RelativePath, body, IsDarkTheme())
            : BuildHtml(file.Title, FileTypeDisplayName(ExtToType(file.Extension)), file.RelativePath, body, IsDarkTheme());

        if (tab != null)
            NavigateHtmlOnTab(tab, html);
        else
            NavigatePreview(html);
    }

    /// <summary>
    /// SQLite preview: renders the database's tables as an HTML document.
    /// </summary>
    private void ShowSqlitePreview(LibraryIndexDocument file) {
        // The bar is shown before rendering, so it remains available even when the database cannot
        // be read and the error page is shown instead.
        ShowExternalOpenBar(file);
        LibraryDocumentTab? tab = FindTab(file);
        try {
            string html = SqliteDatabasePreview.BuildDocument(file.AbsolutePath, file.Title, file.RelativePath, IsDarkTheme());
            if (tab != null)
                NavigateHtmlOnTab(tab, html);
            else
                NavigatePreview(html);
        } catch (Exception ex) {
            string html = BuildHtml(file.Title, FileTypeDisplayName("SQLite"), file.RelativePath,
                GalroVik.Preview.Localization.LibraryStrings.Format(GalroVik.Preview.Localization.LibraryStrings.Preview_SqliteFailed, ex.Message), IsDarkTheme());
            if (tab != null)
                NavigateHtmlOnTab(tab, html);
            else
                NavigatePreview(html);
        }
    }

    /// <summary>
    /// Renders an .xlsx workbook to an HTML <c>&lt;table&gt;</c> document and shows it.
    /// </summary>
    private void ShowXlsxPreview(LibraryIndexDocument file) {
        ShowExternalOpenBar(file);
        LibraryDocumentTab? tab = FindTab(file);
        try {
            // Any exception from building the workbook table is turned into a standard page with
            // the localized Spreadsheet label and the error message.
            string html = XlsxSpreadsheetPreview.BuildDocument(
                file.AbsolutePath, file.Title, file.RelativePath, IsDarkTheme());
            if (tab != null)
                NavigateHtmlOnTab(tab, html);
            else
                NavigatePreview(html);
        } catch (Exception ex) {
            string html = BuildHtml(file.Title, FileTypeDisplayName("Spreadsheet"), file.RelativePath,
                GalroVik.Preview.Localization.LibraryStrings.Format(GalroVik.Preview.Localization.LibraryStrings.Preview_XlsxFailed, ex.Message), IsDarkTheme());
            if (tab != null)
                NavigateHtmlOnTab(tab, html);
            else
                NavigatePreview(html);
        }
    }

    /// <summary>
    /// Renders a .csv file as a spreadsheet <c>&lt;table&gt;</c> instead of raw text.
    /// </summary>
    private void ShowCsvSpreadsheetPreview(LibraryIndexDocument file) {
        ShowExternalOpenBar(file);
        LibraryDocumentTab? tab = FindTab(file);
        try {
            // The CSV text is read through the same bounded reader as Markdown, then rendered with
            // the fixed arguments 500 and 48; a failure in either step shows the error page below.
            string raw = OkfKnowledgeMapCompiler.ReadBodyForPreview(file.AbsolutePath, PreviewBodyChars, out _);
            string html = CsvSpreadsheetPreview.BuildDocument(
                raw, file.Title, file.RelativePath, IsDarkTheme(), 500, 48);
            if (tab != null)
                NavigateHtmlOnTab(tab, html);
            else
                NavigatePreview(html);
        } catch (Exception ex) {
            string html = BuildHtml(file.Title, FileTypeDisplayName("Spreadsheet"), file.RelativePath,
                GalroVik.Preview.Localization.LibraryStrings.Format(GalroVik.Preview.Localization.LibraryStrings.Preview_CsvFailed, ex.Message), IsDarkTheme());
            if (tab != null)
                NavigateHtmlOnTab(tab, html);
            else
                NavigatePreview(html);
        }
    }
}
