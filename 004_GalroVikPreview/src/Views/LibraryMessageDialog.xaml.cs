/*
 * Shows a themed modal message box with one or two buttons. The public helpers build the dialog
 * through Create, which sets the owner and copies the owner's theme brushes into the dialog's own
 * resources. ShowDialog then blocks until a button sets DialogResult. Confirm and ConfirmOkCancel
 * return true only when the primary button closed the dialog; the secondary button, or closing the
 * window without a button, yields false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalroVik.Preview.Localization;

namespace GalroVik.Preview.Views;

public partial class LibraryMessageDialog : Window
{
    /// <summary>
    /// A null button text falls back to the localized default for the chosen layout. The Ok layout
    /// collapses the secondary button entirely.
    /// </summary>
    private LibraryMessageDialog(string title, string message, LibraryMessageButtons buttons, string? primaryText, string? secondaryText)
    {
        InitializeComponent();
        Title = title;
        DialogTitleText.Text = title;
        MessageText.Text = message;

        switch (buttons)
        {
            case LibraryMessageButtons.Ok:
                PrimaryButton.Content = primaryText ?? LibraryStrings.Common_OK;
                SecondaryButton.Visibility = Visibility.Collapsed;
                break;
            case LibraryMessageButtons.YesNo:
                PrimaryButton.Content = primaryText ?? LibraryStrings.Common_Yes;
                SecondaryButton.Content = secondaryText ?? LibraryStrings.Common_No;
                SecondaryButton.Visibility = Visibility.Visible;
                break;
            case LibraryMessageButtons.OkCancel:
                PrimaryButton.Content = primaryText ?? LibraryStrings.Common_OK;
                SecondaryButton.Content = secondaryText ?? LibraryStrings.Common_Cancel;
                SecondaryButton.Visibility = Visibility.Visible;
                break;
            default:
                // A value outside the three layouts throws here, before the window can be shown.
                throw new ArgumentOutOfRangeException(nameof(buttons), buttons, null);
        }
    }

    public static void ShowInfo(Window? owner, string title, string message)
    {
        var dialog = Create(owner, title, message, LibraryMessageButtons.Ok, null, null);
        dialog.ShowDialog();
    }

    public static bool Confirm(Window? owner, string title, string message, string? yesText = null, string? noText = null)
    {
        var dialog = Create(owner, title, message, LibraryMessageButtons.YesNo, yesText, noText);
        // ShowDialog returns null when the window closes without a DialogResult, and null does not
        // compare equal to true.
        return dialog.ShowDialog() == true;
    }

    public static bool ConfirmOkCancel(Window? owner, string title, string message, string? okText = null, string? cancelText = null)
    {
        var dialog = Create(owner, title, message, LibraryMessageButtons.OkCancel, okText, cancelText);
        return dialog.ShowDialog() == true;
    }

    private static LibraryMessageDialog Create(Window? owner, string title, string message, LibraryMessageButtons buttons, string? primaryText, string? secondaryText)
    {
        var dialog = new LibraryMessageDialog(title, message, buttons, primaryText, secondaryText);
        // Without an owner, the dialog is not parented and keeps the brushes its own resources
        // resolve.
        if (owner is not null)
        {
            dialog.Owner = owner;
            CopyThemeBrush(owner, dialog, "BackgroundBrush");
            CopyThemeBrush(owner, dialog, "CardBrush");
            CopyThemeBrush(owner, dialog, "SurfaceBrush");
            CopyThemeBrush(owner, dialog, "BorderBrush");
            CopyThemeBrush(owner, dialog, "TextPrimaryBrush");
            CopyThemeBrush(owner, dialog, "TextSecondaryBrush");
            CopyThemeBrush(owner, dialog, "TextMutedBrush");
            CopyThemeBrush(owner, dialog, "AccentBrush");
            CopyThemeBrush(owner, dialog, "PrimaryBrush");
        }
        return dialog;
    }

    private static void CopyThemeBrush(FrameworkElement source, FrameworkElement target, string key)
    {
        // TryFindResource searches up through the owner's resource lookup, so brushes defined on
        // the owner or at application level are found. A key that does not resolve to a Brush is
        // skipped, which leaves the dialog's own value in place.
        if (source.TryFindResource(key) is Brush brush)
        {
            target.Resources[key] = brush;
        }
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // DragMove throws InvalidOperationException when the left mouse button is not down at
            // that moment, and the empty catch swallows that case.
            DragMove();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal window and becomes the value ShowDialog returns.
        DialogResult = true;
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
