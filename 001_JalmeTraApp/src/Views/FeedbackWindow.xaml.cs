using System.Windows;

namespace JalmeTra.App.Views;

public partial class FeedbackWindow : Window
{
    public FeedbackWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
