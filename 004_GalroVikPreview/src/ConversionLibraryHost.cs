using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalroVik.Preview.Views;
using GalroVik.Preview.Services;

namespace GalroVik.Preview;

/// <summary>
/// Opens the converter output library inside the WPF process (no CLI, no IPC).
/// Ensure <see cref="PreviewBootstrap.Configure(PreviewHostOptions)"/> runs once during app startup before calling.
/// </summary>
public static class ConversionLibraryHost
{
    /// <summary>
    /// Opens the library when entitled, or shows the library in search trial mode when a search trial limit is configured.
    /// </summary>
    /// <param name="owner">Parent window, or null for a non-modal library.</param>
    /// <param name="initialFolder">
    /// When set and contains files, overrides the last remembered library folder (e.g. highlight batch output).
    /// </param>
    /// <param name="onNotEntitled">
    /// Invoked on the UI thread when the viewer cannot open the library (disabled, or not entitled without a search trial). Receives the localized message for upsell.
    /// Not failure to open an entitled library.
    /// </param>
    /// <returns>True if the library window was shown; false if <paramref name="onNotEntitled"/> handled the unavailable path.</returns>
    public static bool TryOpenLibrary(
        Window? owner,
        string? initialFolder = null,
        Func<Window?, string, bool>? onNotEntitled = null,
        IReadOnlyList<string>? focusOutputPaths = null)
    {
        // Every public entry point checks this first, so a missing Configure fails loudly instead
        // of reading unset options.
        EnsureConfigured();

        switch (PreviewFeatureGate.GetViewerAvailability())
        {
            case ViewerAvailability.DisabledInBuild:
            case ViewerAvailability.DisabledByPolicy:
            case ViewerAvailability.DisabledByUser:
                // Disabled states never open the window; the result is true only when the callback
                // exists and reports it handled the message.
                return onNotEntitled?.Invoke(owner, PreviewFeatureGate.GetUnavailableMessage()) == true;
            case ViewerAvailability.Available:
                ShowLibraryWindow(owner, new ConversionLibraryWindow(initialFolder, focusOutputPaths));
                return true;
            case ViewerAvailability.NotEntitled:
                // An unentitled viewer still gets the library when a positive trial limit is set;
                // zero or negative means no trial.
                if (PreviewBootstrap.Options.SearchTrialLimit > 0)
                {
                    ShowLibraryWindow(owner, new ConversionLibraryWindow(initialFolder, focusOutputPaths));
                    return true;
                }

                // With no callback this returns false, so the caller learns nothing was shown.
                return onNotEntitled?.Invoke(owner, PreviewFeatureGate.GetUnavailableMessage()) == true;
            default:
                // GetViewerAvailability is called again here only to report the unexpected value.
                throw new ArgumentOutOfRangeException(nameof(PreviewFeatureGate), PreviewFeatureGate.GetViewerAvailability(), null);
        }
    }

    public static SearchTrialStatus GetSearchTrialStatus()
    {
        EnsureConfigured();
        // Negative limits are clamped to 0, which is treated the same as no trial.
        var limit = Math.Max(0, PreviewBootstrap.Options.SearchTrialLimit);
        if (limit <= 0)
        {
            // default gives Enabled false with Limit and Used 0, so Remaining is 0.
            return default;
        }

        var used = SearchTrialStore.LoadUsed(PreviewBootstrap.Options.StorageBaseName);
        return new SearchTrialStatus(Enabled: true, Limit: limit, Used: used);
    }

    /// <summary>
    /// Records a conversion batch for recents and library preferences without opening the completion dialog.
    /// Call before the conversion results UI when the wizard switches inline instead of spawning another Converter7 window.
    /// </summary>
    public static void RememberConversionBatch(ConversionCompleteSummary summary)
    {
        EnsureConfigured();
        // ShowCompletion also reaches this, so the batch is recorded whether or not the dialog is
        // shown.
        ArgumentNullException.ThrowIfNull(summary);
        LibraryLibrarySession.RememberConversionBatch(summary);
    }

    /// <summary>
    /// Shows the post-conversion completion UI in the host process.
    /// Returns the hosted completion dialog result: <c>true</c> when the host opened the library,
    /// <c>false</c> when the user chose the Leave button / equivalent leave action, or
    /// <c>null</c> when the dialog was closed without a leave action.
    /// </summary>
    public static bool? ShowCompletion(
        Window owner,
        ConversionCompleteSummary summary,
        ConversionCompleteHostActions? actions)
    {
        EnsureConfigured();
        ArgumentNullException.ThrowIfNull(summary);
        // The batch is recorded before the dialog opens, so recents update even if the user closes
        // it at once.
        RememberConversionBatch(summary);
        // Language is applied before the dialog is built, so its strings load in the host's
        // language.
        Localization.LibraryUiLanguage.ApplyFromHost();
        return new ConversionCompleteDialog(summary, actions) { Owner = owner }.ShowDialog();
    }

