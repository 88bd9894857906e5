/*
 * Keeps one per-user flag in the registry under the product's key and caches it for the process.
 * The registry is read once on first use; writes update the cache and then the registry.
 */
using Microsoft.Win32;
using HEICConverter.Core.Licensing;

namespace HEICConverter.App.Purchasing;

/// <summary>Whether a Standard owner has collapsed the Plus offers, as in the WordPerfect converter.</summary>
internal static class PurchaseChromeSettings
{
    public const string ValueName = "PurchaseChromeCollapsed";
    private static bool? _cached;

    public static bool IsCollapsed
    {
        // The first read fills the cache, and later reads never touch the registry.
        get => _cached ??= Read();
        set
        {
            // The cache is set first, so the new value holds for this run even if the registry
            // write fails.
            _cached = value;
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
                key?.SetValue(ValueName, value ? 1 : 0, RegistryValueKind.DWord);
            }
            catch
            {
                // Non-fatal if registry is unavailable.
            }
        }
    }

    /// <summary>
    /// Holds only for a Standard owner without Plus.
    /// </summary>
    public static bool CanCollapse => App.HasStandardEntitlement && !App.HasPlusEntitlement;

    public static bool ShouldHideUnentitledMarketing => CanCollapse && IsCollapsed;

    private static string KeyPath => $@"SOFTWARE\{HeicProduct.Configuration.StorageBaseName}";

    private static bool Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
            // Any nonzero DWORD counts as collapsed. A missing key, missing value, other value
            // type or error reads as false.
            return key?.GetValue(ValueName) is int i && i != 0;
        }
        catch
        {
            return false;
        }
    }
}
