namespace JalmeTra.Core.Conversion;

/// <summary>
/// A forced page break in a WP document, with the visible text that follows it.
/// <see cref="UnnumberedBlanksBefore" /> counts blanks between this break and the prior
/// break, and <see cref="LeadingHardReturns" /> counts hard returns preceding it.
/// </summary>
public sealed class WpdForcedBreak
{
    public required string FollowingTextNormalized { get; init; }
    public int UnnumberedBlanksBefore { get; init; }
    public int LeadingHardReturns { get; init; }
    /// <summary>
    /// A break with no visible text after it is treated as trailing, i.e. at the end of the
    /// document.
    /// </summary>
    public bool IsTrailing => string.IsNullOrEmpty(FollowingTextNormalized);

    /// <summary>True when this break begins a new section.</summary>
    public bool IsSectionStart { get; init; }

    /// <summary>True when this break is a hard page break.</summary>
    public bool IsHardPage { get; init; }

    /// <summary>Which kind of break this is.</summary>
    public WpdPageBreakKind BreakKind { get; init; }
}
