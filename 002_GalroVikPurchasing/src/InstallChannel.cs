namespace GalroVik.Purchasing;

/// <summary>The install channel named to the product API when a checkout session is created.</summary>
public static class InstallChannel
{
    public static string Current =>
        DistributionChannel.IsMicrosoftStoreIapPackage ? "msstore"
        : DistributionChannel.UsesExternalBrowserCheckout ? "web"
        : "direct";
}
