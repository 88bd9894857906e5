using Microsoft.Win32;
using JalmeTra.Core.Conversion;

namespace JalmeTra.Core.Licensing;

/// <summary>
/// Manages license state for the converter.
/// </summary>
public class LicenseManager
{
    private readonly string _registryKeyPath;
    private const string LicenseValueName = "LicenseKey";
    private readonly LicenseValidator _validator;
    private readonly ProductConfiguration _product;
    /// <summary>
    /// Null until a remote value is accepted. Once set, it stays for the lifetime of this instance.
    /// </summary>
    private int? _remoteTrialFileLimit;
    private TrialData? _trialData;
    /// <summary>
    /// Guards _trialData. GetTrialData takes the same lock from inside other locked blocks, which
    /// works because Monitor locks are reentrant on the same thread.
    /// </summary>
    private readonly object _trialDataLock = new();
    private ILicenseEntitlementSource? _entitlementSource;
    /// <summary>
    /// Written as "1" alongside the key on activation. Its presence without a valid key means the
    /// key was removed other than through Deactivate.
    /// </summary>
    private const string WasLicensedValueName = "WasLicensed";

    /// <summary>
    /// Per-machine trial conversion allowance. Falls back to the product default until
    /// a remote value has been applied via <see cref="ApplyRemoteTrialFileLimit"/>.
    /// </summary>
    public int TrialFileLimit => _remoteTrialFileLimit ?? _product.TrialFileLimit;

    public LicenseManager() : this(ProductConfigurations.WordPerfect)
    {
    }

    public LicenseManager(ProductConfiguration product)
    {
        _product = product;
        _validator = new LicenseValidator(product.LicensePrefix);
        // Opened under HKCU, so the key, the marker and this state are per Windows user.
        _registryKeyPath = @"SOFTWARE\" + product.StorageBaseName;
    }

    /// <summary>
    /// Applies a trial-file limit supplied by remote control. Out-of-range values are
    /// ignored so a bad or tampered remote value can never weaken or break the trial;
    /// the safe default (or a previously applied value) is preserved.
    /// </summary>
    public void ApplyRemoteTrialFileLimit(int limit)
    {
        // The accepted range is 1 to 10000 inclusive. Zero, negatives and larger values leave
        // TrialFileLimit unchanged.
        if (limit < 1 || limit > 10000)
            return;

        _remoteTrialFileLimit = limit;
    }

    /// <summary>
    /// Optional non-registry source of licensure (e.g. the Microsoft Store). When it
    /// reports licensed, the local/remote registry trial gate is bypassed because the
    /// source (a distribution entitlement) — not a manual key — authorizes the product.
    /// </summary>
    public void SetEntitlementSource(ILicenseEntitlementSource source)
    {
        _entitlementSource = source;
    }

    /// <summary>
    /// True when an external entitlement (Store) says the product is licensed.
    /// When this is true, the trial gate is bypassed entirely.
    /// </summary>
    private bool HasExternalEntitlement => _entitlementSource?.IsLicensed ?? false;

    /// <summary>
    /// Gets the current license status.
    /// </summary>
    public LicenseStatus GetStatus()
    {
        // A distribution entitlement (e.g. a Microsoft Store license) is a valid license
        // in its own right. Sideloaded builds are still authorized by their manual
        // LicenseKey through the validation below.
        if (HasExternalEntitlement)
            return new LicenseStatus
            {
                State = LicenseState.Licensed,
                TrialFilesUsed = 0,
                TrialFilesRemaining = 0
            };

        // Check for valid license key first
        var storedKey = GetStoredLicenseKey();
        if (!string.IsNullOrEmpty(storedKey))
        {
            var result = _validator.Validate(storedKey);
            if (result.IsValid)
            {
                return new LicenseStatus
                {
                    State = LicenseState.Licensed,
                    LicenseKey = result.NormalizedKey,
                    TrialFilesUsed = 0,
                    TrialFilesRemaining = 0
                };
            }
        }

        // Must run after the key check. It is reached only when no valid key is stored, so a
        // licensed user never loses the marker or has the trial reset here.
        RestoreTrialIfLicenseWasRemovedExternally();

        // Check trial status - by FILE COUNT, not days
        var trialData = GetTrialData();
        // Goes negative when more files were converted than the current limit allows. For example,
        // limit 10 after 12 files gives 10 - 12 = -2, which falls through to Expired with 0
        // remaining.
        var remainingFiles = TrialFileLimit - trialData.FilesConverted;

        if (remainingFiles > 0)
        {
            return new LicenseStatus
            {
                State = LicenseState.Trial,
                TrialFilesUsed = trialData.FilesConverted,
                TrialFilesRemaining = remainingFiles,
                TrialStartDate = trialData.TrialStartDate
            };
        }

        return new LicenseStatus
        {
            State = LicenseState.Expired,
            TrialFilesUsed = trialData.FilesConverted,
            TrialFilesRemaining = 0,
            TrialStartDate = trialData.TrialStartDate
        };
    }

    /// <summary>
    /// Records file conversions. Call after each successful export.
    /// </summary>
    public void RecordConversions(int fileCount)
    {
        // Don't consume trial when licensed through the Store
        if (HasExternalEntitlement)
            return;

        // Don't consume trial if licensed
        var storedKey = GetStoredLicenseKey();
        // A missing, unreadable or invalid stored key counts as unlicensed, so the trial is
        // charged.
        if (!string.IsNullOrEmpty(storedKey) && _validator.Validate(storedKey).IsValid)
            return;

        // Read-modify-write under the lock, so concurrent exports don't interleave on the cached
        // trial object.
        lock (_trialDataLock)
        {
            var trial = GetTrialData();
            trial.IncrementFileCount(fileCount);
            _trialData = trial;
        }
    }

