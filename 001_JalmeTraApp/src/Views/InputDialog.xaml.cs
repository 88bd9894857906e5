using System.Windows;

namespace JalmeTra.App.Views;

public partial class InputDialog : Window
{
    public InputDialog(string title, string prompt, string defaultText)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = defaultText;
        Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
    }

    public string InputText => InputBox.Text;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
