/*
 * Exposes the active workspace tab's preview controls as window-level properties, runs the custom
 * title bar, and applies the sidebar toggles. Each preview property resolves through _activeTab on
 * every read, so it is null when no tab is active and follows tab switches without any extra
 * wiring. The title bar handles dragging, double-click maximize, and the minimize, maximize,
 * close, help and settings buttons. Both sidebar toggle handlers re-lay out the grid columns and
 * save the choice to settings unless _suppressModeToggle is set.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow
{
    /// <summary>
    /// True only once the active tab's WebView2 has created its CoreWebView2; with no tab or no
    /// WebView it is false.
    /// </summary>
    private bool _previewReady =>
        PreviewWebView?.CoreWebView2 is not null;

    /// <summary>Active workspace tab preview surface.</summary>
    private LibraryTabPreviewSurface? ActiveSurface => _activeTab?.Surface;

    private WebView2? PreviewWebView => ActiveSurface?.PreviewWebView;

    private System.Windows.Controls.Border? ExternalOpenBar => ActiveSurface?.ExternalOpenBar;

    private ScrollViewer? PreviewImageHost => ActiveSurface?.PreviewImageHost;

    private Grid? PreviewImageRoot => ActiveSurface?.PreviewImageRoot;

    private System.Windows.Controls.Image? PreviewImage => ActiveSurface?.PreviewImage;

    private ScrollViewer? PreviewTextHost => ActiveSurface?.PreviewTextHost;

    private TextBox? PreviewTextBox => ActiveSurface?.PreviewTextBox;

    private FlowDocumentScrollViewer? PreviewRtfHost => ActiveSurface?.PreviewRtfHost;

    private Grid? PreviewLoadingOverlay => ActiveSurface?.PreviewLoadingOverlay;

    private Border? PreviewFindBar => ActiveSurface?.PreviewFindBar;

    private TextBox? PreviewFindBox => ActiveSurface?.PreviewFindBox;

    private TextBlock? PreviewFindStatus => ActiveSurface?.PreviewFindStatus;

    private StackPanel? PreviewRuntimeHint => ActiveSurface?.PreviewRuntimeHint;

    private TextBlock? PreviewRuntimeHintText => ActiveSurface?.PreviewRuntimeHintText;

    // ------------------------------------------------------------------
    // Custom title bar
    // ------------------------------------------------------------------

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that start on a button, text box or combo box inside the title bar are left to
        // that control and start no drag and no maximize.
        if (IsInteractiveTitleBarSource(e.OriginalSource))
        {
            return;
        }

        // The second click of a double click toggles maximize instead of starting a drag.
        if (e.ClickCount == 2)
        {
            ToggleMaximizeRestore();
            return;
        }

        try
        {
            DragMove();
        }
        catch (InvalidOperationException)
        {
            // Thrown when the left button isn't actually down yet.
        }
    }

    /// <summary>
    /// Walks up from the clicked element through WpfTree.GetParent; any interactive ancestor makes
    /// the result true.
    /// </summary>
    private static bool IsInteractiveTitleBarSource(object? originalSource)
    {
        var dependency = originalSource as DependencyObject;
        while (dependency is not null)
        {
            if (dependency is System.Windows.Controls.Primitives.ButtonBase
                or System.Windows.Controls.Primitives.TextBoxBase
                or System.Windows.Controls.ComboBox)
            {
                return true;
            }

            dependency = WpfTree.GetParent(dependency);
        }

        return false;
    }

    private void MinButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaxButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleMaximizeRestore();
    }

    private void ToggleMaximizeRestore()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        // Content and tooltip follow the new state, so the button always offers the opposite
        // action.
        if (MaxButton is not null)
        {
            MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
            MaxButton.ToolTip = WindowState == WindowState.Maximized ? LibraryStrings.Library_Restore : LibraryStrings.Library_Maximize;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        _ = OpenOrActivateHelpTabAsync();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Settings reuses the AgentConfig_Click handler.
        AgentConfig_Click(sender, e);
    }

    private void ToggleSidebar_Changed(object sender, RoutedEventArgs e)
    {
        // While the flag is set, a toggle change is neither applied nor saved.
        if (_suppressModeToggle)
        {
            return;
        }

        ApplySidebarVisibility();
        _settings.ShowLeftSidebar = ToggleSidebarButton.IsChecked == true;
        _settings.Save();
    }

    private void ToggleRightSidebar_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressModeToggle)
        {
            return;
        }

        ApplySidebarVisibility();
        _settings.ShowRightSidebar = ToggleRightSidebarButton.IsChecked == true;
        _settings.Save();
    }

    /// <summary>
    /// A hidden sidebar gets zero width and zero MinWidth for both its column and its splitter
    /// column, since a non-zero MinWidth would keep space reserved. Showing a sidebar resets it to
    /// fixed sizes: 300 wide with a 200 minimum on the left, 280 with a 220 minimum on the right. A
    /// width dragged with the splitter is therefore not restored after hiding and showing.
    /// </summary>
    private void ApplySidebarVisibility()
    {
        if (LeftSidebarPanel is null || RightSidebarPanel is null)
        {
            return;
        }

        var showLeft = ToggleSidebarButton.IsChecked == true;
        LeftSidebarPanel.Visibility = showLeft ? Visibility.Visible : Visibility.Collapsed;
        LeftSplitter.Visibility = showLeft ? Visibility.Visible : Visibility.Collapsed;
        LeftSidebarColumn.Width = showLeft ? new GridLength(300) : new GridLength(0);
        LeftSidebarColumn.MinWidth = showLeft ? 200 : 0;
        LeftSplitterColumn.Width = showLeft ? new GridLength(6) : new GridLength(0);

        if (IconRailPanel is not null)
        {
            // The icon rail gets a right border only while the left sidebar is hidden, so a
            // separating line stays next to the content.
            IconRailPanel.BorderThickness = showLeft ? new Thickness(0) : new Thickness(0, 0, 1, 0);
        }

        var showRight = ToggleRightSidebarButton.IsChecked == true;
        RightSidebarPanel.Visibility = showRight ? Visibility.Visible : Visibility.Collapsed;
        RightSplitter.Visibility = showRight ? Visibility.Visible : Visibility.Collapsed;
        RightSidebarColumn.Width = showRight ? new GridLength(280) : new GridLength(0);
        RightSidebarColumn.MinWidth = showRight ? 220 : 0;
        RightSplitterColumn.Width = showRight ? new GridLength(6) : new GridLength(0);
    }
}
