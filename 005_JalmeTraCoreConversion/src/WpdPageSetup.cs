/*
 * Holds page layout in inches, with null for values the file did not give, and derives inner and
 * outer margins for facing pages.
 */
namespace JalmeTra.Core.Conversion;

public sealed class WpdPageSetup
{
    public const double WpUnitsPerInch = 1200.0;

    public double? PageWidthInches { get; init; }

    public double? PageHeightInches { get; init; }

    public double? LeftMarginInches { get; init; }

    public double? RightMarginInches { get; init; }

    public double? TopMarginInches { get; init; }

    public double? BottomMarginInches { get; init; }

    public bool TwoSided { get; init; }

    public double BindingWidthInches { get; init; }

    /// <summary>
    /// If binding exceeds 0.01 and the margins differ by at most 0.1, outer is their average and
    /// inner adds the binding: left 1.0, right 1.05 and binding 0.5 give 1.025 and 1.525. Otherwise
    /// margins differing by more than 0.02 give inner as the larger and outer as the smaller;
    /// anything else returns false with both zero.
    /// </summary>
    public bool TryGetFacingMargins(out double innerInches, out double outerInches)
    {
        innerInches = 0;
        outerInches = 0;

        if (!TwoSided || LeftMarginInches is not double left || RightMarginInches is not double right)
        {
            return false;
        }

        double delta = Math.Abs(left - right);
        if (BindingWidthInches > 0.01 && delta <= 0.1)
        {
            outerInches = (left + right) / 2.0;
            innerInches = outerInches + BindingWidthInches;
            return true;
        }

        if (delta > 0.02)
        {
            innerInches = Math.Max(left, right);
            outerInches = Math.Min(left, right);
            return true;
        }

        return false;
    }

    internal static double WpUnitsToInches(ushort wpUnits) => wpUnits / WpUnitsPerInch;
}
