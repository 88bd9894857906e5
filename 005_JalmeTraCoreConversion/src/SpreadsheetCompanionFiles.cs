namespace JalmeTra.Core.Conversion;

/// <summary>
/// Some spreadsheet formats store formatting separately from the cell values. Lotus 1-2-3
/// era sheets keep it in <c>.fmt</c> / <c>.fm3</c> (and <c>.all</c>) files next to the
/// primary file, so we copy them alongside the primary file into the conversion job folder
/// under the same base name (e.g. <c>Budget.fmt</c>, so <c>Budget.wks</c> keeps its formatting).
/// </summary>
public static class SpreadsheetCompanionFiles
{
    /// <summary>
    /// Maps each primary file extension to the companion file extension(s) to look for.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> ExtensionToCompanions =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            [".wks"] = [".fmt", ".all"],
            [".wk1"] = [".fmt", ".all"],
            [".wk2"] = [".fmt", ".all"],
            [".wk3"] = [".fm3", ".all"],
            [".123"] = [".fm3", ".fmt", ".all"],
            [".wkb"] = [".fm3", ".fmt", ".all"],
            [".wku"] = [".fm3", ".fmt", ".all"],
            [".wb"] = [".fm3", ".fmt", ".all"],
            [".wb1"] = [".fm3", ".fmt", ".all"],
            [".wb2"] = [".fm3", ".fmt", ".all"],
            [".wb3"] = [".fm3", ".fmt", ".all"],
        };

    /// <summary>
    /// If <paramref name="sourcePath"/> has a known companion formatting file with the same
    /// base name and sitting next to it, copies each one into <paramref name="workDir"/>
    /// under <paramref name="stagedBaseNameWithoutExtension"/> so the converter's filter
    /// finds it by the same base name as the staged primary file. Returns the number of
    /// companion files copied.
    /// </summary>
    public static int StageFormattingCompanions(
        string sourcePath,
        string stagedBaseNameWithoutExtension,
        string workDir,
        Action<string>? log = null)
    {
        // Any blank argument means nothing is staged and 0 is returned, with no exception.
        if (string.IsNullOrWhiteSpace(sourcePath) ||
            string.IsNullOrWhiteSpace(stagedBaseNameWithoutExtension) ||
            string.IsNullOrWhiteSpace(workDir))
        {
            return 0;
        }

        var extension = Path.GetExtension(sourcePath);
        // The extension lookup ignores case, so "BUDGET.WK1" still finds its companions.
        if (string.IsNullOrEmpty(extension) || !ExtensionToCompanions.TryGetValue(extension, out var companionExtensions))
        {
            return 0;
        }

        // A bare file name with no folder part has no folder to search, so nothing is copied.
        var directory = Path.GetDirectoryName(sourcePath);
        if (string.IsNullOrEmpty(directory))
        {
            return 0;
        }

        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(sourcePath);
        if (string.IsNullOrEmpty(fileNameWithoutExtension))
        {
            return 0;
        }

        var copied = 0;
        // Each listed companion found on disk is copied, so one primary file may stage several;
        // missing ones are skipped without any log entry.
        foreach (var companionExtension in companionExtensions)
        {
            var companionPath = Path.Combine(directory, fileNameWithoutExtension + companionExtension);
            if (!File.Exists(companionPath))
            {
                continue;
            }

            // The companion keeps its own extension but takes the staged base name; for example
            // "Budget.fmt" becomes "job1.fmt" when the primary file was staged as "job1.wks".
            var stagedCompanionPath = Path.Combine(
                workDir,
                stagedBaseNameWithoutExtension + companionExtension);
            CloudFileStaging.CopyIntoJob(companionPath, stagedCompanionPath, log, null);
            log?.Invoke($"Copied companion formatting file: {companionPath} -> {stagedCompanionPath}");
            copied++;
        }

        return copied;
    }
}
