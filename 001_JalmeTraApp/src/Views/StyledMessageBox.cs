using System.Windows;
using System.Windows.Controls;

namespace JalmeTra.App.Views;

/// <summary>
/// MessageBox in the app's theme: the text, and the buttons MessageBoxButton names, over the theme
/// brushes. Closing the window without a button answers Cancel, or No when there is no Cancel.
/// </summary>
public static class StyledMessageBox
{
    public static MessageBoxResult Show(string text, string title, MessageBoxButton buttons, MessageBoxImage image, Window owner)
    {
        // The answer returned when the window closes without a button press. YesNo gives No, OK
        // gives OK, and every other choice gives Cancel. For example, closing a YesNoCancel box
        // with the title-bar X returns Cancel.
        var result = buttons is MessageBoxButton.YesNo ? MessageBoxResult.No
            : buttons is MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        var window = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            MaxWidth = 560,
        };
        // A resource reference, not a fixed brush, so the colour follows the brush stored under
        // that key, including a later change to it.
        window.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");

        var message = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
        // Only Error changes anything here: it switches the text to the error brush. No icon is
        // drawn for any image value.
        message.SetResourceReference(TextBlock.ForegroundProperty, image is MessageBoxImage.Error ? "ErrorBrush" : "TextPrimaryBrush");
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        void Add(string label, MessageBoxResult answer, bool primary)
        {
            // IsDefault lets Enter press the primary button, which is always the first one added.
            var button = new Button { Content = label, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), IsDefault = primary };
            button.SetResourceReference(FrameworkElement.StyleProperty, primary ? "PrimaryButton" : "SecondaryButton");
            // Writing result before Close matters, because Show returns result as soon as
            // ShowDialog unblocks.
            button.Click += (_, _) => { result = answer; window.Close(); };
            row.Children.Add(button);
        }

        switch (buttons)
        {
            case MessageBoxButton.YesNo:
            case MessageBoxButton.YesNoCancel:
                Add("Yes", MessageBoxResult.Yes, true);
                Add("No", MessageBoxResult.No, false);
                if (buttons is MessageBoxButton.YesNoCancel)
                    Add("Cancel", MessageBoxResult.Cancel, false);
                break;
            case MessageBoxButton.OKCancel:
                Add("OK", MessageBoxResult.OK, true);
                Add("Cancel", MessageBoxResult.Cancel, false);
                break;
            default:
                Add("OK", MessageBoxResult.OK, true);
                break;
        }

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(message);
        panel.Children.Add(row);
        window.Content = panel;
        App.HookTitleBarTheme(window);
        // Blocks until a button or the title bar closes the window.
        window.ShowDialog();
        return result;
    }
}
