using System.Globalization;
using System.Resources;

namespace JalmeTra.Core.Localization;

/// <summary>
/// Core-assembly localization lookup. Resolves the user-facing error strings that
/// are raised inside JalmeTra.Core from the embedded CoreStrings resources,
/// using <see cref="CultureInfo.CurrentUICulture"/> so it observes the UI language
/// selected by the host.
/// </summary>
internal static class CoreStrings
{
    /// <summary>
    /// The base name must match the namespace-qualified name of the embedded CoreStrings resources.
    /// </summary>
    private static readonly ResourceManager ResourceManager =
        new("JalmeTra.Core.Localization.CoreStrings", typeof(CoreStrings).Assembly);

    // ===== Stable-status messages (no runtime args) - matched exactly by IsUserFacing. =====

    public static string NotANotebook => Get(nameof(NotANotebook));
    public static string NotebookNoRecords => Get(nameof(NotebookNoRecords));
    public static string NotebookInputRequired => Get(nameof(NotebookInputRequired));
    public static string DataPerfectOpenStr => Get(nameof(DataPerfectOpenStr));
    public static string DataPerfectEndedEarly => Get(nameof(DataPerfectEndedEarly));
    public static string DataPerfectInputRequired => Get(nameof(DataPerfectInputRequired));
    public static string WorkbookNoCells => Get(nameof(WorkbookNoCells));
    public static string DatabaseNoRecords => Get(nameof(DatabaseNoRecords));
    public static string SqliteSpreadsheetsOnly => Get(nameof(SqliteSpreadsheetsOnly));

    // ===== Parameterized "not found" messages - format with the offending path. IsUserFacing
    //       matches them by their constant static prefix. =====

    public static string NotebookInputNotFoundFormat => Get(nameof(NotebookInputNotFound));
    /// <summary>
    /// The keys come from nameof on the formatting methods, so renaming NotebookInputNotFound or
    /// DataPerfectInputNotFound changes the resource key looked up.
    /// </summary>
    public static string DataPerfectInputNotFoundFormat => Get(nameof(DataPerfectInputNotFound));

    /// <summary>Formats the localized "input file not found" message for the offending path.</summary>
    public static string NotebookInputNotFound(string path) =>
        string.Format(CultureInfo.CurrentUICulture, NotebookInputNotFoundFormat, path);

    /// <summary>Formats the localized DataPerfect "input file not found" message for the offending path.</summary>
    public static string DataPerfectInputNotFound(string path) =>
        string.Format(CultureInfo.CurrentUICulture, DataPerfectInputNotFoundFormat, path);

    /// <summary>
    /// True when <paramref name="message"/> is a localizable converter message (one of the
    /// stable-status constants, or a parameterized "not found" whose constant prefix
    /// matches): i.e. the UI should show it directly as the status line rather than a
    /// generic read failure.
    /// </summary>
    public static bool IsUserFacing(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        // Each property is resolved under the current UI culture at call time. A message created
        // before a UI language change therefore no longer matches here.
        if (message == NotANotebook ||
            message == NotebookNoRecords ||
            message == NotebookInputRequired ||
            message == DataPerfectOpenStr ||
            message == DataPerfectEndedEarly ||
            message == DataPerfectInputRequired ||
            message == WorkbookNoCells ||
            message == DatabaseNoRecords ||
            message == SqliteSpreadsheetsOnly)
            return true;

        // Prefix matching is used because the path varies. Any message that begins with the
        // constant text matches, whatever follows it.
        return message.StartsWith(Prefix(NotebookInputNotFoundFormat), StringComparison.Ordinal) ||
               message.StartsWith(Prefix(DataPerfectInputNotFoundFormat), StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves <paramref name="name"/> for the current UI culture. Falls back to the
    /// invariant-culture string if the active culture has no entry, and to the
    /// key name itself as a last resort so a missing entry is visible rather than crashing.
    /// </summary>
    private static string Get(string name)
    {
        var value = ResourceManager.GetString(name, CultureInfo.CurrentUICulture);
        // An empty entry for the current culture counts as missing and falls back to the invariant
        // lookup.
        if (!string.IsNullOrEmpty(value))
            return value;

        return ResourceManager.GetString(name, CultureInfo.InvariantCulture) ?? name;
    }

    /// <summary>
    /// The constant text of a format (everything before the first "{0}") - the static
    /// prefix used to classify an exception message as a parameterized "not found".
    /// </summary>
    private static string Prefix(string format)
    {
        var index = format.IndexOf("{0}", StringComparison.Ordinal);
        // "File not found: {0}" yields "File not found: ". With no "{0}", or with "{0}" at the
        // very start, the whole format is returned.
        return index > 0 ? format[..index] : format;
    }
}
