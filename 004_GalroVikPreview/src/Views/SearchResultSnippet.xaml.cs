/*
 * Renders one search-result card taken from the DataContext as an ISearchResultCard: a file pill
 * that raises OpenFile, a count label, a pager, and a list of passage buttons whose lines
 * highlight the search terms. Render is the one path that rebuilds all of this. It runs when the
 * DataContext changes, after a pager click, and when the shared SearchResultLineCount setting
 * changes, and each of these first resets or moves _page. Page size is read from
 * SearchResultLineCount.Current on each render, while pager visibility and page slicing go through
 * SearchResultLayout. Clicking a passage raises OpenPassage with text to find, or OpenFile when no
 * text can be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class SearchResultSnippet : UserControl
{
    /// <summary>
    /// Frozen once so these static brushes can be shared by every snippet instance without change
    /// tracking.
    /// </summary>
    private static readonly SolidColorBrush SearchBlue = Freeze(Color.FromRgb(0x3B, 0x82, 0xF6));
    private static readonly SolidColorBrush ChipBlue = Freeze(Color.FromArgb(0x66, 0x3B, 0x82, 0xF6));

    /// <summary>
    /// Both events bubble, so a container can handle opens from all its snippets with a single
    /// handler.
    /// </summary>
    public static readonly RoutedEvent OpenFileEvent = EventManager.RegisterRoutedEvent(
        nameof(OpenFile), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchResultSnippet));

    public static readonly RoutedEvent OpenPassageEvent = EventManager.RegisterRoutedEvent(
        nameof(OpenPassage), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchResultSnippet));

    /// <summary>
    /// Sits inside the rounded Border built in the constructor; FitPill caps its MaxWidth so long
    /// file labels trim with an ellipsis instead of pushing the header out.
    /// </summary>
    private readonly TextBlock _fileLabel = new()
    {
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    /// <summary>
    /// Zero-based index of the visible passage page; it goes back to 0 on new data or a new line
    /// count and is clamped in Render.
    /// </summary>
    private int _page;

    public SearchResultSnippet()
    {
        InitializeComponent();
        FileButton.Content = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 1, 7, 1),
            BorderThickness = new Thickness(1),
            Child = _fileLabel
        };
        DataContextChanged += (_, _) =>
        {
            _page = 0;
            Render();
        };
        // The static event holds a reference to this control while subscribed, so subscribing only
        // while loaded lets an unloaded snippet be released and stop re-rendering.
        Loaded += (_, _) => SearchResultLineCount.Changed += OnLineCountChanged;
        Unloaded += (_, _) => SearchResultLineCount.Changed -= OnLineCountChanged;
    }

    private void OnLineCountChanged(object? sender, EventArgs e)
    {
        _page = 0;
        Render();
    }

    public event RoutedEventHandler OpenFile
    {
        add => AddHandler(OpenFileEvent, value);
        remove => RemoveHandler(OpenFileEvent, value);
    }

    public event RoutedEventHandler OpenPassage
    {
        add => AddHandler(OpenPassageEvent, value);
        remove => RemoveHandler(OpenPassageEvent, value);
    }

    private void Root_SizeChanged(object sender, SizeChangedEventArgs e) => FitPill();

    private void FileButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handling the press in the preview phase stops it from reaching outer mouse handlers, so
        // only OpenFile results from it.
        e.Handled = true;
        RaiseEvent(new RoutedEventArgs(OpenFileEvent, this));
    }

    private void PagerButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Both pager buttons share this handler and the sender picks the direction; each direction
        // checks its bound before moving, so a click at page 0 or on the last page changes nothing
        // and returns before Render.
        if (sender == PreviousButton)
        {
            if (_page <= 0)
            {
                return;
            }

            _page--;
        }
        else
        {
            var body = Card?.Body;
            if (body is null ||
                !SearchResultLayout.ShowsNext(body.Passages.Count, _page, SearchResultLineCount.Current))
            {
                return;
            }

            _page++;
        }

        Render();
    }

    private ISearchResultCard? Card => DataContext as ISearchResultCard;

    private void Render()
    {
        var card = Card;
        var body = card?.Body;
        // Passages appear only when the card asks for them and has at least one; otherwise the
        // header chrome, pager and passage box collapse, but the pill and count still show.
        var showPassages = card is { ShowTextPassages: true, Body.Passages.Count: > 0 };

        if (body is null)
        {
            _fileLabel.Text = "";
            HeaderChrome.Visibility = Visibility.Collapsed;
            CountText.Visibility = Visibility.Collapsed;
            PagerSeparator.Visibility = Visibility.Collapsed;
            PreviousButton.Visibility = Visibility.Collapsed;
            NextButton.Visibility = Visibility.Collapsed;
            PassageBox.Visibility = Visibility.Collapsed;
            LinesHost.Children.Clear();
            return;
        }

        var foreground = Brush("TextPrimaryBrush", Brushes.White);
        var border = Brush("BorderBrush", Brushes.Gray);
        var fill = Brush("SurfaceBrush", Brushes.Transparent);
        if (FileButton.Content is Border frame)
        {
            frame.Background = fill;
            frame.BorderBrush = border;
        }

        _fileLabel.Text = body.FileLabel;
        _fileLabel.Foreground = foreground;
        // card is non-null here because body came from it and body is non-null.
        FileButton.ToolTip = string.IsNullOrWhiteSpace(card!.LibraryName) ? "Open" : card.LibraryName;

        var lines = SearchResultLineCount.Current;
        var passages = body.Passages;
        // Ceiling-style last page index: 12 passages at 5 lines gives (12 - 1) / 5 = 2, so pages 0
        // to 2. The clamp below keeps _page valid when the page size grows between renders.
        var lastPage = passages.Count == 0 ? 0 : (passages.Count - 1) / lines;
        if (_page > lastPage)
        {
            _page = lastPage;
        }

        HeaderChrome.Visibility = showPassages ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = body.CountLabel;
        CountText.Visibility = Visibility.Visible;

        var pager = showPassages && SearchResultLayout.ShowsPager(passages.Count, lines);
        PagerSeparator.Visibility = pager ? Visibility.Visible : Visibility.Collapsed;
        var previous = pager && SearchResultLayout.ShowsPrevious(_page);
        PreviousButton.Visibility = previous ? Visibility.Visible : Visibility.Collapsed;
        var next = pager && SearchResultLayout.ShowsNext(passages.Count, _page, lines);
        NextButton.Visibility = next ? Visibility.Visible : Visibility.Collapsed;
        // Next keeps a 10 px gap only when Previous sits beside it.
        NextButton.Margin = new Thickness(previous ? 10.0 : 0.0, 0, 0, 0);
        if (next)
        {
            NextButton.Content = SearchResultLayout.NextLabel(passages.Count, _page, lines);
        }
        // Pager visibility changes the header width, so the pill width is fitted again after it is
        // set.
        FitPill();

        LinesHost.Children.Clear();
        PassageBox.Visibility = showPassages ? Visibility.Visible : Visibility.Collapsed;
        if (!showPassages || body is null)
        {
            return;
        }

        var footing = Brush("TextSecondaryBrush", Brushes.LightGray);
        // A single passage gets no paging: TakeLines trims its lines to the current count around
        // its hit line, and it is shown as one block with no extra margin, keeping its FindText.
        if (body.Passages.Count == 1)
        {
            var single = body.Passages[0];
            var shown = SearchResultLayout.TakeLines(single.Lines, single.HitLine, lines);
            LinesHost.Children.Add(BuildPassageButton(
                new SearchResultPassage(shown, single.FindText, 0), body.Terms, footing, true));
            return;
        }

        foreach (var passage in SearchResultLayout.Page(body.Passages, _page, lines))
        {
            LinesHost.Children.Add(BuildPassageButton(passage, body.Terms, footing, false));
        }
    }

    /// <summary>
    /// Builds a flat, unfocusable button with the highlighted lines in a star column and an "Open"
    /// hint in an auto column. The passage's FindText rides in Tag for OpenPassageFrom.
    /// </summary>
    private Button BuildPassageButton(
        SearchResultPassage passage, IReadOnlyList<string> terms, Brush foreground, bool singleBlock)
    {
        var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var line in passage.Lines)
        {
            var text = BuildLine(line, terms, foreground);
            text.Margin = new Thickness(0, 1, 0, 1);
            text.HorizontalAlignment = HorizontalAlignment.Stretch;
            inner.Children.Add(text);
        }

        // Hidden rather than Collapsed keeps the hint's width reserved, so the lines do not reflow
        // when it appears on hover.
        var open = new TextBlock
        {
            Text = "Open",
            Foreground = SearchBlue,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 0, 0, 0),
            Visibility = Visibility.Hidden
        };

        // The transparent background makes the whole row hit-testable, including gaps between
        // lines and beside short lines, so hover and click work anywhere in it.
        var row = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(inner);
        Grid.SetColumn(open, 1);
        row.Children.Add(open);

        var button = new Button
        {
            Content = row,
            Tag = passage.FindText,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            FocusVisualStyle = null
        };
        // The flat template draws only the background and content, so the button has no default
        // hover or press chrome.
        button.Template = FlatTemplate();
        button.Focusable = false;

        button.MouseEnter += (_, _) => open.Visibility = Visibility.Visible;
        button.MouseLeave += (_, _) => open.Visibility = Visibility.Hidden;
        button.PreviewMouseLeftButtonDown += (_, args) =>
        {
            args.Handled = true;
            OpenPassageFrom(button);
        };

        if (!singleBlock)
        {
            button.Margin = new Thickness(0, 1, 0, 1);
        }

        return button;
    }

    /// <summary>
    /// Tries three sources in order: the passage's FindText, then the first non-blank line of the
    /// button's own text, then OpenFile when neither gives text. The text passed on is trimmed.
    /// </summary>
    private void OpenPassageFrom(Button button)
    {
        var find = button.Tag as string;
        if (string.IsNullOrWhiteSpace(find))
        {
            find = FirstLine(button);
        }

        if (string.IsNullOrWhiteSpace(find))
        {
            RaiseEvent(new RoutedEventArgs(OpenFileEvent, this));
            return;
        }

        RaiseEvent(new SearchPassageOpenEventArgs(OpenPassageEvent, this, find.Trim()));
    }

    /// <summary>
    /// Walks the Grid, Panel and TextBlock shape built by BuildPassageButton. The "Open" hint is a
    /// direct Grid child rather than a Panel, so it is skipped. Highlighted lines keep their
    /// content in Inlines with Text empty, so a TextRange over the block reads that text.
    /// </summary>
    private static string? FirstLine(Button button)
    {
        if (button.Content is not Grid grid)
        {
            return null;
        }

        foreach (var child in grid.Children)
        {
            if (child is not Panel inner)
            {
                continue;
            }

            foreach (var part in inner.Children)
            {
                if (part is not TextBlock block)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(block.Text))
                {
                    return block.Text;
                }

                if (block.Inlines.Count > 0)
                {
                    var run = new TextRange(block.ContentStart, block.ContentEnd).Text;
                    if (!string.IsNullOrWhiteSpace(run))
                    {
                        return run;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Pill width is the control width minus the header width minus an 8 px gap, never below 48. At
    /// 300 wide with a 180 header that gives 112; with a 280 header, 12 is raised to 48.
    /// </summary>
    private void FitPill()
    {
        var headerWidth = HeaderChrome?.ActualWidth ?? 0;
        var available = ActualWidth - headerWidth - 8;
        _fileLabel.MaxWidth = Math.Max(48, available);
    }

    /// <summary>
    /// Uses the theme resource when the key resolves to a Brush; a missing key or a non-brush value
    /// falls back.
    /// </summary>
    private Brush Brush(string key, Brush fallback) =>
        TryFindResource(key) as Brush ?? fallback;

    /// <summary>
    /// Only Background is template-bound, so Padding and BorderThickness set on the button have no
    /// visible effect through this template.
    /// </summary>
    private static ControlTemplate FlatTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        root.AppendChild(content);
        template.VisualTree = root;
        return template;
    }

    /// <summary>
    /// Terms are regex-escaped and joined into one case-insensitive alternation, and plain Runs
    /// carry the text between matches. At any position the earliest listed term that matches wins.
    /// A match touching a letter or digit gets an inline highlighted Run; a standalone match
    /// becomes a rounded chip. Example: term "cat" in "cats and cat" marks index 0 inline because
    /// 's' follows, and index 9 as a chip.
    /// </summary>
    private static TextBlock BuildLine(string text, IReadOnlyList<string> terms, Brush foreground)
    {
        var block = new TextBlock
        {
            FontSize = 12,
            LineHeight = 18,
            Foreground = foreground,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.Wrap
        };

        if (terms.Count == 0 || text.Length == 0)
        {
            block.Text = text;
            return block;
        }

        var pattern = string.Join("|", terms.Select(Regex.Escape));
        var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var last = 0;
        foreach (Match match in regex.Matches(text))
        {
            if (match.Index > last)
            {
                block.Inlines.Add(new Run(text[last..match.Index]) { Foreground = foreground });
            }

            var insideWord = IsWordChar(text, match.Index - 1) ||
                             IsWordChar(text, match.Index + match.Length);
            if (insideWord)
            {
                block.Inlines.Add(new Run(match.Value)
                {
                    Foreground = foreground,
                    Background = ChipBlue,
                    FontWeight = FontWeights.SemiBold
                });
            }
            else
            {
                var chip = new Border
                {
                    Background = ChipBlue,
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(3, 0, 3, 0),
                    Margin = new Thickness(1, 0, 1, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = match.Value,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = foreground
                    }
                };
                block.Inlines.Add(new InlineUIContainer(chip) { BaselineAlignment = BaselineAlignment.Center });
            }

            last = match.Index + match.Length;
        }

        if (last < text.Length)
        {
            block.Inlines.Add(new Run(text[last..]) { Foreground = foreground });
        }

        if (block.Inlines.Count == 0)
        {
            block.Text = text;
        }

        return block;
    }

    /// <summary>
    /// Indexes outside the text count as word boundaries, so a match at the start or end of a line
    /// can still be a chip.
    /// </summary>
    private static bool IsWordChar(string text, int index) =>
        index >= 0 && index < text.Length && char.IsLetterOrDigit(text[index]);

    private static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// Holds the lines-per-page setting shared by every snippet, starting at 5. Set normalizes the
/// value through SearchResultLayout and raises Changed, with a null sender, only when the
/// normalized value actually differs. Each loaded snippet then returns to page 0 and re-renders.
/// </summary>
internal static class SearchResultLineCount
{
    public static int Current { get; private set; } = 5;

    public static event EventHandler? Changed;

    public static void Set(int lines)
    {
        lines = SearchResultLayout.NormalizeLines(lines);
        if (lines == Current)
        {
            return;
        }

        Current = lines;
        Changed?.Invoke(null, EventArgs.Empty);
    }
}

/// <summary>
/// Handlers of OpenPassage cast the RoutedEventArgs to this type to read the passage text.
/// </summary>
public sealed class SearchPassageOpenEventArgs(RoutedEvent routedEvent, object source, string findText)
    : RoutedEventArgs(routedEvent, source)
{
    public string FindText { get; } = findText;
}
