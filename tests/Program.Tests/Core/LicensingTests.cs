/*
 * Exercises the trial and key activation rules of LicenseManager and PlusLicenseManager against a
 * WordPerfect product configuration. That configuration's StorageBaseName is unique to each test,
 * so counts persisted by one manager are read back by a second instance over the same storage, and
 * no other trial data is touched. The tests cover countdown and expiry, a corrupt trial file, the
 * accepted range of a remote trial limit, refused keys, and which conversion passes are charged.
 */
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Licensing;
using Xunit;

namespace Program.Tests.Core;

public class LicensingTests
{
    /// <summary>The WordPerfect product with storage of its own, so each test starts a fresh trial.</summary>
    private static ProductConfiguration FreshProduct()
    {
        // Every field but StorageBaseName is copied from the shared WordPerfect configuration.
        // TrialFileLimit is not set, so the tests read the limit from the manager instead of
        // assuming a number.
        var wp = ProductConfigurations.WordPerfect;
        return new ProductConfiguration
        {
            ProductId = wp.ProductId, DisplayName = wp.DisplayName, SourceFormatLabel = wp.SourceFormatLabel,
            InputExtensions = wp.InputExtensions, SupportedOutputFormats = wp.SupportedOutputFormats, OutputFamily = wp.OutputFamily,
            LicensePrefix = wp.LicensePrefix, PlusLicensePrefix = wp.PlusLicensePrefix, EulaResourceBaseName = wp.EulaResourceBaseName,
            StorageBaseName = "LicensingTest" + Guid.NewGuid().ToString("N")
        };
    }

    [Fact]
    public void Trial_counts_down_survives_a_restart_and_expires()
    {
        var product = FreshProduct();
        var manager = new LicenseManager(product);
        var fresh = manager.GetStatus();
        Assert.Equal(LicenseState.Trial, fresh.State);
        Assert.Equal(manager.TrialFileLimit, fresh.TrialFilesRemaining);

        // Four conversions are persisted. A second manager over the same storage must then see the
        // limit less 4 remaining, which shows that the count lives in storage and not in the
        // instance.
        manager.RecordConversions(4);
        var restarted = new LicenseManager(product);
        Assert.Equal(manager.TrialFileLimit - 4, restarted.GetStatus().TrialFilesRemaining);

        // Charging exactly the rest brings the used count up to the limit, so the state turns to
        // TrialExpired and CanConvert refuses. With a limit of 10, for example, that is 4 + 6 =
        // 10.
        restarted.RecordConversions(restarted.TrialFileLimit - 4);
        Assert.Equal(LicenseState.TrialExpired, restarted.GetStatus().State);
        Assert.False(restarted.CanConvert());
    }

    [Fact]
    public void Unreadable_trial_file_counts_as_a_trial_used_up()
    {
        var product = FreshProduct();
        // The test writes trial.json under the local application data folder named by
        // StorageBaseName. Content there that fails to parse must count as a used-up trial, not as
        // a fresh one.
        var trialFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product.StorageBaseName, "trial.json");
        Directory.CreateDirectory(Path.GetDirectoryName(trialFile)!);
        File.WriteAllText(trialFile, "not json");

        var status = new LicenseManager(product).GetStatus();
        Assert.Equal(LicenseState.TrialExpired, status.State);
        Assert.Equal(0, status.TrialFilesRemaining);
    }

    [Fact]
    public void Remote_trial_limit_is_taken_only_within_its_bounds()
    {
        var manager = new LicenseManager(FreshProduct());
        // 40 lies inside the accepted range and replaces the limit. 0 and 10001 lie outside it and
        // are ignored, so 40 stays in place.
        manager.ApplyRemoteTrialFileLimit(40);
        Assert.Equal(40, manager.TrialFileLimit);
        manager.ApplyRemoteTrialFileLimit(0);
        manager.ApplyRemoteTrialFileLimit(10001);
        Assert.Equal(40, manager.TrialFileLimit);
    }

    [Theory]
    [InlineData("WPDC-ABCD")]               // malformed
    [InlineData("LOTC-ABCD-EFGH-0000")]     // another product's prefix
    [InlineData("WPDC-ABCD-EFGH-0000")]     // wrong checksum
    public void Activate_refuses_a_bad_key_and_leaves_the_trial_as_it_was(string key)
    {
        var manager = new LicenseManager(FreshProduct());
        manager.RecordConversions(2);

        Assert.False(manager.Activate(key).Success);
        // The same key is tried on the Plus manager with the Plus prefix swapped in. For the LOTC
        // key the Replace changes nothing, so the Plus manager sees the foreign prefix too.
        Assert.False(new PlusLicenseManager(FreshProduct()).Activate(key.Replace("WPDC", "WPDP")).Success);
        // A refused key must neither reset nor expire the trial: the state stays Trial and the two
        // recorded files are still counted.
        var status = manager.GetStatus();
        Assert.Equal(LicenseState.Trial, status.State);
        Assert.Equal(2, status.TrialFilesUsed);
    }

    [Fact]
    public void Trial_is_charged_for_the_first_format_pass_only()
    {
        // Only a trial on its first format pass is charged, one file per success. Later passes and
        // licensed runs record zero.
        Assert.Equal(5, TrialPassAccounting.FilesToRecord(isTrial: true, isFirstPass: true, successCount: 5));
        Assert.Equal(0, TrialPassAccounting.FilesToRecord(isTrial: true, isFirstPass: false, successCount: 5));
        Assert.Equal(0, TrialPassAccounting.FilesToRecord(isTrial: false, isFirstPass: true, successCount: 5));
    }
}
