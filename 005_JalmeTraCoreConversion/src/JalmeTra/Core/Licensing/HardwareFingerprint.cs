using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JalmeTra.Core.Licensing;

/// <summary>
/// Generates a unique hardware fingerprint for license binding.
/// Uses CPU ID, volume serial number, Windows product ID and machine GUID to create a stable identifier.
/// </summary>
public static partial class HardwareFingerprint
{
    /// <summary>
    /// Cached for the life of the process, so every later call returns the first result, even if a
    /// registry read failed that time and would succeed now.
    /// </summary>
    private static string? _cachedFingerprint;

    /// <summary>
    /// Gets the hardware fingerprint for this machine.
    /// The fingerprint is a SHA256 hash of concatenated hardware IDs.
    /// </summary>
    public static string GetFingerprint()
    {
        // Return cached value if available
        if (_cachedFingerprint != null)
            return _cachedFingerprint;

        // The component order and the '|' separators are part of the hashed input, so changing
        // either changes the fingerprint of every machine. The separator keeps boundaries
        // distinct: "AB"+"C" and "A"+"BC" hash differently.
        var components = new StringBuilder();

        // Get CPU ID
        var cpuId = GetCpuId();
        components.Append(cpuId);
        components.Append('|');

        // Get volume serial number of system drive
        var volumeSerial = GetVolumeSerialNumber();
        components.Append(volumeSerial);
        components.Append('|');

        // Get Windows Product ID
        var productId = GetWindowsProductId();
        components.Append(productId);
        components.Append('|');

        // Get Machine GUID (from registry)
        var machineGuid = GetMachineGuid();
        components.Append(machineGuid);

        // Create SHA256 hash
        _cachedFingerprint = ComputeHash(components.ToString());
        return _cachedFingerprint;
    }

    /// <summary>
    /// Gets a shortened, user-friendly version of the fingerprint (first 16 chars).
    /// </summary>
    public static string GetShortFingerprint()
    {
        var full = GetFingerprint();
        // ComputeHash yields 64 hex characters, so this takes the first 16. The other branch only
        // guards the slice.
        return full.Length >= 16 ? full[..16] : full;
    }

    private static string GetWindowsProductId()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var productId = key?.GetValue("ProductId")?.ToString();
            if (!string.IsNullOrEmpty(productId))
            {
                return productId;
            }
        }
        catch
        {
            // Registry access may fail
        }

        // A fixed placeholder keeps the fingerprint deterministic when the value can't be read. It
        // still differs from the fingerprint produced once the value becomes readable.
        return "WIN_UNKNOWN";
    }

    private static string GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrEmpty(guid))
            {
                return guid;
            }
        }
        catch
        {
            // Registry access may fail
        }

        return "GUID_UNKNOWN";
    }

    private static string ComputeHash(string input)
    {
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = SHA256.HashData(bytes);
        // Lowercase hex of the 32-byte digest, always 64 characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