    /// <summary>
    /// Sets the trial file count to a specific value (used in migration mode).
    /// </summary>
    public void SetTrialFilesUsed(int count)
    {
        lock (_trialDataLock)
        {
            var trial = GetTrialData();
            trial.SetFileCount(count);
            _trialData = trial;
        }
    }

    /// <summary>
    /// Checks if the user can convert files (has license or trial remaining).
    /// </summary>
    public bool CanConvert()
    {
        var status = GetStatus();
        // && binds tighter than ||, so this reads as Licensed, or Trial with files left. GetStatus
        // returns Trial only when remaining is above 0.
        return status.State == LicenseState.Licensed ||
               status.State == LicenseState.Trial && status.TrialFilesRemaining > 0;
    }

    /// <summary>
    /// Gets the number of remaining files before expiration.
    /// Returns -1 if licensed (unlimited).
    /// </summary>
    public int GetRemainingFiles()
    {
        var status = GetStatus();
        // -1 is a sentinel for unlimited. Callers must test for it before using the value as a
        // count.
        if (status.State == LicenseState.Licensed)
            return -1;

        return status.TrialFilesRemaining;
    }

    /// <summary>
    /// Activates a license key.
    /// </summary>
    public LicenseActivationResult Activate(string licenseKey)
    {
        var result = _validator.Validate(licenseKey);
        if (!result.IsValid)
        {
            return new LicenseActivationResult
            {
                Success = false,
                ErrorMessage = result.ErrorMessage
            };
        }

        // Stores the normalized form (trimmed, uppercased, spaces removed), not the text as typed.
        // NormalizedKey is always set when IsValid is true.
        StoreLicenseKey(result.NormalizedKey!);
        return new LicenseActivationResult
        {
            Success = true,
            LicenseKey = result.NormalizedKey
        };
    }

    /// <summary>
    /// Removes the license key and resets trial.
    /// </summary>
    public void Deactivate()
    {
        try
        {
            // Both the key and the marker are removed, so the restore path in GetStatus won't
            // reset the trial a second time.
            using var key = Registry.CurrentUser.OpenSubKey(_registryKeyPath, writable: true);
            key?.DeleteValue(LicenseValueName, throwOnMissingValue: false);
            key?.DeleteValue(WasLicensedValueName, throwOnMissingValue: false);
        }
        catch
        {
            // Registry access may fail
        }

        // Runs even when deleting the registry values failed.
        ResetTrial();
    }

    /// <summary>
    /// Resets the trial to start fresh.
    /// </summary>
    public void ResetTrial()
    {
        lock (_trialDataLock)
        {
            var trial = TrialData.CreateNew(_product);
            trial.Save();
            _trialData = trial;
        }
    }

    private void RestoreTrialIfLicenseWasRemovedExternally()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_registryKeyPath, writable: true);
            if (key is null)
                return;

            var wasLicensed = key.GetValue(WasLicensedValueName) as string;
            // Ordinal comparison against "1". Any other value, or a non-string value, is ignored.
            if (!string.Equals(wasLicensed, "1", StringComparison.Ordinal))
                return;

            // The marker is removed before the reset, so the trial is reset once per removal, not
            // on every status check.
            key.DeleteValue(WasLicensedValueName, throwOnMissingValue: false);
            ResetTrial();
        }
        catch
        {
            // Registry access may fail - trial will continue from existing state
        }
    }

    private TrialData GetTrialData()
    {
        lock (_trialDataLock)
        {
            if (_trialData is null)
            {
                // Loaded once per instance. Later changes to the stored trial are not seen until
                // ResetTrial replaces this object.
                _trialData = TrialData.Load(_product);
                if (_trialData is null)
                {
                    // No trial record exists - create new one (first run)
                    _trialData = TrialData.CreateNew(_product);
                    _trialData.Save();
                }
            }
            return _trialData;
        }
    }

    private string? GetStoredLicenseKey()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_registryKeyPath);
            // Null when the subkey or value is missing, when the value isn't a string, or when the
            // read throws. Callers treat all of these as unlicensed.
            return key?.GetValue(LicenseValueName) as string;
        }
        catch
        {
            return null;
        }
    }

    private void StoreLicenseKey(string licenseKey)
    {
        try
        {
            // CreateSubKey creates the path if missing and opens it writable.
            using var key = Registry.CurrentUser.CreateSubKey(_registryKeyPath);
            key.SetValue(LicenseValueName, licenseKey);
            // Written after the key. This marker drives RestoreTrialIfLicenseWasRemovedExternally.
            key.SetValue(WasLicensedValueName, "1");
        }
        catch
        {
            // Registry access may fail
        }
    }
}

/// <summary>
/// Represents the current license status.
/// </summary>
public class LicenseStatus
{
    public LicenseState State { get; init; }
    public string? LicenseKey { get; init; }
    public int TrialFilesUsed { get; init; }
    public int TrialFilesRemaining { get; init; }
    public DateTime? TrialStartDate { get; init; }

    /// <summary>
    /// Deprecated - use TrialFilesRemaining instead.
    /// </summary>
    [Obsolete("Use TrialFilesRemaining instead. Trial is now based on file count, not days.")]
    public int TrialDaysRemaining => 0;

    /// <summary>
    /// Trial status is produced only with files remaining, so this agrees with CanConvert.
    /// </summary>
    public bool IsActive => State == LicenseState.Licensed || State == LicenseState.Trial;
}

/// <summary>
/// Result of a license activation attempt.
/// </summary>
public class LicenseActivationResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string? LicenseKey { get; init; }
}
