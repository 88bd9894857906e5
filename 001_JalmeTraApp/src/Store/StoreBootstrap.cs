namespace JalmeTra.App.Store;

/// <summary>
/// Store / MSIX build: trial and payment are handled by the Microsoft Store. No EVTAREL or external updater.
/// </summary>
public static class StoreBootstrap
{
    /// <summary>
    /// Store builds need no startup work, because trial and payment are handled by the Store.
    /// </summary>
    public static async Task InitializeAsync()
    {
    }

    /// <summary>
    /// Store builds never check for external updates.
    /// </summary>
    public static bool ShouldCheckForExternalUpdates => false;
}
