namespace GalroVik.Preview;

/// <summary>
/// Decides whether the hosting application is allowed to use the preview's optional
/// <b>Viewer</b> features.
/// </summary>
/// <remarks>
/// This interface intentionally carries only answers; <see cref="ViewerAvailability"/> carries
/// the structured reason when the viewer is disabled.
/// </remarks>
public interface IViewerEntitlement
{
    /// <summary>
    /// Whether the current user is entitled to the viewer features.
    /// </summary>
    bool IsEntitled { get; }

    /// <summary>
    /// Optional host-supplied guidance shown when the viewer should be described as
    /// unavailable.
    /// </summary>
    string? UpgradeMessage { get; }
}

/// <summary>
/// Outcomes for a search under a trial: run and debit, run without debit, or block.
/// </summary>
internal enum SearchTrialDecision
{
    RunAndDebit,
    RunWithoutDebit,
    Block,
}

/// <summary>
/// Available is the only enabled state; the others carry the reason IViewerEntitlement leaves out.
/// </summary>
public enum ViewerAvailability
{
    Available,
    DisabledInBuild,
    DisabledByPolicy,
    DisabledByUser,
    NotEntitled,
}
