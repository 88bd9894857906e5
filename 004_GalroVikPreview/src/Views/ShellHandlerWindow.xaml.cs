/*
 * Dialog that lets the user switch the shell takeover for one format on or off and shows who holds
 * it. ShellTakeover.Read supplies the status, and Refresh maps it to the switch state and a
 * localized message. Refresh runs again after every toggle, so the window reflects the result of
 * Set rather than the click.
 */
using System;
using System.Windows;
using System.Windows.Input;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class ShellHandlerWindow : Window
{
    private readonly string _dllPath;
    private readonly string _formatId;
    private readonly string _productName;

    public ShellHandlerWindow(string dllPath, string formatId, string productName)
    {
        InitializeComponent();
        PreviewTheme.HookTitleBar?.Invoke(this);

        _dllPath = dllPath;
        _formatId = formatId;
        _productName = productName;

        TakeoverSwitch.Content = LibraryStrings.Format(LibraryStrings.Get("ShellHandler_SwitchFormat"), productName);
        NoteText.Text = LibraryStrings.Format(LibraryStrings.Get("ShellHandler_NoteFormat"), productName);

        Refresh();
    }

    /// <summary>
    /// A null status counts as not relevant, the same as one whose HasAnything is false.
    /// </summary>
    public static bool IsRelevant(string dllPath, string formatId) =>
        ShellTakeover.Read(dllPath, formatId)?.HasAnything == true;

    /// <summary>
    /// A null status disables the switch. Messages follow this order: missing component, then
    /// competitors even when takeover is on, then the taken-from list only while on, otherwise
    /// none.
    /// </summary>
    private void Refresh()
    {
        var status = ShellTakeover.Read(_dllPath, _formatId);
        TakeoverSwitch.IsEnabled = status is not null;
        TakeoverSwitch.IsChecked = status?.IsOn == true;

        StatusText.Text = status switch
        {
            null => LibraryStrings.Format(LibraryStrings.Get("ShellPreview_ComponentMissingFormat"), _productName),
            { Competitors: { Count: > 0 } } =>
                LibraryStrings.Format(LibraryStrings.Get("ShellHandler_CompetitorFormat"), string.Join(", ", status.Competitors),
                    _productName),
            { IsOn: true, TakenFrom: { Count: > 0 } } =>
                LibraryStrings.Format(LibraryStrings.Get("ShellHandler_TakenFormat"), _productName, string.Join(", ", status.TakenFrom)),
            _ => LibraryStrings.Format(LibraryStrings.Get("ShellHandler_NoneFormat"), _productName)
        };
    }

    private void TakeoverSwitch_Click(object sender, RoutedEventArgs e)
    {
        // By the time Click fires the switch has already toggled, so IsChecked is the requested
        // state.
        var result = ShellTakeover.Set(_dllPath, _formatId, TakeoverSwitch.IsChecked == true);

        ResultText.Text = LibraryStrings.Get(result switch
        {
            ShellTakeoverResult.Done => "ShellHandler_Done",
            ShellTakeoverResult.Cancelled => "ShellHandler_Cancelled",
            ShellTakeoverResult.Failed => "ShellHandler_Failed",
            _ => throw new ArgumentOutOfRangeException(nameof(result), result, null)
        });
        ResultText.Visibility = Visibility.Visible;

        // Re-reading the status puts the switch back when the change was cancelled or failed.
        Refresh();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
}
