using System.IO;
using Microsoft.Web.WebView2.Core;

namespace GalroVik.Purchasing;

/// <summary>
/// Locates WebView2 runtimes before WebView2 Wpf initializes or falls back to an install dialog.
/// Prefer a vendored fixed runtime under <c>WebView2Runtime\</c> next to the EXE (offline installers),
/// then a machine-wide Evergreen runtime registered with Microsoft Edge Update.
/// </summary>
public static class WebView2RuntimeLocator
{
    private const string BundledRuntimeFolderName = "WebView2Runtime";
    private const string BundledRuntimeSentinel = "msedgewebview2.exe";

    /// <summary>True when an Evergreen runtime is installed for this machine/user context.</summary>
    public static bool IsSystemEvergreenAvailable()
    {
        try
        {
            // Throws or returns empty when no Evergreen runtime is installed; both mean "not
            // available".
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            return !string.IsNullOrWhiteSpace(version);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns an extracted Fixed Version runtime folder when present (<paramref name="appBaseDirectory"/>\WebView2Runtime),
    /// otherwise <c>null</c> to use the system Evergreen runtime.
    /// </summary>
    public static string? FindBundledRuntimeFolder(string? appBaseDirectory = null)
    {
        // Falls back to the executable's folder when no directory is given.
        var baseDir = string.IsNullOrWhiteSpace(appBaseDirectory)
            ? AppContext.BaseDirectory
            : appBaseDirectory;
        if (string.IsNullOrWhiteSpace(baseDir))
            return null;
        try
        {
            var folder = Path.Combine(baseDir, BundledRuntimeFolderName);
            // The folder counts only when the runtime executable is inside it, so an empty or
            // partly copied folder falls back to Evergreen.
            return File.Exists(Path.Combine(folder, BundledRuntimeSentinel)) ? folder : null;
        }
        catch
        {
            return null;
        }
    }

    public static bool IsAnyRuntimeAvailable(string? appBaseDirectory = null)
    {
        // The bundled folder is checked first, so a vendored runtime is enough even with no system
        // install.
        return FindBundledRuntimeFolder(appBaseDirectory) != null || IsSystemEvergreenAvailable();
    }

    /// <summary>Creates a shared environment once — pass to every <c>WebView.EnsureCoreWebView2Async</c>.</summary>
    public static async Task<CoreWebView2Environment> CreateEnvironmentAsync(
        string userDataFolder,
        string? appBaseDirectory = null)
    {
        // The user data folder is created first so environment creation can use a fresh path.
        Directory.CreateDirectory(userDataFolder);
        var browserFolder = FindBundledRuntimeFolder(appBaseDirectory);
        // A null browser folder makes WebView2 use the installed Evergreen runtime.
        return await CoreWebView2Environment.CreateAsync(browserFolder, userDataFolder)
            .ConfigureAwait(false);
    }
}
