/*
 * Turns conversion progress into localized status-bar text. ForPass clamps the format counts and
 * maps a free-form activity message to a fixed status phrase by keyword. It adds an "n of m"
 * wrapper only when more than one format is being produced.
 */
using System.Globalization;

namespace JalmeTra.App.Localization;

public static class LiveStatus
{
    public static string Starting(int formatCount)
    {
        // A formatCount of zero or below counts as one, so it yields the plain starting message
        // instead of "0 formats".
        var count = Math.Max(1, formatCount);
        if (count <= 1)
            return Strings.Status_Starting;
        return string.Format(CultureInfo.CurrentCulture, Strings.Status_StartingFormatsFormat, count);
    }

    /// <summary>
    /// User-facing status line for one conversion pass (worker stdout may supply a hint).
    /// </summary>
    public static string ForPass(
        string formatName,
        int formatIndex1Based,
        int formatCount,
        string? activityMessage)
    {
        var name = string.IsNullOrWhiteSpace(formatName) ? "output" : formatName.Trim();
        var total = Math.Max(1, formatCount);
        // An out-of-range index is pulled into 1..total. For example, index 5 with 3 formats shows
        // 3 of 3, and index 0 shows 1 of 3.
        var index = Math.Clamp(formatIndex1Based, 1, total);
        var action = DescribeActivity(activityMessage, name);

        // A single-format run shows only the activity phrase, with no pass counter.
        if (total <= 1)
            return action;

        return string.Format(
            CultureInfo.CurrentCulture,
            Strings.Status_ConvertingFormatPassFormat,
            action,
            index,
            total);
    }

    public static string ExtractingMetadata() => Strings.Status_ExtractingMetadata;

    public static string Completed(int successCount) =>
        string.Format(CultureInfo.CurrentCulture, Strings.Status_CompletedFormat, successCount);

    public static string Cancelled() => Strings.Status_Cancelled;

    public static string Failed() => Strings.Status_Failed;

    /// <summary>
    /// Keyword tests run in order and the first match wins. "Failed to prepare" matches "prepar"
    /// before "fail" and so reads as Preparing. "Extracting zip" matches "extract" first and so
    /// reads as metadata extraction.
    /// </summary>
    private static string DescribeActivity(string? activityMessage, string formatName)
    {
        var raw = activityMessage?.Trim() ?? "";
        if (raw.Length == 0)
            return string.Format(CultureInfo.CurrentCulture, Strings.Status_ConvertingFormatNowFormat, formatName);

        if (Contains(raw, "extract") || Contains(raw, "metadata"))
            return ExtractingMetadata();

        if (Contains(raw, "prepar"))
            return string.Format(CultureInfo.CurrentCulture, Strings.Status_PreparingFormatNowFormat, formatName);

        if (Contains(raw, "cancel"))
            return Strings.Status_Cancelling;

        if (Contains(raw, "archiv") || Contains(raw, "zip"))
            return Strings.Status_PackingArchives;

        if (Contains(raw, "skip"))
            return string.Format(CultureInfo.CurrentCulture, Strings.Status_SkippingFormatFormat, formatName);

        if (Contains(raw, "fail") || Contains(raw, "error"))
            return Failed();

        // Unrecognized text falls back to the same generic converting phrase used for an empty
        // message.
        return string.Format(CultureInfo.CurrentCulture, Strings.Status_ConvertingFormatNowFormat, formatName);
    }

    private static bool Contains(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
