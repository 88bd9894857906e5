/*
 * Asks for one line of text with a caller-given title, prompt and starting value. The caller reads
 * InputText after a true dialog result.
 */
using System.Windows;

namespace HEICConverter.App.Views;

public partial class InputDialog : Window
{
    public InputDialog(string title, string prompt, string defaultText)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = defaultText;
        // Focus is set on Loaded, so typing goes straight into the box.
        Loaded += (_, _) => InputBox.Focus();
    }

    public string InputText => InputBox.Text;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
