using System.IO;
using Microsoft.Web.WebView2.Core;

namespace GalroVik.Preview.Services;

/// <summary>
/// Finds the bundled Fixed-version WebView2 runtime shipped alongside GalroVik.Preview.exe, and falls
/// back to a system Evergreen install when no bundled runtime is present.
/// </summary>
internal static class WebView2RuntimeLocator
{
    /// <summary>
    /// Sub-directory inside the published app folder that holds the Fixed-version runtime.
    /// </summary>
    private const string BundledRuntimeFolderName = "WebView2Runtime";

    /// <summary>
    /// Sanity-check filename inside the bundled folder. Its presence is used as a quick
    /// "is this a valid runtime" check.
    /// </summary>
    private const string BundledRuntimeSentinel = "msedgewebview2.exe";

    /// <summary>True if a system Microsoft Edge WebView2 Evergreen runtime is installed.</summary>
    public static bool IsSystemEvergreenAvailable()
    {
        try
        {
            // A version string that is empty or whitespace also counts as no system runtime, not
            // only a thrown error.
            return !string.IsNullOrWhiteSpace(
                CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch
        {
            // A system install that cannot be queried is treated as not available.
            return false;
        }
    }

    /// <summary>
    /// Path to the bundled runtime folder, or null if no bundled runtime is present.
    /// </summary>
    public static string? FindBundledRuntimeFolder(string? appBaseDirectory = null)
    {
        // A null or blank argument falls back to the process base directory; callers can pass
        // another folder to probe elsewhere.
        var baseDir = string.IsNullOrWhiteSpace(appBaseDirectory)
            ? AppContext.BaseDirectory
            : appBaseDirectory;
        if (string.IsNullOrWhiteSpace(baseDir))
            return null;

        try
        {
            var candidate = Path.Combine(baseDir, BundledRuntimeFolderName);
            // The folder alone is not enough: the sentinel executable must also exist, otherwise
            // the system Evergreen runtime is used.
            return Directory.Exists(candidate)
                && File.Exists(Path.Combine(candidate, BundledRuntimeSentinel))
                ? candidate
                : null;
        }
        catch
        {
            // Path or IO errors, such as invalid characters or denied access, are reported as no
            // bundled runtime.
            return null;
        }
    }

    /// <summary>True if any working runtime is reachable (system Evergreen OR bundled Fixed).</summary>
    public static bool IsAnyRuntimeAvailable(string? appBaseDirectory = null) =>
        FindBundledRuntimeFolder(appBaseDirectory) is not null || IsSystemEvergreenAvailable();

    /// <summary>
    /// Creates a CoreWebView2Environment using whichever runtime we found. Caller must own a single
    /// per-process userDataFolder; creating multiple environments with the same userDataFolder is an
    /// error.
    /// </summary>
    public static async Task<CoreWebView2Environment> CreateEnvironmentAsync(
        string userDataFolder,
        string? appBaseDirectory = null)
    {
        Directory.CreateDirectory(userDataFolder);
        // Null when nothing is bundled, which lets CreateAsync pick the installed Evergreen
        // runtime.
        var bundled = FindBundledRuntimeFolder(appBaseDirectory);
        // Passing a non-null browserExecutableFolder pins the environment to the bundled Fixed runtime,
        // bypassing whatever Evergreen install (if any) currently claims to be at the system path.
        return await CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: bundled,
            userDataFolder: userDataFolder,
            options: null).ConfigureAwait(false);
    }
}
