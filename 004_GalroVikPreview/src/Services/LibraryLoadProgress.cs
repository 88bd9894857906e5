/*
 * Carries one snapshot of a session library load: phase, detail, optional percent and activity
 * message, and a milestone, with the phase turned into localized display text.
 */
using System;

namespace GalroVik.Preview.Services;

/// <summary>
/// 会话库加载进度：阶段、详情、可选百分比、活动说明与里程碑。
/// </summary>
internal sealed record LibraryLoadProgress(
    LibraryLoadPhase Phase,
    string Detail,
    double? Percent = null,
    string? ActivityMessage = null,
    LibraryLoadMilestone Milestone = LibraryLoadMilestone.None)
{
    /// <summary>The line the load activity log shows.</summary>
    public string? ActivityLine => ActivityMessage;

    /// <summary>
    /// Maps each of the five known phases to its localized label; any other value, such as an
    /// integer cast to the enum, throws ArgumentOutOfRangeException naming Phase.
    /// </summary>
    public string PhaseText =>
        Phase switch
        {
            LibraryLoadPhase.ScanningFolders => Localization.LibraryStrings.Load_PhaseScanningFolders,
            LibraryLoadPhase.PreparingIndex => Localization.LibraryStrings.Load_PhasePreparingIndex,
            LibraryLoadPhase.Indexing => Localization.LibraryStrings.Load_PhaseIndexing,
            LibraryLoadPhase.KnowledgeMap => Localization.LibraryStrings.Load_PhaseKnowledgeMap,
            LibraryLoadPhase.BuildingFileTree => Localization.LibraryStrings.Load_PhaseBuildingFileTree,
            _ => throw new ArgumentOutOfRangeException(nameof(Phase), Phase, null),
        };
}
