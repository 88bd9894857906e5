/*
 * Records timing diagnostics for conversions as CSV rows in one file per log directory. The
 * constructor fixes the file path, the batch name and a run id. WriteFile and WriteBatchSummary
 * both fill the same 14-column layout through Append. Append prefixes each row with the time,
 * batch and run, quotes fields that need it, and writes under a process-wide lock. It adds the
 * header first when the file does not exist yet.
 */
using System.Globalization;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Appends one CSV row per conversion attempt, and one per batch, to conversion_timing.csv, so
/// slow files and LibreOffice chunking can be studied afterwards. Write failures are ignored.
/// </summary>
public sealed class ConversionTimingLog
{
    /// <summary>
    /// Column order must match Append: three prefix fields, then the eleven fields passed by
    /// WriteFile. A batch summary reuses chunk_size for the chunk count and worker for the
    /// parallelism.
    /// </summary>
    private const string Header = "time,batch,run,mode,family,convert_to,chunk_size,worker,wall_ms,soffice_ms,stage_ms,success,reason,source";
    /// <summary>
    /// Static, so every instance in the process shares one lock. The header check and both appends
    /// therefore cannot interleave with another writer's.
    /// </summary>
    private static readonly object WriteLock = new();
    private readonly string _batch;
    private readonly string _run;

    public ConversionTimingLog(string directory, string batch, string? run = null)
    {
        LogFilePath = Path.Combine(directory, "conversion_timing.csv");
        _batch = batch;
        // With no run given, the creation time down to milliseconds becomes the run id, e.g.
        // 20240102-030405-678.
        _run = run ?? DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
    }

    public string LogFilePath { get; }

    public static string GetDirectory(ProductConfiguration product) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product.StorageBaseName, "timing");

    public void WriteFile(string mode, OutputFamily family, string convertToToken, int chunkSize, int workerId,
        long wallMs, long sofficeMs, long stageMs, bool success, string? reason, string sourceFile) =>
        Append(mode, family.ToString(), convertToToken, chunkSize, workerId, wallMs, sofficeMs, stageMs,
            success ? "1" : "0", reason ?? "", sourceFile);

    public void WriteBatchSummary(int files, int libreOfficeJobs, int chunks, long wallMs, int parallelism) =>
        Append("batch_summary", "", "", chunks, parallelism, wallMs, 0, 0, "",
            $"files={files};lo_jobs={libreOfficeJobs}", "");

    private void Append(params object[] fields)
    {
        try
        {
            // Invariant culture keeps numbers free of group separators, so a long 12345 is written
            // as 12345 and never splits across columns.
            var row = string.Join(",", new object[] { DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), _batch, _run }
                .Concat(fields)
                .Select(f => Csv(Convert.ToString(f, CultureInfo.InvariantCulture) ?? "")));
            lock (WriteLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                if (!File.Exists(LogFilePath))
                    File.AppendAllText(LogFilePath, Header + Environment.NewLine);
                File.AppendAllText(LogFilePath, row + Environment.NewLine);
            }
        }
        catch
        {
            // Timing is diagnostics only.
        }
    }

    /// <summary>
    /// Only values holding a comma, quote or line break are quoted, with inner quotes doubled:
    /// a"b,c becomes "a""b,c".
    /// </summary>
    private static string Csv(string value) =>
        value.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
