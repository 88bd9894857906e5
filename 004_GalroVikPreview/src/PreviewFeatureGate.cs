/*
 * Turns the host's entitlement into a viewer availability value, and into a message explaining why
 * the viewer cannot open. Both read the configured host options, so they throw until the library
 * has been configured.
 */
using GalroVik.Preview.Localization;

namespace GalroVik.Preview;

/// <summary>Whether the library viewer may open, from the host's entitlement.</summary>
public static class PreviewFeatureGate
{
    public static bool IsViewerAvailable => GetViewerAvailability() == ViewerAvailability.Available;

    /// <summary>
    /// Only the entitlement flag is consulted here, giving either Available or NotEntitled.
    /// </summary>
    public static ViewerAvailability GetViewerAvailability() =>
        PreviewBootstrap.Options.Entitlement.IsEntitled
            ? ViewerAvailability.Available
            : ViewerAvailability.NotEntitled;

    /// <summary>
    /// A non-empty upgrade message from the host replaces the library's default not-entitled text;
    /// an empty or null one does not.
    /// </summary>
    public static string GetUnavailableMessage() =>
        GetViewerAvailability() switch
        {
            ViewerAvailability.NotEntitled => PreviewBootstrap.Options.Entitlement.UpgradeMessage is { Length: > 0 } upgrade
                ? upgrade
                : LibraryStrings.Gate_NotEntitled,
            ViewerAvailability.DisabledInBuild => LibraryStrings.Gate_DisabledInBuild,
            ViewerAvailability.DisabledByPolicy => LibraryStrings.Gate_DisabledByPolicy,
            ViewerAvailability.DisabledByUser => LibraryStrings.Gate_DisabledByUser,
            _ => LibraryStrings.Gate_Unavailable,
        };
}
