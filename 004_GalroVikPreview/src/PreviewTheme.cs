using System.Windows;

namespace GalroVik.Preview;

/// <summary>Host theming that the library's windows apply to themselves.</summary>
public static class PreviewTheme
{
    /// <summary>Set by the host to style a window's title bar; each library window calls it once.</summary>
    public static Action<Window>? HookTitleBar { get; set; }
}