    /// <summary>
    /// Returns up to <paramref name="maxCount"/> recent library folders read from the saved-library store.
    /// Pinned folders are sorted first, then by most-recently-opened. Only folders still present on disk are returned.
    /// </summary>
    public static IReadOnlyList<RecentLibraryFolder> GetRecentLibraries(int maxCount = 6)
    {
        EnsureConfigured();
        // Zero or negative counts return an empty list without touching the store.
        if (maxCount < 1)
        {
            return Array.Empty<RecentLibraryFolder>();
        }
        // Existence is checked before Take, so folders deleted from disk don't use up the maxCount
        // slots.
        return LibrarySavedLibraryStore.LoadSorted()
            .Where(e => !string.IsNullOrWhiteSpace(e.FolderPath) && Directory.Exists(e.FolderPath))
            .Take(maxCount)
            .Select(e => new RecentLibraryFolder(e.DisplayName, e.FolderPath, e.LastOpenedUtc, e.FileCount, e.IsPinned))
            .ToList();
    }

    /// <summary>Removes a single recent folder entry by its absolute path. Returns false when not found or unsupported.</summary>
    public static bool RemoveRecentLibrary(string folderPath)
    {
        EnsureConfigured();
        return LibrarySavedLibraryStore.TryRemoveByFolderPath(folderPath);
    }

    /// <summary>Clears all recent-library entries and removes the saved-library file.</summary>
    public static bool ClearRecentLibrary()
    {
        EnsureConfigured();
        return LibrarySavedLibraryStore.TryClearAll();
    }

    /// <summary>
    /// Indexes newly converted output files in the embedded library RAG store.
    /// </summary>
    public static Task IndexConvertedFilesAsync(
        string libraryRoot,
        IReadOnlyList<string> absoluteFilePaths,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
        => LibraryRagHost.IndexConvertedFilesAsync(libraryRoot, absoluteFilePaths, progress, cancellationToken);

    /// <summary>
    /// Batch-indexes converter outputs in the embedded library RAG store. Useful after a long batch
    /// where progress should update without opening the library window.
    /// </summary>
    public static Task IndexConvertedOutputPathsAsync(
        IReadOnlyList<string> absoluteFilePaths,
        string? preferredLibraryRoot = null,
        int batchSize = 8,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
        => LibraryRagHost.IndexConvertedOutputPathsAsync(
            absoluteFilePaths,
            preferredLibraryRoot,
            batchSize,
            progress,
            cancellationToken,
            warmTags: true);

    /// <summary>Enqueue a single converted output without awaiting persistence.</summary>
    public static void EnqueueConvertedOutput(string absoluteFilePath, string? preferredLibraryRoot = null)
        => LibraryRagHost.EnqueueConvertedOutput(absoluteFilePath, preferredLibraryRoot);

    /// <summary>Enqueue many outputs without awaiting persistence.</summary>
    public static void EnqueueConvertedOutputsBackfill(
        IEnumerable<string> absoluteFilePaths,
        string? preferredLibraryRoot = null)
        => LibraryRagHost.EnqueueConvertedOutputsBackfill(absoluteFilePaths, preferredLibraryRoot);

    /// <summary>
    /// Thin pass-through; ordering and cancellation rules belong to LibraryRagHost.
    /// </summary>
    public static Task FlushAndWarmTagsAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
        => LibraryRagHost.FlushAndWarmTagsAsync(progress, cancellationToken);

    /// <summary>
    /// The timeout bounds how long the flush may wait before returning.
    /// </summary>
    public static Task FlushPendingSnapshotAsync(
        TimeSpan timeout,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
        => LibraryRagHost.FlushPendingSnapshotAsync(timeout, progress, cancellationToken);

    /// <summary>
    /// Stops background indexing started by the enqueue methods.
    /// </summary>
    public static void CancelBackgroundIndexing()
        => LibraryRagHost.CancelBackgroundIndexing();

    /// <summary>
    /// Prepares the library once from the host/start wizard, then runs the caller's open flow.
    /// </summary>
    public static Task PrepareLibraryOpenAsync(
        string libraryRoot,
        Func<CancellationToken, Task> action,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        bool warmTags = true)
        => LibraryRagHost.PrepareLibraryOpenAsync(libraryRoot, action, progress, cancellationToken, warmTags);

    private static void EnsureConfigured()
    {
        if (!PreviewBootstrap.IsConfigured)
        {
            throw new InvalidOperationException(
                "Call PreviewBootstrap.Configure once during app startup before using ConversionLibraryHost.");
        }
    }

    private static void ShowLibraryWindow(Window? owner, Window window)
    {
        // Ownership is skipped while a modal dialog runs or the owner is disabled, so the library
        // doesn't hang off a window the user can't reach.
        if (owner != null
            && owner.IsEnabled
            && !System.Windows.Interop.ComponentDispatcher.IsThreadModal)
        {
            window.Owner = owner;
        }

        // Show is non-modal, so this returns at once and the library runs beside the host.
        window.Show();
        TryActivateLibrary(window);
    }

    private static void TryActivateLibrary(Window window)
    {
        try
        {
            // Activate alone doesn't restore a minimized window, so it is restored first.
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
            // Toggling Topmost brings the window to the front; clearing it straight away stops it
            // staying pinned above other apps.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }
        catch
        {
            // Activation is cosmetic; the library can still be used if Windows rejects focus.
        }
    }
}
