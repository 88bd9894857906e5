/*
 * Shows a searchable, grouped list of commands over the window. Open stores the commands and
 * filter context, clears the query and focuses it, and each text change runs CommandPaletteFilter
 * again to rebuild the rows. The arrow keys move the selection and wrap at either end. Enter, a
 * double-click or a click on an item closes the overlay and then raises CommandChosen. Escape, a
 * backdrop click or Toggle on an open overlay close it and raise CloseRequested. AppendSearchText
 * and BackspaceSearchText let outside code edit the query at the caret.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class CommandPaletteOverlay : UserControl
{
    /// <summary>
    /// Bound to ResultsList and grouped by GroupLabel through the default collection view that the
    /// constructor sets up.
    /// </summary>
    private readonly ObservableCollection<CommandPaletteRow> _rows = new();
    private IReadOnlyList<CommandPaletteCommand> _commands = Array.Empty<CommandPaletteCommand>();
    /// <summary>
    /// Filter context used until Open supplies the caller's context.
    /// </summary>
    private CommandPaletteFilterContext _context = new(true, false, true, true, true);
    /// <summary>
    /// Set while RefreshResults rebuilds the rows, so the selection changes that the code makes
    /// itself skip the refocus in ResultsList_SelectionChanged.
    /// </summary>
    private bool _suppressSelectionChanged;

    public CommandPaletteOverlay()
    {
        InitializeComponent();
        ResultsList.ItemsSource = _rows;
        var view = CollectionViewSource.GetDefaultView(_rows);
        // Grouping is applied to the default view of _rows itself, the collection just given to
        // ItemsSource, so rows that share a GroupLabel appear under one header.
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(CommandPaletteRow.GroupLabel)));
    }

    internal event EventHandler<CommandPaletteCommand>? CommandChosen;
    public event EventHandler? CloseRequested;

    public bool IsOpen => Visibility == Visibility.Visible;

    public TextBox SearchBox => QueryBox;

    /// <summary>Inserts text into the query at the caret, replacing any selection.</summary>
    internal void AppendSearchText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        var box = QueryBox;
        // The caret is read before Text is reassigned, because the new caret is computed from it.
        // Example: "ab" with the caret at 1 and "x" inserted gives "axb" with the caret at 2.
        var at = box.CaretIndex;
        if (box.SelectionLength > 0)
        {
            var start = box.SelectionStart;
            // Example: "hello" with "ell" selected (start 1) and "a" inserted gives "hao" with the
            // caret at 2.
            box.Text = box.Text.Remove(start, box.SelectionLength).Insert(start, text);
            box.CaretIndex = start + text.Length;
        }
        else
        {
            box.Text = box.Text.Insert(Math.Clamp(at, 0, box.Text.Length), text);
            box.CaretIndex = at + text.Length;
        }
        box.Focus();
    }

    /// <summary>Deletes the selection or the character before the caret in the query.</summary>
    internal void BackspaceSearchText()
    {
        var box = QueryBox;
        if (box.SelectionLength > 0)
        {
            var start = box.SelectionStart;
            box.Text = box.Text.Remove(start, box.SelectionLength);
            box.CaretIndex = start;
        }
        else if (box.CaretIndex > 0)
        {
            // Example: "abc" with the caret at 3 becomes "ab" with the caret at 2. With the caret
            // at 0 and no selection, only the focus call runs.
            var at = box.CaretIndex - 1;
            box.Text = box.Text.Remove(at, 1);
            box.CaretIndex = at;
        }
        box.Focus();
    }

    internal void Open(IReadOnlyList<CommandPaletteCommand> commands, CommandPaletteFilterContext context)
    {
        // A null list is treated as empty, so the filter always gets a collection.
        _commands = commands ?? Array.Empty<CommandPaletteCommand>();
        _context = context;
        Visibility = Visibility.Visible;
        QueryBox.Text = "";
        RefreshResults();
        // Focusing is posted at Input priority so that it runs after the visibility change has
        // been processed. SelectAll then marks any text for replacement.
        Dispatcher.BeginInvoke(() =>
        {
            QueryBox.Focus();
            Keyboard.Focus(QueryBox);
            QueryBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    public void Close()
    {
        // Close on an overlay that is already closed does nothing. Close itself never raises
        // CloseRequested; its callers raise that event.
        if (!IsOpen) return;
        Visibility = Visibility.Collapsed;
        QueryBox.Text = "";
        _rows.Clear();
    }

    internal void Toggle(IReadOnlyList<CommandPaletteCommand> commands, CommandPaletteFilterContext context)
    {
        if (IsOpen) { Close(); CloseRequested?.Invoke(this, EventArgs.Empty); return; }
        Open(commands, context);
    }

    private void RefreshResults()
    {
        var filtered = CommandPaletteFilter.Filter(_commands, QueryBox.Text, _context);
        // Cleared in the finally block so that an exception while the rows are rebuilt cannot
        // leave selection handling switched off.
        _suppressSelectionChanged = true;
        try
        {
            _rows.Clear();
            foreach (var c in filtered) _rows.Add(CommandPaletteRow.From(c));
            QueryPlaceholder.Visibility = string.IsNullOrEmpty(QueryBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            EmptyHint.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ResultsList.Visibility = _rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // The first row is preselected so Enter confirms the top match at once. When the list
            // is empty the index is -1, so ConfirmSelection returns without acting.
            if (_rows.Count > 0) ResultsList.SelectedIndex = 0;
            else ResultsList.SelectedIndex = -1;
        }
        finally { _suppressSelectionChanged = false; }
    }

    private void QueryBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshResults();

    private void QueryBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                Close();
                CloseRequested?.Invoke(this, EventArgs.Empty);
                break;
            case Key.Down:
                e.Handled = true;
                MoveSelection(1);
                break;
            case Key.Up:
                e.Handled = true;
                MoveSelection(-1);
                break;
            case Key.Enter:
                e.Handled = true;
                ConfirmSelection();
                break;
        }
    }

    private void MoveSelection(int delta)
    {
        if (_rows.Count == 0) return;
        var index = ResultsList.SelectedIndex + delta;
        // Wraps at the ends. Example: with 3 rows, Down from index 2 gives 3, which becomes 0, and
        // Up from 0 gives -1, which becomes 2.
        if (index < 0) index = _rows.Count - 1;
        else if (index >= _rows.Count) index = 0;
        ResultsList.SelectedIndex = index;
        if (ResultsList.SelectedItem != null) ResultsList.ScrollIntoView(ResultsList.SelectedItem);
    }

    private void ConfirmSelection()
    {
        if (ResultsList.SelectedItem is not CommandPaletteRow row) return;
        // The command is read before Close, because Close clears _rows and with them the selected
        // item.
        var command = row.Command;
        Close();
        CommandChosen?.Invoke(this, command);
    }

    private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Close();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionChanged) return;
        // Keeps keyboard focus in the query box after the user clicks a row, so typing and the
        // arrow keys keep working.
        if (IsOpen && !QueryBox.IsKeyboardFocused) QueryBox.Focus();
    }

    private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ConfirmSelection();

    private void ResultsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only releases that land inside a ListBoxItem confirm. Clicks on empty space, group
        // headers or the scrollbar are ignored.
        if (ItemsControl.ContainerFromElement(ResultsList, e.OriginalSource as DependencyObject) is not ListBoxItem) return;
        ConfirmSelection();
        e.Handled = true;
    }

    /// <summary>
    /// Wraps a command and exposes its fields for the list template. GroupLabel is the property the
    /// view groups on.
    /// </summary>
    internal sealed class CommandPaletteRow
    {
        public required CommandPaletteCommand Command { get; init; }
        public string Title => Command.Title;
        public string Subtitle => Command.Subtitle;
        public string ShortcutDisplay => Command.ShortcutDisplay;
        public string IconGlyph => Command.IconGlyph;
        public string GroupLabel => Command.GroupLabel;

        public static CommandPaletteRow From(CommandPaletteCommand command) => new() { Command = command };
    }
}
