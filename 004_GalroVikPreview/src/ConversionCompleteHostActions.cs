using System.Threading.Tasks;
using System.Windows;
using GalroVik.Preview.Localization;

namespace GalroVik.Preview;

/// <summary>
/// Optional commands from the host app shown from the post-conversion complete dialog.
/// Populated from the wizard / preview window in Converter7.
/// </summary>
public sealed class ConversionCompleteHostActions
{
    /// <summary>
    /// Return to the converter wizard for another batch without opening the library.
    /// </summary>
    public System.Action? LeaveReview { get; init; }

    /// <summary>
    /// Null means the host offers no open-folder command for this dialog.
    /// </summary>
    public System.Action? ViewOutputFolder { get; init; }

    public System.Action? SavePdfReport { get; init; }

    public System.Action? SaveCsv { get; init; }

    public System.Action? ViewLog { get; init; }

    /// <summary>
    /// Receives the dialog window as owner; the returned bool reports whether the purchase went
    /// through.
    /// </summary>
    public System.Func<Window, Task<bool>>? BuyPlusAsync { get; init; }

    /// <summary>
    /// Synchronous key entry against the given owner window; true reports a key was accepted.
    /// </summary>
    public System.Func<Window, bool>? EnterPlusKey { get; init; }

    /// <summary>
    /// Optional path to a local promo clip; null leaves no video to play.
    /// </summary>
    public string? PlusPromoVideoPath { get; init; }

    /// <summary>Localized line under the welcome copy (e.g. trial granted after conversion); empty hides.</summary>
    public string? TrialBannerText { get; init; }

    /// <summary>Opens the Buy Now page in the default browser (no full-page license dialog).</summary>
    public System.Action<Window>? BuyStandardLicense { get; init; }

    /// <summary>Async purchase check; when set, preferred over <see cref="BuyStandardLicense"/> for Standard.</summary>
    public System.Func<Window, Task<bool>>? BuyStandardLicenseAsync { get; init; }

    /// <summary>
    /// Standard-tier key entry, parented to the given window; unlike the Plus variant it returns no
    /// result.
    /// </summary>
    public System.Action<Window>? EnterStandardLicenseKey { get; init; }

    /// <summary>Optional label for the Standard buy control (e.g. price from backend).</summary>
    public string? StandardBuyButtonText { get; init; }

    /// <summary>Optional substituted price token (e.g. <c>$12</c>) for localized CTA strings; empty uses strings without a price.</summary>
    public string? PlusPriceDisplay { get; init; } = "$29.95";

    /// <summary>Marketing URL for "Learn more" (no embedded buy dialog). Defaults to the Conversion Library page.</summary>
    public string? PlusMarketingUrl { get; init; } = "https://vendor.example/conversion-library";

    /// <summary>
    /// Resolves Buy / Enter key row for the current license tier. Called when the page opens and after
    /// Plus activation completes.
    /// </summary>
    public System.Func<PurchaseCtaState>? GetPurchaseCtas { get; init; }

    /// <summary>When true, hide Standard and Plus rows in the purchase offers panel (entitled user).</summary>
    public System.Func<bool>? HideUnentitledLibraryMarketing { get; init; }

    /// <summary>When true, show the Skip button under the offers card (unentitled user before purchase).</summary>
    public System.Func<bool>? ShowHideOffersButton { get; init; }

    /// <summary>Called from the Skip button to close the offers dropdown and return to the completion summary.</summary>
    public System.Action? HideOffers { get; init; }
}

/// <summary>
/// One snapshot of the purchase row, produced by GetPurchaseCtas; the defaults fall back to
/// localized strings.
/// </summary>
public sealed class PurchaseCtaState
{
    /// <summary>When false, show the Plus row only (e.g. Standard edition).</summary>
    public bool ShowStandard { get; init; }

    /// <summary>
    /// When false, show the Standard row only (no Plus marketing). Use for three offer states
    /// (no Standard, Standard unlocked, Plus unlocked) if the host supplies distinct labels.
    /// </summary>
    public bool ShowPlus { get; init; }

    /// <summary>
    /// Defaults read LibraryStrings when the snapshot is built, so they follow the UI language
    /// active at that moment.
    /// </summary>
    public string StandardButtonText { get; init; } = LibraryStrings.Complete_PurchaseStandard;

    public string PlusButtonText { get; init; } = LibraryStrings.Complete_PurchasePlus;

    /// <summary>
    /// Empty by default, unlike PlusPriceDisplay on the host actions, so a snapshot carries no
    /// price unless the host sets one.
    /// </summary>
    public string PlusPriceDisplay { get; init; } = "";

    public string EnterKeyButtonText { get; init; } = LibraryStrings.Complete_EnterKey;

    /// <summary>Localized trial banner; empty string hides the banner for this snapshot.</summary>
    public string? TrialBannerText { get; init; }
}
