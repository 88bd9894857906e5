using System.Windows;

namespace JalmeTra.App.Views;

public partial class EasterEggWindow : Window
{
    public EasterEggWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
