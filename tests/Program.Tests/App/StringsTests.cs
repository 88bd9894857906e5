/*
 * Checks the generated Strings resource class in two ways. The first test reflects over its public
 * static string properties and checks each one: it resolves to non-empty text through the
 * ResourceManager, it uses exactly as many distinct placeholder indices as the FormatArgs table
 * says its callers pass, and it formats without error when given that many arguments. The second
 * test pins the English text that LiveStatus.ForPass builds from those resources for a normal pass
 * and for a pass that skips files.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using JalmeTra.App.Localization;
using Xunit;

namespace Program.Tests.App;

public class StringsTests
{
    // How many arguments the app's callers pass to string.Format with each key; the other keys are shown as they are.
    private const string FormatArgs =
        "About_TrialFormat:2 About_VersionFormat:1 FileBrowser_FileCountMany:1 FileBrowser_FileCountOne:1 " +
        "Main_DateRangeFormat:2 Main_FilesFoundFormat:2 Main_FilesSelectedFormat:1 Main_FilesSelectedOfFormat:2 " +
        "Main_FormatNSelected:1 Main_FormatPassSuffixFormat:2 Main_MoreFileTypesFormat:1 Main_NoExtensionTypeFormat:1 " +
        "Main_OutputPlanFilesFormat:2 Main_OutputPlanTypedFormat:3 Main_RecentMetaFormat:2 Main_SourceFilesParenFormat:1 " +
        "Main_TotalConversionsFormat:1 Main_TrialBannerFormat:2 Main_UpdateBannerFormat:2 Msg_CheckoutErrorFormat:1 " +
        "Msg_ConfirmDeleteFormat:1 Msg_ConversionErrorFormat:1 Msg_DeletePresetFormat:1 Msg_MetadataExportedFormat:2 " +
        "Msg_NoValidDropFormat:1 Msg_OpenBrowserFormat:2 Msg_PlusCheckoutErrorFormat:1 Msg_TrialLimitFormat:2 " +
        "Onboarding_StepFormat:2 PlusUpsell_AddonPriceFormat:1 PlusUpsell_BundlePriceFormat:1 PlusUpsell_OpenPageFailedFormat:2 " +
        "Progress_FileConversionsFormat:3 Quick_ConvertingFilesFormat:2 Quick_FolderCountManyFormat:1 Quick_FolderCountOneFormat:1 " +
        "Quick_FolderScanByContentFormat:1 Quick_FolderSourceFoundManyFormat:2 Quick_FolderSourceFoundOneFormat:2 " +
        "Quick_ItemsSelectedFormat:1 Quick_ProgressFormat:4 Quick_TrialFormat:2 Status_CompletedFormat:1 " +
        "Status_ConversionSummary:4 Status_ConvertingFormatNowFormat:1 Status_ConvertingFormatPassFormat:3 " +
        "Status_ConvertingToFormat:1 Status_ExportingDataPerfectFormat:1 Status_FilesOfFormat:2 " +
        "Status_PreparingFormatNowFormat:1 Status_ScanningPathFormat:1 Status_SkippingFormatFormat:1 " +
        "Status_StartingFormatsFormat:1 Watch_DetectedManyFormat:1 Watch_LogConvertedFormat:2 Watch_LogConvertingFormat:2 " +
        "Watch_LogErrorFormat:1 Watch_LogExceptionFormat:1 Watch_LogFailedFormat:2 Watch_LogStartedFormat:1 Watch_WatchingFormat:1";

    [Fact]
    public void Every_key_resolves_with_the_placeholders_its_callers_pass()
    {
        var args = FormatArgs.Split(' ').Select(p => p.Split(':')).ToDictionary(p => p[0], p => int.Parse(p[1]));
        var keys = typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string)).ToList();
        // Pins the number of string keys, so adding or removing a resource string fails here until
        // this count and, for formatted keys, the table above are updated.
        Assert.Equal(207, keys.Count);
        foreach (var key in keys)
        {
            var value = (string)key.GetValue(null)!;
            // The lookup goes by the property's name, so a property whose resource entry is
            // missing or blank fails with that name as the message.
            Assert.False(string.IsNullOrEmpty(Strings.ResourceManager.GetString(key.Name)), key.Name);
            // Keys absent from the table get 0, so any placeholder in their text fails the next
            // assertion.
            var n = args.GetValueOrDefault(key.Name);
            // Counts distinct indices, not occurrences: "{0} of {1}, {0} left" counts 2, matching
            // a table entry of 2.
            Assert.True(n == Regex.Matches(value, @"\{(\d+)").Select(m => m.Groups[1].Value).Distinct().Count(), key.Name);
            // string.Format throws when an index is at or beyond the argument count, which the
            // count check alone misses: text using {0}, {1}, {2} and {4} counts 4 distinct indices
            // and matches Quick_ProgressFormat:4, but formatting it with four arguments throws on
            // {4}.
            _ = string.Format(value, Enumerable.Repeat<object>(1, n).ToArray());
        }
        // The synthetic root folders are told apart by name, so no real folder may carry it.
        Assert.All(new[] { Strings.Status_DroppedItems, Strings.Status_SelectedFiles }, s => Assert.Contains('<', s));
    }

    [Fact]
    public void Live_status_names_the_pass_from_the_resources()
    {
        // With a null last argument the text names the format and its place among the passes; with
        // a non-null one the expected text switches to the skipping message and does not show that
        // argument.
        Assert.Equal("Converting DOCX files now (2 of 3 formats)", LiveStatus.ForPass("DOCX", 2, 3, null));
        Assert.Equal("Skipping files that cannot convert to PDF", LiveStatus.ForPass("PDF", 1, 1, "skipped 2"));
    }
}
