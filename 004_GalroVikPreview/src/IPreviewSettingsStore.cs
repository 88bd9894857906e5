using System;

namespace GalroVik.Preview;

/// <summary>
/// Abstraction over the preview UI settings persistence layer.
/// Two implementations are included:
/// <list type="bullet">
///   <item><see cref="JsonPreviewSettingsStore"/>: persists to LocalAppData as JSON.</item>
///   <item><see cref="InMemoryPreviewSettingsStore"/>: volatile, for tests or sandboxed previews.</item>
/// </list>
/// </summary>
public interface IPreviewSettingsStore
{
    /// <summary>
    /// The first four panel flags and SearchPanelDefaultOnApplied have no default body, so every
    /// store must implement them.
    /// </summary>
    bool ShowTreePanel { get; set; }
    bool ShowGraphPanel { get; set; }
    bool ShowReaderPanel { get; set; }
    bool ShowSearchPanel { get; set; }
    /// <summary>
    /// Default bodies return fixed values and drop writes, so a store that doesn't override these
    /// can't persist them.
    /// </summary>
    bool ShowNavPanel { get => false; set { } }
    bool SearchPanelDefaultOnApplied { get; set; }

    bool ShowLeftSidebar { get => true; set { } }
    bool ShowRightSidebar { get => true; set { } }
    bool RightSidebarDefaultOnApplied { get => false; set { } }
    bool TabsStacked { get => false; set { } }
    /// <summary>
    /// "Folder" matches the default used by both shipped stores.
    /// </summary>
    string LeftSidebarMode { get => "Folder"; set { } }
    string LastLibraryFolderPath { get => ""; set { } }
    bool LibraryOnboardingCompleted { get => false; set { } }
    bool AlwaysOpenLibraryAfterConvert { get => false; set { } }
    void Save();
}

/// <inheritdoc cref="IPreviewSettingsStore"/>
public sealed class InMemoryPreviewSettingsStore : IPreviewSettingsStore
{
    public bool ShowTreePanel { get; set; } = true;
    public bool ShowGraphPanel { get; set; } = true;
    public bool ShowReaderPanel { get; set; } = true;
    public bool ShowSearchPanel { get; set; } = true;
    public bool ShowNavPanel { get; set; } = false;
    public bool SearchPanelDefaultOnApplied { get; set; } = false;
    public bool ShowLeftSidebar { get; set; } = true;
    public bool ShowRightSidebar { get; set; } = true;
    public bool RightSidebarDefaultOnApplied { get; set; } = false;
    public bool TabsStacked { get; set; } = false;
    public string LeftSidebarMode { get; set; } = "Folder";
    public string LastLibraryFolderPath { get; set; } = "";
    public bool LibraryOnboardingCompleted { get; set; } = false;
    public bool AlwaysOpenLibraryAfterConvert { get; set; } = false;
    /// <summary>
    /// Values live only as long as this instance.
    /// </summary>
    public void Save() { /* no-op by design */ }
}

/// <summary>
/// Default <see cref="IViewerEntitlement"/> helpers. <see cref="FromLicense(Func{bool}, string)"/> delegates to a
/// caller-supplied predicate and message.
/// </summary>
public sealed class ViewerEntitlement : IViewerEntitlement
{
    /// <summary>
    /// Uses a fixed <paramref name="upgradeMessage"/>; <paramref name="isLicensed"/> is re-evaluated on each <see cref="IsEntitled"/> read.
    /// </summary>
    public static IViewerEntitlement FromLicense(Func<bool> isLicensed, string upgradeMessage)
        => new DelegatedEntitlement(isLicensed, () => upgradeMessage);

    /// <summary>
    /// Re-evaluates <paramref name="isLicensed"/> on each <see cref="IsEntitled"/> read.
    /// </summary>
    public static IViewerEntitlement FromLicense(Func<bool> isLicensed, Func<string> upgradeMessage)
        => new DelegatedEntitlement(isLicensed, upgradeMessage);

    /// <summary>
    /// Always unentitled; the message is returned as UpgradeMessage.
    /// </summary>
    public static IViewerEntitlement Denied(string message) => new ViewerEntitlement(false, message);

    private sealed class DelegatedEntitlement : IViewerEntitlement
    {
        public DelegatedEntitlement(Func<bool> isLicensed, Func<string> upgradeMessage)
        {
            _isLicensed = isLicensed;
            _upgradeMessage = upgradeMessage;
        }

        private readonly Func<bool> _isLicensed;
        private readonly Func<string> _upgradeMessage;

        /// <summary>
        /// No caching: the delegate runs on every read, so license changes show up at once.
        /// </summary>
        public bool IsEntitled => _isLicensed();

        public string UpgradeMessage => _upgradeMessage();
    }

    private ViewerEntitlement(bool entitled, string? message)
    {
        IsEntitled = entitled;
        // Null is allowed through, so AlwaysEntitled reports a null UpgradeMessage despite the
        // non-nullable type.
        UpgradeMessage = message!;
    }

    public bool IsEntitled { get; }

    public string UpgradeMessage { get; }

    /// <summary>
    /// Used when the host does not wire licensing: full features, no upsell copy.
    /// </summary>
    public static IViewerEntitlement AlwaysEntitled { get; } = new ViewerEntitlement(true, null);
}
