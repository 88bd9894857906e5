namespace GalroVik.Purchasing.Localization {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public static class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GalroVik.Purchasing.Localization.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture) ?? "Cancel";
            }
        }
        
        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture) ?? "Close";
            }
        }
        
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture) ?? "Error";
            }
        }
        
        public static string License_ActivatePlus {
            get {
                return ResourceManager.GetString("License_ActivatePlus", resourceCulture) ?? "License_ActivatePlus";
            }
        }
        
        public static string License_ActivateStandard {
            get {
                return ResourceManager.GetString("License_ActivateStandard", resourceCulture) ?? "License_ActivateStandard";
            }
        }
        
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture) ?? "No";
            }
        }
        
        public static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture) ?? "OK";
            }
        }
        
        public static string Purchase_ActivateLicense {
            get {
                return ResourceManager.GetString("Purchase_ActivateLicense", resourceCulture) ?? "Purchase_ActivateLicense";
            }
        }
        
        public static string Purchase_Activated {
            get {
                return ResourceManager.GetString("Purchase_Activated", resourceCulture) ?? "Purchase_Activated";
            }
        }
        
        public static string Purchase_Activating {
            get {
                return ResourceManager.GetString("Purchase_Activating", resourceCulture) ?? "Purchase_Activating";
            }
        }
        
        public static string Purchase_ActivationCancelled {
            get {
                return ResourceManager.GetString("Purchase_ActivationCancelled", resourceCulture) ?? "Purchase_ActivationCancelled";
            }
        }
        
        public static string Purchase_Applied {
            get {
                return ResourceManager.GetString("Purchase_Applied", resourceCulture) ?? "Purchase_Applied";
            }
        }
        
        public static string Purchase_BothActivated {
            get {
                return ResourceManager.GetString("Purchase_BothActivated", resourceCulture) ?? "Purchase_BothActivated";
            }
        }
        
        public static string Purchase_BothApplying {
            get {
                return ResourceManager.GetString("Purchase_BothApplying", resourceCulture) ?? "Purchase_BothApplying";
            }
        }
        
        public static string Purchase_BothKeysEmailNoticeFormat {
            get {
                return ResourceManager.GetString("Purchase_BothKeysEmailNoticeFormat", resourceCulture) ?? "Purchase_BothKeysEmailNoticeFormat";
            }
        }
        
        public static string Purchase_CheckoutCancelled {
            get {
                return ResourceManager.GetString("Purchase_CheckoutCancelled", resourceCulture) ?? "Purchase_CheckoutCancelled";
            }
        }
        
        public static string Purchase_CheckoutFallbackFormat {
            get {
                return ResourceManager.GetString("Purchase_CheckoutFallbackFormat", resourceCulture) ?? "Purchase_CheckoutFallbackFormat";
            }
        }
        
        public static string Purchase_CheckoutOpened {
            get {
                return ResourceManager.GetString("Purchase_CheckoutOpened", resourceCulture) ?? "Purchase_CheckoutOpened";
            }
        }
        
        public static string Purchase_CheckoutUnavailable {
            get {
                return ResourceManager.GetString("Purchase_CheckoutUnavailable", resourceCulture) ?? "Purchase_CheckoutUnavailable";
            }
        }
        
        public static string Purchase_CompleteBelow {
            get {
                return ResourceManager.GetString("Purchase_CompleteBelow", resourceCulture) ?? "Purchase_CompleteBelow";
            }
        }
        
        public static string Purchase_CompleteHeading {
            get {
                return ResourceManager.GetString("Purchase_CompleteHeading", resourceCulture) ?? "Purchase_CompleteHeading";
            }
        }
        
        public static string Purchase_CompletePurchaseTitle {
            get {
                return ResourceManager.GetString("Purchase_CompletePurchaseTitle", resourceCulture) ?? "Purchase_CompletePurchaseTitle";
            }
        }
        
        public static string Purchase_CompleteTitle {
            get {
                return ResourceManager.GetString("Purchase_CompleteTitle", resourceCulture) ?? "Purchase_CompleteTitle";
            }
        }
        
        public static string Purchase_Connecting {
            get {
                return ResourceManager.GetString("Purchase_Connecting", resourceCulture) ?? "Purchase_Connecting";
            }
        }
        
        public static string Purchase_Continue {
            get {
                return ResourceManager.GetString("Purchase_Continue", resourceCulture) ?? "Purchase_Continue";
            }
        }
        
        public static string Purchase_Copied {
            get {
                return ResourceManager.GetString("Purchase_Copied", resourceCulture) ?? "Purchase_Copied";
            }
        }
        
        public static string Purchase_CopyBothKeys {
            get {
                return ResourceManager.GetString("Purchase_CopyBothKeys", resourceCulture) ?? "Purchase_CopyBothKeys";
            }
        }
        
        public static string Purchase_CopyFailed {
            get {
                return ResourceManager.GetString("Purchase_CopyFailed", resourceCulture) ?? "Purchase_CopyFailed";
            }
        }
        
        public static string Purchase_CopyKey {
            get {
                return ResourceManager.GetString("Purchase_CopyKey", resourceCulture) ?? "Purchase_CopyKey";
            }
        }
        
        public static string Purchase_CouldNotStartFormat {
            get {
                return ResourceManager.GetString("Purchase_CouldNotStartFormat", resourceCulture) ?? "Purchase_CouldNotStartFormat";
            }
        }
        
        public static string Purchase_EmailHint {
            get {
                return ResourceManager.GetString("Purchase_EmailHint", resourceCulture) ?? "Purchase_EmailHint";
            }
        }
        
        public static string Purchase_IHaveKey {
            get {
                return ResourceManager.GetString("Purchase_IHaveKey", resourceCulture) ?? "Purchase_IHaveKey";
            }
        }
        
        public static string Purchase_KeyActivatedPlaceholder {
            get {
                return ResourceManager.GetString("Purchase_KeyActivatedPlaceholder", resourceCulture) ?? "Purchase_KeyActivatedPlaceholder";
            }
        }
        
        public static string Purchase_KeyEmailNoticeFormat {
            get {
                return ResourceManager.GetString("Purchase_KeyEmailNoticeFormat", resourceCulture) ?? "Purchase_KeyEmailNoticeFormat";
            }
        }
        
        public static string Purchase_KeyFailed {
            get {
                return ResourceManager.GetString("Purchase_KeyFailed", resourceCulture) ?? "Purchase_KeyFailed";
            }
        }
        
        public static string Purchase_LabelWithPriceFormat {
            get {
                return ResourceManager.GetString("Purchase_LabelWithPriceFormat", resourceCulture) ?? "Purchase_LabelWithPriceFormat";
            }
        }
        
        public static string Purchase_Loading {
            get {
                return ResourceManager.GetString("Purchase_Loading", resourceCulture) ?? "Purchase_Loading";
            }
        }
        
        public static string Purchase_NotApplied {
            get {
                return ResourceManager.GetString("Purchase_NotApplied", resourceCulture) ?? "Purchase_NotApplied";
            }
        }
        
        public static string Purchase_OpenCheckoutAgain {
            get {
                return ResourceManager.GetString("Purchase_OpenCheckoutAgain", resourceCulture) ?? "Purchase_OpenCheckoutAgain";
            }
        }
        
        public static string Purchase_OpenPaymentLink {
            get {
                return ResourceManager.GetString("Purchase_OpenPaymentLink", resourceCulture) ?? "Purchase_OpenPaymentLink";
            }
        }
        
        public static string Purchase_PageLoadFailedFormat {
            get {
                return ResourceManager.GetString("Purchase_PageLoadFailedFormat", resourceCulture) ?? "Purchase_PageLoadFailedFormat";
            }
        }
        
        public static string Purchase_PaidPasteHint {
            get {
                return ResourceManager.GetString("Purchase_PaidPasteHint", resourceCulture) ?? "Purchase_PaidPasteHint";
            }
        }
        
        public static string Purchase_PasteKeyHint {
            get {
                return ResourceManager.GetString("Purchase_PasteKeyHint", resourceCulture) ?? "Purchase_PasteKeyHint";
            }
        }
        
        public static string Purchase_PasteKeyShort {
            get {
                return ResourceManager.GetString("Purchase_PasteKeyShort", resourceCulture) ?? "Purchase_PasteKeyShort";
            }
        }
        
        public static string Purchase_PaymentActivateToFinish {
            get {
                return ResourceManager.GetString("Purchase_PaymentActivateToFinish", resourceCulture) ?? "Purchase_PaymentActivateToFinish";
            }
        }
        
        public static string Purchase_PaymentActivating {
            get {
                return ResourceManager.GetString("Purchase_PaymentActivating", resourceCulture) ?? "Purchase_PaymentActivating";
            }
        }
        
        public static string Purchase_PaymentCompletedEnterKey {
            get {
                return ResourceManager.GetString("Purchase_PaymentCompletedEnterKey", resourceCulture) ?? "Purchase_PaymentCompletedEnterKey";
            }
        }
        
        public static string Purchase_PaymentFinishing {
            get {
                return ResourceManager.GetString("Purchase_PaymentFinishing", resourceCulture) ?? "Purchase_PaymentFinishing";
            }
        }
        
        public static string Purchase_PaymentReceived {
            get {
                return ResourceManager.GetString("Purchase_PaymentReceived", resourceCulture) ?? "Purchase_PaymentReceived";
            }
        }
        
        public static string Purchase_PlusAddon {
            get {
                return ResourceManager.GetString("Purchase_PlusAddon", resourceCulture) ?? "Purchase_PlusAddon";
            }
        }
        
        public static string Purchase_PlusApplying {
            get {
                return ResourceManager.GetString("Purchase_PlusApplying", resourceCulture) ?? "Purchase_PlusApplying";
            }
        }
        
        public static string Purchase_PlusKeyEmailNoticeFormat {
            get {
                return ResourceManager.GetString("Purchase_PlusKeyEmailNoticeFormat", resourceCulture) ?? "Purchase_PlusKeyEmailNoticeFormat";
            }
        }
        
        public static string Purchase_PlusLibrary {
            get {
                return ResourceManager.GetString("Purchase_PlusLibrary", resourceCulture) ?? "Purchase_PlusLibrary";
            }
        }
        
        public static string Purchase_ProcessingFormat {
            get {
                return ResourceManager.GetString("Purchase_ProcessingFormat", resourceCulture) ?? "Purchase_ProcessingFormat";
            }
        }
        
        public static string Purchase_PurchasePlus {
            get {
                return ResourceManager.GetString("Purchase_PurchasePlus", resourceCulture) ?? "Purchase_PurchasePlus";
            }
        }
        
        public static string Purchase_PurchasePlusAddon {
            get {
                return ResourceManager.GetString("Purchase_PurchasePlusAddon", resourceCulture) ?? "Purchase_PurchasePlusAddon";
            }
        }
        
        public static string Purchase_PurchasePlusAddonPriceFormat {
            get {
                return ResourceManager.GetString("Purchase_PurchasePlusAddonPriceFormat", resourceCulture) ?? "Purchase_PurchasePlusAddonPriceFormat";
            }
        }
        
        public static string Purchase_PurchasePlusPriceFormat {
            get {
                return ResourceManager.GetString("Purchase_PurchasePlusPriceFormat", resourceCulture) ?? "Purchase_PurchasePlusPriceFormat";
            }
        }
        
        public static string Purchase_PurchaseStandard {
            get {
                return ResourceManager.GetString("Purchase_PurchaseStandard", resourceCulture) ?? "Purchase_PurchaseStandard";
            }
        }
        
        public static string Purchase_PurchaseStandardPriceFormat {
            get {
                return ResourceManager.GetString("Purchase_PurchaseStandardPriceFormat", resourceCulture) ?? "Purchase_PurchaseStandardPriceFormat";
            }
        }
        
        public static string Purchase_PurchaseTitle {
            get {
                return ResourceManager.GetString("Purchase_PurchaseTitle", resourceCulture) ?? "Purchase_PurchaseTitle";
            }
        }
        
        public static string Purchase_SecureCheckoutLoaded {
            get {
                return ResourceManager.GetString("Purchase_SecureCheckoutLoaded", resourceCulture) ?? "Purchase_SecureCheckoutLoaded";
            }
        }
        
        public static string Purchase_StandardConverter {
            get {
                return ResourceManager.GetString("Purchase_StandardConverter", resourceCulture) ?? "Purchase_StandardConverter";
            }
        }
        
        public static string Purchase_StillWaiting {
            get {
                return ResourceManager.GetString("Purchase_StillWaiting", resourceCulture) ?? "Purchase_StillWaiting";
            }
        }
        
        public static string Purchase_StillWaitingBody {
            get {
                return ResourceManager.GetString("Purchase_StillWaitingBody", resourceCulture) ?? "Purchase_StillWaitingBody";
            }
        }
        
        public static string Purchase_StoreNotInit {
            get {
                return ResourceManager.GetString("Purchase_StoreNotInit", resourceCulture) ?? "Purchase_StoreNotInit";
            }
        }
        
        public static string Purchase_Title {
            get {
                return ResourceManager.GetString("Purchase_Title", resourceCulture) ?? "Purchase_Title";
            }
        }
        
        public static string Purchase_UnableOpenBrowserFormat {
            get {
                return ResourceManager.GetString("Purchase_UnableOpenBrowserFormat", resourceCulture) ?? "Purchase_UnableOpenBrowserFormat";
            }
        }
        
        public static string Purchase_UpgradeStore {
            get {
                return ResourceManager.GetString("Purchase_UpgradeStore", resourceCulture) ?? "Purchase_UpgradeStore";
            }
        }
        
        public static string Purchase_UpgradeTitle {
            get {
                return ResourceManager.GetString("Purchase_UpgradeTitle", resourceCulture) ?? "Purchase_UpgradeTitle";
            }
        }
        
        public static string Purchase_WaitingPayment {
            get {
                return ResourceManager.GetString("Purchase_WaitingPayment", resourceCulture) ?? "Purchase_WaitingPayment";
            }
        }
        
        public static string Purchase_YourLicenseKey {
            get {
                return ResourceManager.GetString("Purchase_YourLicenseKey", resourceCulture) ?? "Purchase_YourLicenseKey";
            }
        }
        
        public static string Purchase_YourLicenseKeys {
            get {
                return ResourceManager.GetString("Purchase_YourLicenseKeys", resourceCulture) ?? "Purchase_YourLicenseKeys";
            }
        }
        
        public static string Purchase_YourPlusLicenseKey {
            get {
                return ResourceManager.GetString("Purchase_YourPlusLicenseKey", resourceCulture) ?? "Purchase_YourPlusLicenseKey";
            }
        }
        
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture) ?? "Yes";
            }
        }
        
        public static string LicenseUse_Step {
            get {
                return ResourceManager.GetString("LicenseUse_Step", resourceCulture) ?? "LicenseUse_Step";
            }
        }
        
        public static string LicenseUse_WhoFor {
            get {
                return ResourceManager.GetString("LicenseUse_WhoFor", resourceCulture) ?? "LicenseUse_WhoFor";
            }
        }
        
        public static string LicenseUse_ForMe {
            get {
                return ResourceManager.GetString("LicenseUse_ForMe", resourceCulture) ?? "LicenseUse_ForMe";
            }
        }
        
        public static string LicenseUse_ForMeSub {
            get {
                return ResourceManager.GetString("LicenseUse_ForMeSub", resourceCulture) ?? "LicenseUse_ForMeSub";
            }
        }
        
        public static string LicenseUse_ForWork {
            get {
                return ResourceManager.GetString("LicenseUse_ForWork", resourceCulture) ?? "LicenseUse_ForWork";
            }
        }
        
        public static string LicenseUse_ForWorkSub {
            get {
                return ResourceManager.GetString("LicenseUse_ForWorkSub", resourceCulture) ?? "LicenseUse_ForWorkSub";
            }
        }
        
        public static string LicenseUse_Secure {
            get {
                return ResourceManager.GetString("LicenseUse_Secure", resourceCulture) ?? "LicenseUse_Secure";
            }
        }
        
        public static string LicenseUse_ChooseStatus {
            get {
                return ResourceManager.GetString("LicenseUse_ChooseStatus", resourceCulture) ?? "LicenseUse_ChooseStatus";
            }
        }
        
        public static string LicenseUse_StandardTitle {
            get {
                return ResourceManager.GetString("LicenseUse_StandardTitle", resourceCulture) ?? "LicenseUse_StandardTitle";
            }
        }
        
        public static string LicenseUse_PlusTitle {
            get {
                return ResourceManager.GetString("LicenseUse_PlusTitle", resourceCulture) ?? "LicenseUse_PlusTitle";
            }
        }
        
        public static string LicenseUse_PlusBundleTitle {
            get {
                return ResourceManager.GetString("LicenseUse_PlusBundleTitle", resourceCulture) ?? "LicenseUse_PlusBundleTitle";
            }
        }
        
        public static string LicenseUse_PlusAddonTitle {
            get {
                return ResourceManager.GetString("LicenseUse_PlusAddonTitle", resourceCulture) ?? "LicenseUse_PlusAddonTitle";
            }
        }
        
        public static string LicenseUse_NotePersonal {
            get {
                return ResourceManager.GetString("LicenseUse_NotePersonal", resourceCulture) ?? "LicenseUse_NotePersonal";
            }
        }
        
        public static string LicenseUse_NotePersonalBundle {
            get {
                return ResourceManager.GetString("LicenseUse_NotePersonalBundle", resourceCulture) ?? "LicenseUse_NotePersonalBundle";
            }
        }
        
        public static string LicenseUse_NoteCommercial {
            get {
                return ResourceManager.GetString("LicenseUse_NoteCommercial", resourceCulture) ?? "LicenseUse_NoteCommercial";
            }
        }
        
        public static string LicenseUse_NoteCommercialBundle {
            get {
                return ResourceManager.GetString("LicenseUse_NoteCommercialBundle", resourceCulture) ?? "LicenseUse_NoteCommercialBundle";
            }
        }
        
        public static string LicenseUse_StandardPersonalBody {
            get {
                return ResourceManager.GetString("LicenseUse_StandardPersonalBody", resourceCulture) ?? "LicenseUse_StandardPersonalBody";
            }
        }
        
        public static string LicenseUse_StandardCommercialBody {
            get {
                return ResourceManager.GetString("LicenseUse_StandardCommercialBody", resourceCulture) ?? "LicenseUse_StandardCommercialBody";
            }
        }
        
        public static string LicenseUse_PlusPersonalBody {
            get {
                return ResourceManager.GetString("LicenseUse_PlusPersonalBody", resourceCulture) ?? "LicenseUse_PlusPersonalBody";
            }
        }
        
        public static string LicenseUse_PlusAddonPersonalBody {
            get {
                return ResourceManager.GetString("LicenseUse_PlusAddonPersonalBody", resourceCulture) ?? "LicenseUse_PlusAddonPersonalBody";
            }
        }
        
        public static string LicenseUse_PlusCommercialBody {
            get {
                return ResourceManager.GetString("LicenseUse_PlusCommercialBody", resourceCulture) ?? "LicenseUse_PlusCommercialBody";
            }
        }
        
        public static string LicenseUse_PlusAddonCommercialBody {
            get {
                return ResourceManager.GetString("LicenseUse_PlusAddonCommercialBody", resourceCulture) ?? "LicenseUse_PlusAddonCommercialBody";
            }
        }
    }
}
