using JalmeTra.Core.Conversion;

namespace JalmeTra.Core.Licensing;

/// <summary>
/// Validates license keys offline using a checksum.
/// Trial expiration is checked separately by LicenseManager.
/// </summary>
public class LicenseValidator
{
    private readonly string _productPrefix;
    private const string ValidChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const string Base36Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    public LicenseValidator() : this(ProductConfigurations.WordPerfect.LicensePrefix)
    {
    }

    public LicenseValidator(string productPrefix)
    {
        _productPrefix = productPrefix;
    }

    /// <summary>
    /// Converts an integer to a base36 string.
    /// </summary>
    private static string ToBase36(int value)
    {
        // Zero needs its own case because the loop would produce an empty string. Example: 1295 =
        // 35*36 + 35 gives "ZZ".
        if (value == 0) return "0";
        var result = "";
        value = Math.Abs(value);
        while (value > 0)
        {
            result = Base36Chars[value % 36] + result;
            value /= 36;
        }
        return result;
    }

    /// <summary>
    /// Validates a license key offline.
    /// </summary>
    public LicenseValidationResult Validate(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return LicenseValidationResult.Invalid("License key is required.");

        // Checksums and comparisons use this form, and Valid returns it as the normalized key.
        var key = licenseKey.Trim().ToUpperInvariant().Replace(" ", "");

        // Key format: XXXX-XXXX-XXXX-XXXX
        var parts = key.Split('-');
        // Exactly three hyphens are required. The prefix test that follows runs before the length
        // check, so a wrong first group reports "Invalid product code." whatever its length.
        if (parts.Length != 4)
            return LicenseValidationResult.Invalid("Invalid key format. Expected: XXXX-XXXX-XXXX-XXXX");

        // Validate product prefix
        if (parts[0] != _productPrefix)
            return LicenseValidationResult.Invalid("Invalid product code.");

        // Validate each part is 4 chars
        foreach (var p in parts)
        {
            if (p.Length != 4)
                return LicenseValidationResult.Invalid("Invalid key format.");
        }

        // Validate alphanumeric parts 1, 2 and base36 part 3
        for (var i = 1; i < 3; i++)
        {
            foreach (var c in parts[i])
            {
                // Parts 1 and 2 accept a ValidChars character or anything char.IsDigit accepts.
                if (!ValidChars.Contains(c) && !char.IsDigit(c))
                    return LicenseValidationResult.Invalid("Invalid characters in key.");
            }
        }

        // Part 3 is base36 so it can have digits and A-Z
        foreach (var c in parts[3])
        {
            if (!Base36Chars.Contains(c))
                return LicenseValidationResult.Invalid("Invalid characters in key.");
        }

        // Verify checksum matches expected product
        var expectedChecksum = GenerateChecksum(parts[0], parts[1], parts[2]);
        // Ordinal comparison. It works because the key was uppercased and Base36Chars holds only
        // uppercase letters.
        if (parts[3] != expectedChecksum)
            return LicenseValidationResult.Invalid("Invalid license key.");

        // License key is valid
        return LicenseValidationResult.Valid(key);
    }

    /// <summary>
    /// Generates checksum for license key.
    /// </summary>
    private string GenerateChecksum(string p1, string p2, string p3)
    {
        var data = p1 + p2 + p3;
        var hash = 0;
        for (var i = 0; i < data.Length; i++)
        {
            // Equivalent to hash * 31 + character, wrapping in unchecked int arithmetic.
            hash = ((hash << 5) - hash + data[i]) | 0;
        }
        // An int gives at most 6 base36 digits. Padding to 4 and keeping the first 4 keeps the
        // leading digits: "ZZ" becomes "00ZZ", and "1A2B3C" becomes "1A2B".
        var result = ToBase36(hash).PadLeft(4, '0');
        // Truncate to exactly 4 characters to fit key format
        return result.Substring(0, 4);
    }

}

/// <summary>
/// Result of license validation.
/// </summary>
public class LicenseValidationResult
{
    public bool IsValid { get; private init; }
    public string? ErrorMessage { get; private init; }
    public string? NormalizedKey { get; private init; }

    public static LicenseValidationResult Valid(string normalizedKey) =>
        new() { IsValid = true, NormalizedKey = normalizedKey };

    public static LicenseValidationResult Invalid(string message) =>
        new() { IsValid = false, ErrorMessage = message };
}
