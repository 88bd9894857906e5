using System.Windows;
using System.Windows.Controls;

namespace GalroVik.Preview.Views;

/// <summary>
/// One document tab's preview area: the WebView, the image, text and RTF hosts, the find bar and
/// the open-externally / raw-view bar. The window wires the buttons' handlers.
/// </summary>
public partial class LibraryTabPreviewSurface : UserControl
{
    public LibraryTabPreviewSurface()
    {
        InitializeComponent();
    }

    /// <summary>Shows the text/hex switch of the raw view, marking the mode in use.</summary>
    public void ShowRawViewBar(bool textActive)
    {
        RawViewBar.Visibility = Visibility.Visible;
        RawViewTextButton.FontWeight = textActive ? FontWeights.SemiBold : FontWeights.Normal;
        RawViewHexButton.FontWeight = textActive ? FontWeights.Normal : FontWeights.SemiBold;
        RawViewTextButton.IsEnabled = !textActive;
        RawViewHexButton.IsEnabled = textActive;
    }

    public void HideRawViewBar() => RawViewBar.Visibility = Visibility.Collapsed;
}
