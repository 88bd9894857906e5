/*
 * Keeps a per-user, registry-backed flag that collapses purchase marketing in the UI. The flag is
 * cached in memory after its first read. It takes effect only for users who have the standard
 * entitlement but not Plus.
 */
using Microsoft.Win32;

namespace JalmeTra.App.Purchasing;

internal static class PurchaseChromeSettings
{
    public const string ValueName = "PurchaseChromeCollapsed";

    /// <summary>
    /// Null until the first get or set, after which the registry is not read again.
    /// </summary>
    private static bool? _cached;

    public static bool IsCollapsed
    {
        get
        {
            if (_cached is not null)
                return _cached.Value;
            _cached = Read();
            return _cached.Value;
        }
        set
        {
            // The cache updates even if the registry write fails, so the choice holds for this
            // session.
            _cached = value;
            Write(value);
        }
    }

    public static bool CanCollapse => App.HasStandardEntitlement && !App.HasPlusEntitlement;

    public static bool ShouldHideUnentitledMarketing => CanCollapse && IsCollapsed;

    private static string KeyPath => $@"SOFTWARE\{App.Product.StorageBaseName}";

    private static bool Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
            var o = key?.GetValue(ValueName);
            // Accepts a DWORD or a string value ("1" or "true", case-insensitive). A missing value
            // or any other type reads as not collapsed.
            return o switch
            {
                int i => i != 0,
                string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }
        catch
        {
            return false;
        }
    }

    private static void Write(bool collapsed)
    {
        try
        {
            // Creates the key if it does not exist and always stores the flag as a DWORD 0 or 1.
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
            key?.SetValue(ValueName, collapsed ? 1 : 0, RegistryValueKind.DWord);
        }
        catch
        {
            // Non-fatal if registry is unavailable.
        }
    }
}
