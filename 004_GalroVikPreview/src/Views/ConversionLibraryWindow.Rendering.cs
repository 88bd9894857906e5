/*
 * Connects the library window's search results, concept tree, graph and document preview to what
 * is shown on screen. A chosen search hit is matched by relative path to an indexed library file.
 * Tree navigation walks nodes depth-first and raises a suppression flag while it selects. Concepts
 * and placeholders become self-contained HTML through a small line-based Markdown converter and go
 * to the preview WebView, or to a text surface when that view is unavailable. The knowledge map
 * graph is built as HTML, loaded into its own WebView with a bounded wait, then sized by script.
 * The theme, found from the background brush's luminance, sets every colour palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

/// <summary>
/// Unified Conversion Library — two modes (Search / Map) with filter stack and five tools per panel.
/// </summary>
public partial class ConversionLibraryWindow : Window
{
    /// <summary>
    /// Builds the refine toggle caption from the active filters: extension (dot removed,
    /// upper-cased), path prefix, any-word matching and title-only. For example ".md" plus
    /// title-only gives "MD · " followed by the title chip, placed inside the summary format; with
    /// no filters the plain refine label is shown.
    /// </summary>
    private void UpdateSearchRefineToggleLabel()
    {
        // Does nothing at all when the label element is null.
        if (SearchRefineToggleLabel is null)
            return;

        var chips = new List<string>();
        var extension = GetSearchRefineExtension();
        if (!string.IsNullOrWhiteSpace(extension))
            chips.Add(extension.TrimStart('.').ToUpperInvariant());

        var pathPrefix = GetSearchRefinePathPrefix();
        if (!string.IsNullOrWhiteSpace(pathPrefix))
            chips.Add(pathPrefix);

        if (GetSearchRefineMatchMode() == LibraryFtsMatchMode.Or)
            chips.Add(LibraryStrings.Search_RefineChipAnyWord);

        if (IsSearchRefineTitleOnly())
            chips.Add(LibraryStrings.Search_RefineChipTitle);

        SearchRefineToggleLabel.Text = chips.Count == 0
            ? LibraryStrings.Search_Refine
            : LibraryStrings.Format(LibraryStrings.Search_RefineSummaryFormat, string.Join(" · ", chips));
    }

    private void SearchResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While this flag is set, a selection change does not open a library file.
        if (_suppressSearchListOpen)
            return;
        var hit = UnwrapSearchHit(SearchResultsList.SelectedItem);
        if (hit is null)
            return;
        // A hit whose path matches no loaded library file leaves the current selection unchanged.
        var file = FindLibraryFileForSearchHit(hit);
        if (file != null)
            SelectLibraryFile(file);
    }

    /// <summary>
    /// The list may hold SearchHitRow wrappers or bare hits; anything else maps to null, and
    /// callers skip it.
    /// </summary>
    private static LibrarySearchHit? UnwrapSearchHit(object? item)
    {
        return item switch
        {
            SearchHitRow row => row.Hit,
            LibrarySearchHit hit => hit,
            _ => null
        };
    }

    private LibraryIndexDocument? FindLibraryFileForSearchHit(LibrarySearchHit hit)
    {
        // Compares paths case-insensitively without slash normalisation; if several files match,
        // the first one wins.
        return _libraryFiles.FirstOrDefault(f =>
            string.Equals(f.RelativePath, hit.RelativePath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Raises the flag for the whole walk and lowers it in finally, so it is cleared even after an
    /// early return on a match or an exception.
    /// </summary>
    private void SelectTreeNodeByPath(string relativePath)
    {
        _suppressTreeSelect = true;
        try
        {
            // Stops at the first root whose subtree contains the path.
            foreach (ConceptTreeNode root in ConceptTree.Items.OfType<ConceptTreeNode>())
            {
                if (ExpandAndSelectPath(ConceptTree, root, relativePath))
                    return;
            }
        }
        finally
        {
            _suppressTreeSelect = false;
        }
    }

    /// <summary>
    /// Depth-first search that matches on LibraryFile.RelativePath, or on ConceptId when there is
    /// no file. Both sides are normalised, so "\docs\a.md" matches "docs/a.md". A missing container
    /// is retried once after UpdateLayout, which lets the control generate containers for newly
    /// expanded items.
    /// </summary>
    private static bool ExpandAndSelectPath(ItemsControl parent, ConceptTreeNode node, string relativePath)
    {
        var container = parent.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
        if (container == null)
        {
            parent.UpdateLayout();
            container = parent.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
        }

        var nodePath = node.LibraryFile?.RelativePath ?? node.ConceptId;
        if (!string.IsNullOrEmpty(nodePath) &&
            string.Equals(NormalizeId(nodePath), NormalizeId(relativePath), StringComparison.OrdinalIgnoreCase))
        {
            if (container != null)
            {
                container.IsSelected = true;
                container.BringIntoView();
            }

            return true;
        }

        // Expands each node that does not match, so that its children can get containers; these
        // nodes stay expanded even when the subtree has no match.
        if (container != null)
            container.IsExpanded = true;

        foreach (ConceptTreeNode child in node.Children)
        {
            // Without a container, children are looked up through the parent instead. A match
            // found while its container is null still returns true, but nothing is selected.
            ItemsControl host = container ?? parent;
            if (ExpandAndSelectPath(host, child, relativePath))
                return true;
        }

        return false;
    }

    private async Task RenderGraphAsync()
    {
        if (!HasGraphAvailable)
            return;

        // When the graph view failed to initialise, the placeholder tells whether a WebView2
        // runtime is installed at all, and so whether a refresh can help.
        if (!_graphReady || GraphWebView.CoreWebView2 == null)
        {
            GraphWebView.Visibility = Visibility.Collapsed;
            GraphPlaceholder.Text = WebView2RuntimeLocator.IsAnyRuntimeAvailable()
                ? LibraryStrings.Graph_FailedToStartTryRefresh
                : LibraryStrings.Graph_RequiresWebView2;
            GraphPlaceholder.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            GraphWebView.Visibility = Visibility.Collapsed;
            GraphPlaceholder.Text = LibraryStrings.Graph_Loading;
            GraphPlaceholder.Visibility = Visibility.Visible;

            // Yields at Loaded priority so that render-priority work runs first and the loading
            // text can appear before the HTML is built.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);

            // Normalises the selected file's path to serve as the focus node; if a focus exists,
            // the graph starts in local mode.
            var focusNodeId = _selectedLibraryFile != null
                ? NormalizeId(_selectedLibraryFile.RelativePath)
                : null;

            Dictionary<string, GraphNodeLayout>? savedLayouts = null;
            // Saved layouts are passed on only when the store returned a non-empty dictionary.
            if (!string.IsNullOrWhiteSpace(_libraryRoot))
                savedLayouts = LibraryGraphLayoutStore.TryLoad(_libraryRoot);

            var graphOptions = new KnowledgeMapGraphViewOptions
            {
                FocusFileId = focusNodeId,
                StartInLocalMode = !string.IsNullOrWhiteSpace(focusNodeId),
                Layouts = savedLayouts is { Count: > 0 } ? savedLayouts : null
            };

            var html = KnowledgeMapGraphHtml.Build(_graph, IsDarkTheme(), graphOptions);
            // Output over 1,500,000 characters is rebuilt once from a shrunk graph; the second
            // result's size is not checked.
            if (html.Length > 1_500_000)
                html = KnowledgeMapGraphHtml.Build(KnowledgeMapGraphHtml.ShrinkForNavigate(_graph), IsDarkTheme(), graphOptions);

            // The dark colour equals the #1a1d23 body background used by the preview HTML; it is
            // what the view shows before the page paints.
            GraphWebView.DefaultBackgroundColor = IsDarkTheme()
                ? System.Drawing.Color.FromArgb(255, 26, 29, 35)
                : System.Drawing.Color.FromArgb(255, 244, 245, 247);

            // The task completes with the navigation's IsSuccess value. The wait is capped at 4
            // seconds; on timeout the handler is detached. The view is then shown whether
            // navigation succeeded, failed or timed out.
            var navDone = new TaskCompletionSource<bool>();

            void OnNavigated(object? s, CoreWebView2NavigationCompletedEventArgs args)
            {
                navDone.TrySetResult(args.IsSuccess);
            }

            GraphWebView.CoreWebView2.NavigationCompleted += OnNavigated;
            GraphWebView.NavigateToString(html);

            var completed = await Task.WhenAny(navDone.Task, Task.Delay(4000));
            if (completed != navDone.Task)
                GraphWebView.CoreWebView2.NavigationCompleted -= OnNavigated;

            GraphPlaceholder.Visibility = Visibility.Collapsed;
            GraphWebView.Visibility = Visibility.Visible;

            // Waits until the dispatcher is idle, so layout has settled before the page is asked
            // to resize.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            try
            {
                // Calls resize and, when the page defines it, ensureInitialFocus; errors are
                // swallowed both in the script and here, so the graph stays visible.
                await GraphWebView.CoreWebView2.ExecuteScriptAsync(
                    "try{resize();if(window.ensureInitialFocus)ensureInitialFocus();}catch(e){}");
            }
            catch
            {
                /* best-effort */
            }
        }
        catch (Exception ex)
        {
            // Any other failure hides the view and puts the exception message in the placeholder.
            GraphWebView.Visibility = Visibility.Collapsed;
            GraphPlaceholder.Text = LibraryStrings.Format(LibraryStrings.Graph_RenderFailed, ex.Message);
            GraphPlaceholder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Uses Rec. 601 luma weights. #1a1d23 gives (0.299·26 + 0.587·29 + 0.114·35)/255 ≈ 0.11, so
    /// dark; #fafafa gives ≈ 0.98, so light. Returns dark when the resource is missing, is not a
    /// solid brush, or the lookup throws.
    /// </summary>
    private bool IsDarkTheme()
    {
        try
        {
            if (TryFindResource("BackgroundBrush") is System.Windows.Media.SolidColorBrush bg)
            {
                var c = bg.Color;
                var lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
                return lum < 0.5;
            }
        }
        catch { }

        return true;
    }

    /// <summary>
    /// Reads at most PreviewBodyChars of the concept file; if the read throws for any reason, the
    /// in-memory body is used instead (or "" when that is null).
    /// </summary>
    private void ShowConcept(OkfConceptInfo concept)
    {
        string md;
        var truncated = false;
        try
        {
            md = OkfKnowledgeMapCompiler.ReadBodyForPreview(concept.AbsolutePath, PreviewBodyChars, out truncated);
        }
        catch
        {
            md = concept.Body ?? "";
        }

        ExternalOpenBar.Visibility = Visibility.Collapsed;

        var html = BuildHtml(concept.Title, concept.Type, concept.RelativePath, md, IsDarkTheme());
        NavigatePreview(html);
    }

    /// <summary>
    /// Does nothing when no tab is active. Otherwise the message is rendered as the Markdown body
    /// under the generic library title, with an empty path, so the meta line shows no path.
    /// </summary>
    private void ShowPlaceholder(string message)
    {
        if (_activeTab == null)
            return;

        ExternalOpenBar.Visibility = Visibility.Collapsed;

        NavigatePreview(BuildHtml(
            LibraryStrings.Common_ConversionLibrary,
            LibraryStrings.Library_PlaceholderInfo,
            "",
            message,
            IsDarkTheme()));
    }

    /// <summary>
    /// Uses the WebView only when it has been marked ready and its core exists. Any exception along
    /// the way falls through to the text surface, which receives the HTML with its tags loosely
    /// removed.
    /// </summary>
    private void NavigatePreview(string html)
    {
        try
        {
            if (_previewReady && PreviewWebView.CoreWebView2 != null)
            {
                CancelHtmlDocumentTheme(PreviewWebView.CoreWebView2);
                ShowWebViewSurface();
                PreviewWebView.NavigateToString(html);
                return;
            }
        }
        catch
        {
        }

        ShowTextSurface(StripTagsLoose(html));
    }

    /// <summary>
    /// Changes backslashes to slashes, trims whitespace, then removes leading slashes: "
    /// \docs\a.md" becomes "/docs/a.md" after trimming, then "docs/a.md".
    /// </summary>
    private static string NormalizeId(string path) =>
        path.Replace('\\', '/').Trim().TrimStart('/');

    /// <summary>
    /// Title, type and path are HTML-encoded. The body is inserted as is, because the Markdown
    /// converter encodes text itself. The palette hex values match the dark/light choice used for
    /// the graph background.
    /// </summary>
    private static string BuildHtml(string title, string type, string path, string markdownBody, bool dark)
    {
        var bodyHtml = SimpleMarkdownToHtml(markdownBody);
        var bg = dark ? "#1a1d23" : "#fafafa";
        var fg = dark ? "#e5e7eb" : "#1f2937";
        var muted = dark ? "#9ca3af" : "#6b7280";
        var surface = dark ? "#111827" : "#f3f4f6";
        var accent = dark ? "#60a5fa" : "#2563eb";

        var sb = new System.Text.StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/>");
        sb.Append("<style>");
        sb.Append($"body{{font-family:Segoe UI,system-ui,sans-serif;margin:24px;line-height:1.55;color:{fg};background:{bg};}}");
        sb.Append("h1{font-size:1.4rem;margin:0 0 4px 0;}");
        sb.Append($" .meta{{color:{muted};font-size:0.85rem;margin-bottom:20px;}}");
        sb.Append($" pre{{background:{surface};padding:12px;overflow:auto;border-radius:6px;}}");
        sb.Append("code{font-family:Consolas,monospace;font-size:0.9em;}");
        sb.Append($" a{{color:{accent};}} table{{border-collapse:collapse;}} td,th{{border:1px solid {muted};padding:6px 10px;}}");
        sb.Append("</style></head><body>");
        sb.Append("<h1>").Append(HtmlEncode(title)).Append("</h1>");
        sb.Append("<div class=\"meta\">").Append(HtmlEncode(type));
        if (!string.IsNullOrEmpty(path))
            sb.Append(" · ").Append(HtmlEncode(path));
        sb.Append("</div>");
        sb.Append("<article>").Append(bodyHtml).Append("</article>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Encodes the whole text into one pre block; pre-wrap keeps its line breaks while long lines
    /// wrap. The meta line shows the text-format label where BuildHtml shows a type.
    /// </summary>
    private static string BuildPlainTextHtml(string title, string path, string text, bool dark)
    {
        var bg = dark ? "#1a1d23" : "#fafafa";
        var fg = dark ? "#e5e7eb" : "#1f2937";
        var muted = dark ? "#9ca3af" : "#6b7280";
        var surface = dark ? "#111827" : "#f3f4f6";

        var sb = new System.Text.StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/>");
        sb.Append("<style>");
        sb.Append($"body{{font-family:Segoe UI,system-ui,sans-serif;margin:24px;color:{fg};background:{bg};}}");
        sb.Append("h1{font-size:1.4rem;margin:0 0 4px 0;}");
        sb.Append($" .meta{{color:{muted};font-size:0.85rem;margin-bottom:16px;}}");
        sb.Append($" pre{{background:{surface};padding:14px 16px;overflow:auto;border-radius:8px;");
        sb.Append("font-family:Consolas,'Cascadia Mono',monospace;font-size:0.92rem;line-height:1.45;");
        sb.Append("white-space:pre-wrap;word-break:break-word;margin:0;}");
        sb.Append("</style></head><body>");
        sb.Append("<h1>").Append(HtmlEncode(title)).Append("</h1>");
        sb.Append("<div class=\"meta\">").Append(HtmlEncode(LibraryStrings.Preview_FormatText));
        if (!string.IsNullOrEmpty(path))
            sb.Append(" · ").Append(HtmlEncode(path));
        sb.Append("</div>");
        sb.Append("<pre>").Append(HtmlEncode(text)).Append("</pre>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Converts line by line and supports fenced code, "-" and "*" bullets, three heading levels,
    /// blank lines (as line breaks) and paragraphs. Empty input yields an italic empty-document
    /// notice rather than an empty article.
    /// </summary>
    private static string SimpleMarkdownToHtml(string md)
    {
        if (string.IsNullOrEmpty(md))
            return "<p><em>" + HtmlEncode(LibraryStrings.Preview_EmptyDocument) + "</em></p>";

        var lines = md.Replace("\r\n", "\n").Split('\n');
        var sb = new System.Text.StringBuilder();
        var inCode = false;
        var inList = false;

        foreach (var raw in lines)
        {
            // A fence line opens or closes a code block and is consumed whole, so any language tag
            // after the backticks is dropped. An open list is closed first, so the tags stay
            // properly nested.
            if (raw.StartsWith("```"))
            {
                if (inList)
                {
                    sb.Append("</ul>");
                    inList = false;
                }

                if (!inCode)
                {
                    sb.Append("<pre><code>");
                    inCode = true;
                }
                else
                {
                    sb.Append("</code></pre>");
                    inCode = false;
                }

                continue;
            }

            // Inside a fence, lines are encoded verbatim with their newline and get no inline
            // formatting.
            if (inCode)
            {
                sb.Append(HtmlEncode(raw)).Append('\n');
                continue;
            }

            // Leading indentation is allowed, but every bullet goes into one flat list, so nested
            // items lose their level.
            if (Regex.IsMatch(raw, @"^\s*[-*]\s+"))
            {
                if (!inList)
                {
                    sb.Append("<ul>");
                    inList = true;
                }

                var item = Regex.Replace(raw, @"^\s*[-*]\s+", "");
                sb.Append("<li>").Append(InlineFormat(item)).Append("</li>");
                continue;
            }

            if (inList)
            {
                sb.Append("</ul>");
                inList = false;
            }

            // Headings need a space after the hashes. "#### x" matches none of the three prefixes
            // and becomes a paragraph that keeps its hashes.
            if (raw.StartsWith("# "))
                sb.Append("<h1>").Append(InlineFormat(raw[2..])).Append("</h1>");
            else if (raw.StartsWith("## "))
                sb.Append("<h2>").Append(InlineFormat(raw[3..])).Append("</h2>");
            else if (raw.StartsWith("### "))
                sb.Append("<h3>").Append(InlineFormat(raw[4..])).Append("</h3>");
            else if (string.IsNullOrWhiteSpace(raw))
                sb.Append("<br/>");
            else
                sb.Append("<p>").Append(InlineFormat(raw)).Append("</p>");
        }

        // Closes a list or fence still open at the end, so the output stays balanced.
        if (inList)
            sb.Append("</ul>");
        if (inCode)
            sb.Append("</code></pre>");

        return sb.ToString();
    }

    /// <summary>
    /// Encodes first and then runs the regexes on the encoded text, so the only raw HTML in the
    /// result is the tags these replacements add. Code spans are handled first, then bold, then
    /// links.
    /// </summary>
    private static string InlineFormat(string text)
    {
        var t = HtmlEncode(text);
        t = Regex.Replace(t, @"`([^`]+)`", "<code>$1</code>");
        t = Regex.Replace(t, @"\*\*([^*]+)\*\*", "<strong>$1</strong>");
        // A rejected target keeps only the link text. The href is the already-encoded string, so a
        // quote in a URL appears as &quot; and cannot end the attribute.
        t = Regex.Replace(t, @"\[([^\]]+)\]\(([^)]+)\)", m => IsAllowedLinkTarget(m.Groups[2].Value)
            ? "<a href=\"" + m.Groups[2].Value + "\">" + m.Groups[1].Value + "</a>"
            : m.Groups[1].Value);
        return t;
    }

    /// <summary>
    /// Decodes entities and removes whitespace and control characters before it looks for a scheme,
    /// so "java script:x" is judged as "javascript:x" and rejected. A target with no colon, or with
    /// '/', '?' or '#' before the first colon (such as "docs/a:b"), counts as relative and is
    /// allowed. Otherwise the scheme must be http, https, mailto or file.
    /// </summary>
    private static bool IsAllowedLinkTarget(string encodedUrl)
    {
        var url = WebUtility.HtmlDecode(encodedUrl);
        var compact = new string(url.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
        var colon = compact.IndexOf(':');
        if (colon < 0)
            return true;
        var delimiter = compact.IndexOfAny(new[] { '/', '?', '#' });
        if (delimiter >= 0 && delimiter < colon)
            return true;
        var scheme = compact[..colon];
        return scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
               || scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
               || scheme.Equals("mailto", StringComparison.OrdinalIgnoreCase)
               || scheme.Equals("file", StringComparison.OrdinalIgnoreCase);
    }

    private static string HtmlEncode(string s) => WebUtility.HtmlEncode(s);

    /// <summary>
    /// Opens the dialog modally; the call returns only when the dialog closes.
    /// </summary>
    private void AgentConfig_Click(object sender, RoutedEventArgs e)
    {
        var dlg = CreateAgentConfigDialog();
        dlg.ShowDialog();
    }

    /// <summary>
    /// Takes a snapshot of the index counters together with the library folder path.
    /// </summary>
    private LibraryIndexHealthInfo CaptureLibraryIndexHealth() => new()
    {
        FolderPath = _libraryRoot,
        DocumentCount = _libraryIndex.DocumentCount,
        IndexedCount = _libraryIndex.IndexedCount,
        LastSyncedUtc = _libraryIndex.LastSyncedUtc,
        LastPrunedCount = _libraryIndex.LastPrunedCount,
        LastBackfilledCount = _libraryIndex.LastBackfilledCount
    };

    /// <summary>
    /// The dialog receives a health snapshot taken now and also the capture method itself, so it
    /// can read fresh values after the refresh callback runs. Onboarding is started with
    /// markIncomplete set to true.
    /// </summary>
    private KnowledgeMapAgentConfigWindow CreateAgentConfigDialog() => new()
    {
        Owner = this,
        LibraryFolderPath = _libraryRoot,
        IndexHealth = CaptureLibraryIndexHealth(),
        GetIndexHealth = CaptureLibraryIndexHealth,
        RefreshIndexAsync = RefreshLibraryIndexAsync,
        StartOnboarding = () => StartLibraryOnboarding(markIncomplete: true)
    };

    /// <summary>
    /// Falls back when there is no application, the key is missing, the resource is not a Brush, or
    /// the lookup throws.
    /// </summary>
    private static Brush ResolveSearchSnippetBrush(string key, Brush fallback)
    {
        try
        {
            if (Application.Current?.TryFindResource(key) is Brush brush)
                return brush;
        }
        catch
        {
        }

        return fallback;
    }

    private void ExportSearch_Click(object sender, RoutedEventArgs e)
    {
        // Returns without exporting when BlockLockedPlusRail returns true.
        if (BlockLockedPlusRail())
            return;

        // Export whichever result set is currently displayed.
        var source = SearchResultsList.ItemsSource;
        // Unwraps row wrappers first and then appends bare hits, so in a mixed list the wrapped
        // hits come first. A null source gives an empty list and leads to the nothing-to-export
        // message.
        List<LibrarySearchHit> hits = source == null
            ? new List<LibrarySearchHit>()
            : source.OfType<SearchHitRow>().Select(r => r.Hit)
                .Concat(source.OfType<LibrarySearchHit>())
                .ToList();

        if (hits.Count == 0)
        {
            SearchStatusText.Text = LibraryStrings.Search_NothingToExport;
            return;
        }

        // A null path means the user cancelled the dialog.
        var path = LibrarySaveFileDialog.Prompt(
            this,
            LibraryStrings.Search_ExportDialogTitle,
            "search-results",
            new[]
            {
                new LibrarySaveFormatOption { DisplayName = LibraryStrings.SaveDialog_FormatHtml, Extension = ".html" },
                new LibrarySaveFormatOption { DisplayName = LibraryStrings.SaveDialog_FormatCsv, Extension = ".csv" }
            });
        if (path == null)
            return;

        try
        {
            var query = SearchBox.Text?.Trim() ?? "";
            // Only an .html extension produces HTML (which includes the trimmed query); any other
            // path gets CSV.
            var content = path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                ? LibraryPanelExport.SearchHitsToHtml(hits, query)
                : LibraryPanelExport.SearchHitsToCsv(hits);

            LibraryPanelExport.WriteAllText(path, content);
            SearchStatusText.Text = LibraryStrings.Format(LibraryStrings.Search_Exported, hits.Count);
        }
        catch (Exception ex)
        {
            // Write or format failures are reported in the status text rather than being thrown.
            SearchStatusText.Text = LibraryStrings.Format(LibraryStrings.Common_ExportFailed, ex.Message);
        }
    }
}
