/*
 * Builds the status-line text for a conversion run. ForCurrentFormat picks a format name from the
 * number of formats finished on the current file and passes it to ForPass. ForPass adds an "i of
 * n" counter and turns the free-form activity message into a fixed phrase through keyword matching
 * in DescribeActivity.
 */
namespace JalmeTra.Core.Conversion;

using System;
using System.Collections.Generic;

/// <summary>User-facing live progress lines shown during and after a conversion run.</summary>
public static class ConversionLiveStatus
{
    /// <summary>Idle state before or between conversion runs.</summary>
    public const string Idle = "Ready";

    /// <summary>
    /// Counts below 1 are treated as 1. For example, 0 gives "Starting conversion…" and 3 gives
    /// "Starting conversion (3 formats)…".
    /// </summary>
    public static string Starting(int formatCount)
    {
        var n = Math.Max(1, formatCount);
        return n <= 1
            ? "Starting conversion…"
            : $"Starting conversion ({n} formats)…";
    }

    public static string ForPass(string formatName, int formatIndex1Based, int formatCount, string activityMessage)
    {
        var name = string.IsNullOrWhiteSpace(formatName) ? "output" : formatName.Trim();
        var total = Math.Max(1, formatCount);
        // Out-of-range indexes are pulled into range; index 5 with 3 formats shows "3 of 3".
        var index = Math.Clamp(formatIndex1Based, 1, total);
        var detail = DescribeActivity(activityMessage, name);
        // A single-format run shows no counter.
        if (total <= 1)
            return detail;
        return $"{detail} ({index} of {total} formats)";
    }

    public static string ForCurrentFormat(IReadOnlyList<string>? formatNames, int formatsCompletedOnCurrentFile, string activityMessage)
    {
        if (formatNames == null || formatNames.Count == 0)
            return ForPass("output", 1, 1, activityMessage);

        if (formatNames.Count == 1)
            return ForPass(formatNames[0], 1, 1, activityMessage);

        // The completed count serves as a zero-based index. For example, 1 of 3 completed selects
        // formatNames[1] and shows "2 of 3". Out-of-range counts fall back to the first name.
        if (formatsCompletedOnCurrentFile >= 0 && formatsCompletedOnCurrentFile < formatNames.Count)
            return ForPass(formatNames[formatsCompletedOnCurrentFile], formatsCompletedOnCurrentFile + 1, formatNames.Count, activityMessage);

        return ForPass(formatNames[0], 1, formatNames.Count, activityMessage);
    }

    public static string PackingArchives() => "Packing converted archives now";

    public static string ExtractingMetadata() => "Extracting metadata…";

    public static string Completed(int successCount) => $"Completed: {successCount} files converted";

    public static string Cancelled() => "Conversion cancelled";

    public static string Failed() => "Conversion failed";

    /// <summary>
    /// The first matching keyword wins. "Failed to extract metadata" therefore shows the metadata
    /// line, not "Conversion failed". A null or blank message gives the default converting line.
    /// </summary>
    private static string DescribeActivity(string activityMessage, string formatName)
    {
        var a = activityMessage?.Trim() ?? "";
        if (a.Length == 0)
            return "Converting " + formatName + " files now";

        if (Contains(a, "extract") || Contains(a, "metadata"))
            return ExtractingMetadata();
        if (Contains(a, "prepar"))
            return "Preparing " + formatName + " files now";
        if (Contains(a, "cancel"))
            return "Cancelling conversion…";
        if (Contains(a, "archiv") || Contains(a, "zip"))
            return PackingArchives();
        if (Contains(a, "skip"))
            return "Skipping files that cannot convert to " + formatName;
        if (Contains(a, "fail") || Contains(a, "error"))
            return Failed();

        return "Converting " + formatName + " files now";
    }

    private static bool Contains(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
