/*
 * Loads the feedback window's markup; the window has no code-behind logic of its own.
 */
using System.Windows;

namespace HEICConverter.App.Views;

public partial class FeedbackWindow : Window
{
    public FeedbackWindow()
    {
        InitializeComponent();
    }
}
