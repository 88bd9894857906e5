/*
 * Shows a read-only preview of one file in its own window, gated by an entitlement check from the
 * supplied options. On load, LoadAsync renders only the first page, then either shows it alone or
 * builds a list of placeholder pages sized from that page's aspect ratio. Scrolling drives
 * PagesList_ScrollChanged, which updates the page indicator, drops images far from view and asks
 * RenderRangeAsync for nearby pages. That method batches missing pages, runs one render at a time
 * through a one-slot semaphore, and reads files from a private temp folder that Cleanup deletes on
 * close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views
{
    /// <summary>
    /// Standalone preview window for the shell context-menu entries. Renders pages on demand: only enough to fill the
    /// viewport, plus a few more as the user scrolls, so a 200-page PDF does not cost 200 renders before anything appears.
    /// </summary>
    public partial class ShellPreviewWindow : Window
    {
        /// <summary>
        /// Passed as the same size argument to every render call, including the first page.
        /// </summary>
        private const int PageEdge = 1800;
        /// <summary>
        /// Most pages requested from the renderer in one call.
        /// </summary>
        private const int PagesPerBatch = 4;
        /// <summary>
        /// Pages more than this many places outside the visible range give up their image so memory
        /// stays bounded.
        /// </summary>
        private const int KeepAround = 12;
        private const string SettingsKey = @"SOFTWARE\LandeBex\Explorer Preview";
        private const string DetailsCollapsedValue = "PreviewDetailsCollapsed";

        private readonly string _filePath;
        private readonly ShellPreviewOptions _options;
        /// <summary>
        /// Process id plus a fresh GUID gives each window its own folder, so two previews never
        /// share or delete each other's files.
        /// </summary>
        private readonly string _renderDir = Path.Combine(Path.GetTempPath(), "EvtarelShellPreview", $"{Environment.ProcessId}_{Guid.NewGuid():N}");
        private readonly List<ShellPreviewPage> _pages = new();
        /// <summary>
        /// Zero-based page indexes already queued for rendering, so overlapping scroll events don't
        /// request the same page twice.
        /// </summary>
        private readonly HashSet<int> _pending = new();
        /// <summary>
        /// One slot: only one render call runs at a time, however many RenderRangeAsync loops are
        /// waiting.
        /// </summary>
        private readonly SemaphoreSlim _renderGate = new(1, 1);
        /// <summary>
        /// Cancelled in Cleanup so loops still waiting on the gate stop instead of rendering for a
        /// closed window.
        /// </summary>
        private readonly CancellationTokenSource _closing = new();
        /// <summary>
        /// Height/width ratio used to size placeholder pages; starts as a portrait page and is
        /// replaced by the first render's real ratio.
        /// </summary>
        private double _pageAspect = 11d / 8.5;

        /// <summary>
        /// Each optional callback in options shows its button only when it is set.
        /// </summary>
        public ShellPreviewWindow(string filePath, ShellPreviewOptions options)
        {
            InitializeComponent();
            PreviewTheme.HookTitleBar?.Invoke(this);
            _filePath = filePath;
            _options = options;

            var fileName = Path.GetFileName(filePath);
            Title = fileName + " — " + options.ProductName;
            TitleBarText.Text = Title;
            HeaderText.Text = fileName;
            BuyButton.Visibility = options.Buy is null ? Visibility.Collapsed : Visibility.Visible;
            EnterKeyButton.Visibility = options.EnterKey is null ? Visibility.Collapsed : Visibility.Visible;
            ConvertButton.Visibility = options.ConvertFile is null ? Visibility.Collapsed : Visibility.Visible;

            // Loading waits for Loaded so the named elements exist and PagesList has a size before
            // pages are laid out.
            Loaded += async (_, _) => await LoadAsync();
            Closed += (_, _) => Cleanup();
        }

        private async Task LoadAsync()
        {
            // Everything starts collapsed because LoadAsync also runs again after a purchase or
            // key entry, and must not leave earlier panels showing.
            foreach (var panel in new FrameworkElement[] { ErrorText, LockedPanel, ContentPanel, DetailsToggle })
                panel.Visibility = Visibility.Collapsed;
            PageIndicator.Visibility = Visibility.Collapsed;

            if (!_options.IsEntitled())
            {
                LoadingText.Visibility = Visibility.Collapsed;
                LockedBody.Text = LibraryStrings.Format(LibraryStrings.Get("ShellPreview_TrialEndedBodyFormat"), _options.ProductName);
                LockedPanel.Visibility = Visibility.Visible;
                return;
            }

            LoadingText.Visibility = Visibility.Visible;

            // Renders just page index 0, one page, to get something on screen plus the page count,
            // kind and details.
            var first = await ShellPageRenderer.RenderAsync(_options.ResolvedDllPath, _options.FormatId, _filePath, 0, 1, PageEdge, _renderDir, true);
            LoadingText.Visibility = Visibility.Collapsed;

            if (first.Files.Count == 0)
            {
                // A missing rendering component gets its own message naming the product; any other
                // failure shows a generic one.
                ErrorText.Text = first.Error == ShellPagesError.ComponentMissing
                    ? LibraryStrings.Format(LibraryStrings.Get("ShellPreview_ComponentMissingFormat"), _options.ProductName)
                    : LibraryStrings.Get("ShellPreview_Failed");
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            var firstImage = LoadBitmap(first.Files[0]);
            // Only multi-page files get the virtualised list; a single page goes straight into one
            // image.
            if (first.PageCount > 1)
                ShowPages(first.PageCount, firstImage);
            else
            {
                SingleImage.Source = firstImage;
                SingleImage.Visibility = Visibility.Visible;
                PagesList.Visibility = Visibility.Collapsed;
            }

            var info = new FileInfo(_filePath);
            var rows = new List<ShellPreviewDetail>
            {
                new(LibraryStrings.Get("ShellPreview_File"), info.Name),
                new(LibraryStrings.Get("ShellPreview_Type"), first.Kind),
                new(LibraryStrings.Get("ShellPreview_Size"), FormatSize(info.Length)),
                new(LibraryStrings.Get("ShellPreview_Modified"), info.LastWriteTime.ToString("g", CultureInfo.CurrentCulture))
            };
            // Renderer-supplied details follow the four file rows; any row whose value is blank is
            // dropped next.
            rows.AddRange(first.Details.Select(d => new ShellPreviewDetail(d.Item1, d.Item2)));
            DetailsList.ItemsSource = rows.Where(r => !string.IsNullOrWhiteSpace(r.Value)).ToList();

            ContentPanel.Visibility = Visibility.Visible;
            DetailsToggle.Visibility = Visibility.Visible;
            ApplyDetailsCollapsed(ReadDetailsCollapsed());
        }

        private void DetailsToggle_Click(object sender, RoutedEventArgs e)
        {
            // A visible panel means this click collapses it, so the flag is the toggled state,
            // stored as DWORD 1 or 0.
            var collapsed = DetailsPanel.Visibility == Visibility.Visible;
            ApplyDetailsCollapsed(collapsed);
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(SettingsKey);
                key.SetValue(DetailsCollapsedValue, collapsed ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
            }
        }

        private static bool ReadDetailsCollapsed()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SettingsKey);
                // Returns collapsed unless the value exists, is an int and is exactly 0. A missing
                // key, missing value or non-int value all count as collapsed, as does a read
                // failure below.
                return key?.GetValue(DetailsCollapsedValue) is not int value || value != 0;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                return true;
            }
        }

        /// <summary>Keeps the details column occupying the space when shown, but lets it drop out entirely so the pages fill the window.</summary>
        private void ApplyDetailsCollapsed(bool collapsed)
        {
            DetailsPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            DetailsColumn.MinWidth = collapsed ? 0 : 220;
            DetailsColumn.Width = collapsed ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            PagesBorder.Margin = collapsed ? new Thickness(0) : new Thickness(0, 0, 14, 0);
            DetailsToggle.Content = LibraryStrings.Get(collapsed ? "ShellPreview_ShowDetails" : "ShellPreview_HideDetails");
        }

        private void ShowPages(int pageCount, BitmapSource first)
        {
            // A zero pixel width keeps the previous ratio instead of dividing by zero. For
            // example, a 1800x2329 bitmap gives about 1.294.
            _pageAspect = first.PixelWidth > 0 ? (double)first.PixelHeight / first.PixelWidth : _pageAspect;
            _pages.Clear();
            var pageFormat = LibraryStrings.Get("ShellPreview_PageFormat");
            // Placeholders are numbered from 1; only index 0 has an image, and the rest fill in as
            // the user scrolls.
            for (var page = 1; page <= pageCount; page++)
                _pages.Add(new ShellPreviewPage(page, LibraryStrings.Format(pageFormat, page)));
            _pages[0].Image = first;

            SingleImage.Visibility = Visibility.Collapsed;
            PagesList.Visibility = Visibility.Visible;
            PagesList.ItemsSource = _pages;
            PageIndicator.Visibility = Visibility.Visible;
            PageIndicator.Text = LibraryStrings.Format(LibraryStrings.Get("ShellPreview_PageOfFormat"), 1, pageCount);
            // Sizing every page up front gives the list its full scroll height, which the scroll
            // handler needs to map offsets to pages.
            SizePages();
        }

        private void SizePages()
        {
            if (_pages.Count == 0) return;
            // The list width minus 36 is clamped to 200–1100. For example, ActualWidth 800 gives
            // width 764 and, at ratio 1.294, a height of about 988.6.
            var width = Math.Max(200, Math.Min(1100, PagesList.ActualWidth - 36));
            foreach (var page in _pages)
            {
                page.Width = width;
                page.Height = width * _pageAspect;
            }
        }

        private void PagesList_SizeChanged(object sender, SizeChangedEventArgs e) => SizePages();

        private void PagesList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (_pages.Count == 0) return;
            // Adds 10 to each page's height for the spacing between list items. Pages not yet
            // sized give 10 or less, and the handler returns early instead of dividing by a
            // zero-sized page.
            var pageHeight = _pages[0].Height + 10;
            if (pageHeight <= 10) return;

            // Example: with pageHeight 1010, offset 2500 and viewport 800, first = 2 and last =
            // 3300/1010 = 3, so the indicator reads pages 3–4.
            var first = Math.Clamp((int)(e.VerticalOffset / pageHeight), 0, _pages.Count - 1);
            var last = Math.Clamp((int)((e.VerticalOffset + e.ViewportHeight) / pageHeight), 0, _pages.Count - 1);
            PageIndicator.Text = first == last
                ? LibraryStrings.Format(LibraryStrings.Get("ShellPreview_PageOfFormat"), first + 1, _pages.Count)
                : LibraryStrings.Format(LibraryStrings.Get("ShellPreview_PagesOfFormat"), first + 1, last + 1, _pages.Count);

            for (var index = 0; index < _pages.Count; index++)
            {
                // With first 2 and last 3, pages above index 15 are released; none below, since 2
                // − 12 is negative.
                if (index < first - KeepAround || index > last + KeepAround)
                    _pages[index].Image = null;
            }
            // Requests one page above and two below the visible range (indexes 1 to 5 in the
            // example). The task is not awaited, so scrolling never blocks on rendering.
            _ = RenderRangeAsync(Math.Max(0, first - 1), Math.Min(_pages.Count - 1, last + 2));
        }

        private async Task RenderRangeAsync(int from, int to)
        {
            for (var start = from; start <= to; start++)
            {
                // Skips pages that already have an image or are queued by an earlier,
                // still-running call.
                if (_pages[start].Image is not null || _pending.Contains(start)) continue;

                var count = 1;
                // Extends the batch over consecutive missing pages, up to four. For range 1–5 with
                // all pages empty, the first batch is 1–4 and the next is 5 alone.
                while (count < PagesPerBatch && start + count <= to && _pages[start + count].Image is null && !_pending.Contains(start + count))
                    count++;

                for (var i = start; i < start + count; i++)
                    _pending.Add(i);

                try
                {
                    // Cancellation here throws before the gate is taken, so the inner finally only
                    // releases a slot this loop actually holds.
                    await _renderGate.WaitAsync(_closing.Token);
                    try
                    {
                        var result = await ShellPageRenderer.RenderAsync(_options.ResolvedDllPath, _options.FormatId, _filePath, start, count, PageEdge, _renderDir, false);
                        foreach (var file in result.Files)
                        {
                            var name = Path.GetFileNameWithoutExtension(file);
                            // The renderer's file name carries a 1-based page number after its
                            // first four characters, hence the −1 when indexing _pages.
                            var pageNumber = int.Parse(name[4..], CultureInfo.InvariantCulture);
                            _pages[pageNumber - 1].Image = LoadBitmap(file);
                            // The bitmap is fully loaded into memory, so its temp file can be
                            // deleted at once.
                            TryDelete(file);
                        }
                    }
                    finally
                    {
                        _renderGate.Release();
                    }
                }
                catch (OperationCanceledException)
                {
                    // The window is closing; remaining pages in the range are abandoned.
                    break;
                }
                finally
                {
                    // Always clears the batch's pending marks, so a failed or cancelled render can
                    // be requested again on a later scroll.
                    for (var i = start; i < start + count; i++)
                        _pending.Remove(i);
                }
                // Jumps past the pages just handled; the loop's own increment then moves to the
                // next unhandled index.
                start += count - 1;
            }
        }

        private static BitmapImage LoadBitmap(string path)
        {
            var image = new BitmapImage();
            using (var stream = File.OpenRead(path))
            {
                image.BeginInit();
                // OnLoad reads all pixels before the stream closes, so the file is free to delete.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            // Freezing makes the bitmap immutable and usable from any thread.
            image.Freeze();
            return image;
        }

        private static string FormatSize(long bytes)
        {
            const double Kb = 1024, Mb = Kb * 1024, Gb = Mb * 1024;
            // Sizes under 1 KB still show in KB, e.g. 512 bytes gives "0.5 KB"; 1536 gives "1.5
            // KB".
            return bytes >= Gb ? $"{bytes / Gb:0.##} GB" : bytes >= Mb ? $"{bytes / Mb:0.#} MB" : $"{bytes / Kb:0.#} KB";
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private async void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            _options.Buy?.Invoke(this);
            // The callback may have granted access; if so, the whole preview is rebuilt from
            // scratch.
            if (_options.IsEntitled()) await LoadAsync();
        }

        private async void EnterKeyButton_Click(object sender, RoutedEventArgs e)
        {
            _options.EnterKey?.Invoke(this);
            if (_options.IsEntitled()) await LoadAsync();
        }

        private void ConvertButton_Click(object sender, RoutedEventArgs e) => _options.ConvertFile?.Invoke(this, _filePath);

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles maximised; a single press drags the window.
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else
                DragMove();
        }

        private void Cleanup()
        {
            // Cancels first so waiting render loops exit before the images and folder they would
            // use are removed.
            _closing.Cancel();
            SingleImage.Source = null;
            foreach (var page in _pages) page.Image = null;
            try
            {
                // Deletes the window's private temp folder; files locked or denied are left behind
                // silently.
                if (Directory.Exists(_renderDir))
                    Directory.Delete(_renderDir, recursive: true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
