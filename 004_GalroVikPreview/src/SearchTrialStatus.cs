using System;

namespace GalroVik.Preview;

/// <summary>Search trial quota snapshot; disabled when no trial limit is configured.</summary>
public readonly record struct SearchTrialStatus(bool Enabled, int Limit, int Used)
{
    /// <summary>
    /// Negative Used counts as 0 and the result never goes below 0; e.g. Limit 5, Used 7 gives 0.
    /// </summary>
    public int Remaining => Math.Max(0, Limit - Math.Max(0, Used));
}
