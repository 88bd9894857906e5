/*
 * Runs the bundled LibreOffice converter as a headless child process, chooses and reserves output
 * paths, resolves name conflicts, records results, and routes database, spreadsheet-to-SQLite and
 * WordStar inputs to their own exporters. InvokeLibreOfficeConvertAsync builds a command line and
 * a trimmed environment, runs the process in the lease's work directory and returns the exit code,
 * timing and captured output. ReserveBatchOutputPaths fixes a whole batch's paths in advance by
 * passing each GetOutputPath result through ResolveConflictPrecomputed with one shared HashSet, so
 * later files see earlier reservations. The conversion helpers report through a
 * ConversionCallState's Error and OutputPaths, which ConvertFileAsyncWithError turns into a tuple
 * and into the last error.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Graphics.Colors;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Concurrent;

namespace JalmeTra.Core.Conversion
{
    public partial class ConversionService : IDisposable
    {
        /// <summary>
        /// Invokes the bundled engine with a specific convert-to token and import filter.
        /// Returns exitCode=-1 if the converter is unavailable; the captured stdout/stderr
        /// are returned for downstream classification.
        /// </summary>
        private async Task<LibreOfficeInvokeResult> InvokeLibreOfficeConvertAsync(
            LibreOfficeProfileLease lease,
            string convertToToken,
            string? importFilter,
            IReadOnlyList<string> relativeInputNames,
            CancellationToken cancellationToken)
        {
            // Every failure before launch in this method is reported the same way, as ExitCode -1
            // with a StartError message rather than an exception, so callers can detect it without
            // a try/catch.
            if (!_isInitialized || string.IsNullOrEmpty(_libreOfficePath))
            {
                return new LibreOfficeInvokeResult { ExitCode = -1, StartError = "Conversion engine not found. Use a release build with the converter bundled, or see README." };
            }

            // Get the actual executable path
            var actualExecutable = ResolveLibreOfficeExecutablePath();
            // Null means the configured path was not found as given, on PATH, in the current
            // directory or as the bundled copy; see ResolveLibreOfficeExecutablePath for that
            // order.
            if (actualExecutable == null)
            {
                return new LibreOfficeInvokeResult { ExitCode = -1, StartError = "Cannot resolve conversion engine path: " + _libreOfficePath };
            }

            var programDir = Path.GetDirectoryName(actualExecutable);
            if (string.IsNullOrEmpty(programDir))
            {
                return new LibreOfficeInvokeResult { ExitCode = -1, StartError = "Cannot determine conversion engine program directory from path: " + actualExecutable };
            }

            // Calculate LibreOffice root directory and get 8.3 short paths
            var libreOfficeRoot = Directory.GetParent(programDir)?.FullName;
            var shortProgramDir = GetShortPath(programDir);
            // The root is the parent of the program directory, e.g. C:\App\LibreOffice\program
            // gives C:\App\LibreOffice; Directory.GetParent yields null for a drive root, and then
            // no short root is computed and SOFFICE_HOME is not set.
            var shortLibreOfficeRoot = string.IsNullOrEmpty(libreOfficeRoot) ? null : GetShortPath(libreOfficeRoot);
            var shortExecutable = GetShortPath(actualExecutable);
            // An empty result, or one equal to the long path, means no short form was obtained, so
            // the long path is used as the executable name.
            if (string.IsNullOrEmpty(shortExecutable) || shortExecutable == actualExecutable)
            {
                // If short path retrieval fails, use the original path
                shortExecutable = actualExecutable;
            }

            var profileFileUrl = new Uri(lease.ProfilePath).AbsoluteUri;
            // Input names are relative to the lease's work directory. Each one is double-quoted so
            // names with spaces stay a single argument, and starts with "./" so a name such as
            // "-x.xlsx" is not read as an option.
            var inputArgsSb = string.Join(" ", relativeInputNames.Select(n => "\"" + Path.Combine(".", n) + "\""));

            // The switches keep the instance free of UI, first-start and restore prompts and
            // lock-file checks, so an unattended conversion does not wait for input.
            var args = $"--headless --invisible --nofirststartwizard --norestore --nolockcheck " +
                       $"-env:UserInstallation={profileFileUrl} " +
                       $"-env:SAL_DISABLE_PRINTERLIST=1 ";
            if (!string.IsNullOrEmpty(importFilter))
            {
                // Added only when a filter is given and quoted so a filter name with spaces stays
                // one argument; without it no --infilter switch appears at all.
                args += $"--infilter=\"{importFilter}\" ";
            }
            // --outdir . writes results into the working directory, that is lease.WorkDir, next to
            // the inputs; the token is quoted so a token carrying a filter name with spaces after
            // a colon stays a single argument.
            args += $"--convert-to \"{convertToToken}\" --outdir . {inputArgsSb}";

            // UseShellExecute must be false both for stdout and stderr redirection and for the
            // EnvironmentVariables edits to apply; the working directory makes the relative ./
            // input names and --outdir . resolve inside the lease.
            var psi = new ProcessStartInfo
            {
                FileName = shortExecutable!,
                Arguments = args,
                WorkingDirectory = lease.WorkDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // Set critical environment variables for LibreOffice
            var sofficeRootUrl = "file:///" + shortProgramDir?.Replace('\\', '/') + "/fundamental.ini";
            psi.EnvironmentVariables["URE_BOOTSTRAP"] = sofficeRootUrl;
            if (!string.IsNullOrEmpty(shortLibreOfficeRoot))
            {
                psi.EnvironmentVariables["SOFFICE_HOME"] = shortLibreOfficeRoot;
            }

            // CLEAN UP ENVIRONMENT VARIABLES - keep only the essential ones from the parent
            var oldEnvVars = new Dictionary<string, string>();
            // Values come from this process's own environment, not from psi, and only non-empty
            // ones are kept, so a variable that is unset or empty here is absent in the child.
            var essentialVars = new[] { "PATH", "TEMP", "TMP", "USERPROFILE", "APPDATA", "LOCALAPPDATA",
                                        "SystemRoot", "windir", "ProgramFiles", "ProgramFiles(x86)",
                                        "CommonProgramFiles", "CommonProgramFiles(x86)", "ProgramData",
                                        "ALLUSERSPROFILE", "ComSpec", "PATHEXT" };

            foreach (var varName in essentialVars)
            {
                var value = Environment.GetEnvironmentVariable(varName);
                if (!string.IsNullOrEmpty(value))
                {
                    oldEnvVars[varName] = value;
                }
            }

            // Clear all environment variables
            var allKeys = psi.EnvironmentVariables.Keys.Cast<string>().ToList();
            // Keys are copied into a list first because removing entries from the StringDictionary
            // while enumerating its Keys would invalidate the enumerator and throw; after this
            // loop the child's environment is empty until the essentials are put back.
            foreach (var key in allKeys)
            {
                psi.EnvironmentVariables.Remove(key);
            }

            // Re-add only essential variables
            foreach (var kvp in oldEnvVars)
            {
                // Keys keep the casing from essentialVars, e.g. SystemRoot and windir.
                psi.EnvironmentVariables[kvp.Key] = kvp.Value;
            }

            // Prepend LibreOffice program directory to PATH
            if (!string.IsNullOrEmpty(shortProgramDir))
            {
                // The program directory is prepended only when PATH is non-empty and contains
                // neither the short nor the long form as a case-insensitive substring, so it is
                // never added twice; e.g. PATH C:\Windows becomes C:\LO\program;C:\Windows. The
                // separator is the Windows semicolon.
                var currentPath = psi.EnvironmentVariables["PATH"] ?? "";
                if (!string.IsNullOrEmpty(currentPath) && !currentPath.Contains(shortProgramDir, StringComparison.OrdinalIgnoreCase) && !currentPath.Contains(programDir, StringComparison.OrdinalIgnoreCase))
                {
                    psi.EnvironmentVariables["PATH"] = shortProgramDir + ";" + currentPath;
                }
            }

            // Don't use SOFFICE_CONFIG_HOME or SOFFICE_APPDATA, let soffice find its own config
            // based on its executable and the system environment
            psi.EnvironmentVariables["SAL_DISABLE_PRINTERLIST"] = "1";
            // svp is LibreOffice's headless rendering backend, so the converter needs no window
            // system.
            psi.EnvironmentVariables["SAL_USE_VCLPLUGIN"] = "svp";

            LogDebug($"Full Command Line: \"{shortExecutable}\" {args}");
            LogDebug($"Working Directory: {lease.WorkDir}");
            LogDebug($"UserInstallation: {profileFileUrl}");

            // Wall-clock start for SofficeMs, taken before Start, so the measured time includes
            // process launch.
            var processStartTime = DateTime.Now;
            using var process = new Process { StartInfo = psi };
            try
            {
                process.Start();
                LogDebug($"Process started successfully. PID: {process.Id}");
            }
            catch (Exception ex)
            {
                LogDebug($"FAILED TO START PROCESS: {ex.GetType().Name}: {ex.Message}");
                // Start failures, such as a missing or inaccessible executable, are turned into
                // the same -1 result with StartError instead of propagating.
                return new LibreOfficeInvokeResult { ExitCode = -1, StartError = $"Failed to start conversion process: {ex.Message}" };
            }
            // Start async read tasks immediately to prevent buffer deadlock.
            // LibreOffice may write large output that fills the pipe buffer, causing a deadlock
            // if we try to read it after the process exits.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask  = process.StandardError.ReadToEndAsync();

            // A false result means the process had not exited within LibreOfficeConversionTimeout;
            // the read tasks started above keep draining both pipes during the wait.
            var exited = await WaitForProcessExitWithTimeoutAsync(process, LibreOfficeConversionTimeout, cancellationToken);
            if (!exited)
            {
                LogDebug($"Process timed out after {LibreOfficeConversionTimeout.TotalMinutes:F0} minutes. Killing PID {process.Id}.");
                // The PID is captured before the kill so the wait below can watch for that process
                // to disappear. A timed-out call returns TimedOut and the elapsed time but no
                // Stdout or Stderr.
                var killedPid = process.Id;
                KillProcessTree(process);
                await WaitUntilProcessGoneAsync(killedPid, cancellationToken).ConfigureAwait(false);
                var elapsed = DateTime.Now - processStartTime;
                return new LibreOfficeInvokeResult { ExitCode = -1, TimedOut = true, SofficeMs = (long)elapsed.TotalMilliseconds };
            }

            var exitedPid = process.Id;
            // Duration is taken as soon as exit is observed, before the output reads are awaited,
            // so SofficeMs excludes the time spent finishing those reads.
            var processDuration = DateTime.Now - processStartTime;
            // The process has exited, so its pipes are closed and both ReadToEndAsync tasks can
            // complete.
            var stdout = await outputTask;
            var stderr = await errorTask;

            await WaitUntilProcessGoneAsync(exitedPid, cancellationToken).ConfigureAwait(false);

            LogDebug($"=== PROCESS COMPLETED ===");
            LogDebug($"Process Duration: {processDuration.TotalSeconds:F2} seconds");
            LogDebug($"Exit Code: {process.ExitCode} (0x{process.ExitCode:X8})");

            // A non-zero exit still comes back as an ordinary result without StartError; success
            // is judged by the caller from the exit code and the captured text.
            return new LibreOfficeInvokeResult { ExitCode = process.ExitCode, SofficeMs = (long)processDuration.TotalMilliseconds, Stdout = stdout, Stderr = stderr };
        }

        /// <summary>
        /// Resolves _libreOfficePath to an existing absolute file, or null. A rooted path is only
        /// checked for existence. A relative name is tried against each PATH entry in order, then
        /// against the current directory, then the bundled LibreOffice\program\soffice.exe under
        /// the application base directory; e.g. soffice.exe that is neither on PATH nor in the
        /// working directory falls back to the bundled copy when that exists.
        /// </summary>
        private string? ResolveLibreOfficeExecutablePath()
        {
            var path = _libreOfficePath;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (!Path.IsPathRooted(path))
            {
                // Try to resolve via PATH environment variable
                var pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
                var found = false;

                // The first PATH directory containing the name wins; empty entries from doubled
                // separators are dropped by RemoveEmptyEntries.
                foreach (var dir in pathVar.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                {
                    var candidate = Path.Combine(dir, path);
                    if (File.Exists(candidate))
                    {
                        path = Path.GetFullPath(candidate);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // If still not rooted, try current directory
                    path = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, path));
                    // A file found in the current directory is used even when a bundled copy also
                    // exists; the bundled copy is only the last resort.
                    if (!File.Exists(path))
                    {
                        // Fall back to bundled LibreOffice
                        var bundledPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LibreOffice", "program", "soffice.exe");
                        if (File.Exists(bundledPath))
                        {
                            path = Path.GetFullPath(bundledPath);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }

            // Make sure the executable file exists
            if (!File.Exists(path))
            {
                // Rooted paths reach this check unverified, and paths resolved above pass it
                // again.
                return null;
            }

            return path;
        }

        /// <summary>
        /// Reserve disk paths for an entire batch up front, single-threaded, under a
        /// HashSet so parallel workers never race on existence checks.
        /// </summary>
        internal List<(WpdFileInfo File, string? OutputPath)> ReserveBatchOutputPaths(
            IReadOnlyList<WpdFileInfo> fileList,
            OutputFormat format,
            OutputMode mode,
            string? outputDirectory,
            string? rootPath,
            bool keepFolderStructure,
            ConflictResolution conflictResolution,
            string? filenamePattern = null)
        {
            // Results keep the order and count of fileList; a null OutputPath marks a file to skip
            // because its target already exists and the resolution is Skip.
            var results = new List<(WpdFileInfo File, string? OutputPath)>(fileList.Count);
            // Case-insensitive, so Report.docx and report.docx count as the same reservation,
            // matching case-insensitive Windows file names.
            var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The counter is 1-based and advances for every file, skipped ones included, so a
            // custom pattern's counter matches the file's position in the list.
            var fileCounter = 0;

            foreach (var file in fileList)
            {
                fileCounter++;
                var outputPath = GetOutputPath(file, format, mode, outputDirectory, rootPath, keepFolderStructure, filenamePattern, fileCounter);
                outputPath = ResolveConflictPrecomputed(outputPath, conflictResolution, usedPaths, file.FullPath);
                // Only non-null paths are reserved; a skipped file reserves nothing.
                if (outputPath != null)
                    usedPaths.Add(outputPath);
                results.Add((file, outputPath));
            }

            return results;
        }

        /// <summary>
        /// Lock-free single-threaded conflict resolver. Accepts an externally-managed
        /// HashSet so in-flight sibling writes are visible to subsequent calls. A path
        /// already reserved in the set is always renamed; a path that only exists on
        /// disk follows the requested resolution.
        /// </summary>
        internal static string? ResolveConflictPrecomputed(
            string outputPath,
            ConflictResolution resolution,
            HashSet<string> usedPaths,
            string? sourcePath = null)
        {
            // A clash with a path reserved earlier in the same batch is renamed whatever the
            // resolution, since two sources would otherwise write one file; e.g. a.wpd and a.doc
            // both mapping to a.docx give a.docx and a_doc.docx.
            if (usedPaths.Contains(outputPath))
                return UniquifyOutputPath(outputPath, usedPaths, sourcePath);
            if (!File.Exists(outputPath))
                return outputPath;
            // Any resolution not listed returns the path unchanged, the same as Overwrite.
            return resolution switch
            {
                ConflictResolution.Overwrite => outputPath,
                ConflictResolution.Skip => null,
                ConflictResolution.AutoRename => UniquifyOutputPath(outputPath, usedPaths, sourcePath),
                _ => outputPath
            };
        }

        /// <summary>
        /// Prefers appending the source's lowercase extension, e.g. C:\out\Report.docx from
        /// Report.WPD becomes C:\out\Report_wpd.docx; if that is taken on disk or in usedPaths, it
        /// counts up instead: Report_1.docx, Report_2.docx and so on. The result is not added to
        /// usedPaths here; callers do that.
        /// </summary>
        internal static string UniquifyOutputPath(string outputPath, HashSet<string> usedPaths, string? sourcePath = null)
        {
            var dir = Path.GetDirectoryName(outputPath) ?? "";
            var nameWithoutExt = Path.GetFileNameWithoutExtension(outputPath);
            var outputExt = Path.GetExtension(outputPath);
            var sourceExt = Path.GetExtension(sourcePath ?? "");

            if (!string.IsNullOrEmpty(sourceExt))
            {
                var ext = sourceExt.TrimStart('.').ToLowerInvariant();
                if (!string.IsNullOrEmpty(ext))
                {
                    var preferredPath = Path.Combine(dir, $"{nameWithoutExt}_{ext}{outputExt}");
                    if (!File.Exists(preferredPath) && !usedPaths.Contains(preferredPath))
                        return preferredPath;
                }
            }

            // The loop has no upper bound; it stops at the first number that is free both on disk
            // and in the set.
            int counter = 1;
            string uniquePath;
            do
            {
                uniquePath = Path.Combine(dir, $"{nameWithoutExt}_{counter}{outputExt}");
                counter++;
            } while (File.Exists(uniquePath) || usedPaths.Contains(uniquePath));
            return uniquePath;
        }

        /// <summary>
        /// Runs a single conversion and returns whether it succeeded, the error message
        /// (also stored as the last error) and the produced output paths.
        /// </summary>
        private async Task<(bool Success, string? Error, IReadOnlyList<string> OutputPaths)> ConvertFileAsyncWithError(string inputPath, string outputPath, OutputFormat format, CancellationToken cancellationToken, string stage = "single")
        {
            // Each call gets a fresh state; the stage string becomes the timing mode written to
            // the timing log.
            var state = new ConversionCallState { TimingMode = stage };
            var success = await ConvertFileAsync(inputPath, outputPath, format, state, cancellationToken);
            var error = success ? null : state.Error;
            // A failure without a message gets a generic one, so Error is never null or empty when
            // Success is false.
            if (!success && string.IsNullOrEmpty(error))
            {
                error = "Conversion failed - output file not created";
            }

            if (!success && !string.IsNullOrEmpty(error))
            {
                // The user-facing category is only logged; the returned Error stays the technical
                // message.
                var engine = FormatRegistry.GetEngine(inputPath);
                var category = ConversionFailureMessages.ToUserFacing(inputPath, error, engine);
                LogDebug($"[Category] {category}");
                LogDebug($"Technical: {error}");
            }

            // Overwritten on every call and set to null after a success, so LastError reflects
            // only the latest conversion.
            _lastError = error;

            var outputPaths = state.OutputPaths;
            // When a success did not report its outputs, the requested path is used if that file
            // exists; otherwise the list stays empty even though Success is true.
            if (success && (outputPaths == null || outputPaths.Count == 0))
            {
                if (File.Exists(outputPath))
                {
                    outputPaths = new[] { outputPath };
                }
            }
            return (success, error, outputPaths ?? Array.Empty<string>());
        }

        /// <summary>
        /// Record success for one or more output files. Skips any file whose output is
        /// effectively empty CSV (0 bytes or whitespace-only) with a structured skip reason
        /// instead of a spurious success. Notifies the library indexer via
        /// OnConvertedOutputReady. When InPlaceReplace mode is set, the source file is
        /// deleted as the last step, and only if at least one output was recorded.
        /// </summary>
        private void RecordConversionSuccesses(
            WpdFileInfo file,
            IReadOnlyList<string> outputPaths,
            OutputFormat format,
            ConversionResult result,
            object? resultLock,
            OutputMode mode,
            ParallelProgressTracker? progressTracker = null)
        {
            // The effective format, resolved for this input's path, drives the empty-CSV check,
            // the recorded success and the chart label, while LogConversion receives the requested
            // format.
            var effectiveFormat = ResolveEffectiveFormat(format, file.FullPath);
            var anyRecorded = false;

            foreach (var outputPath in outputPaths)
            {
                if (TrySkipEmptyCsvOutput(file, outputPath, effectiveFormat, result, resultLock))
                    continue;

                var outputSize = 0L;
                // A failed size lookup leaves 0 instead of aborting the record.
                try { if (File.Exists(outputPath)) outputSize = new FileInfo(outputPath).Length; } catch { }

                anyRecorded = true;

                // With a null lock the lists are written directly; when a lock is passed, every
                // write to the shared result goes through it.
                if (resultLock == null)
                {
                    result.SuccessfulFiles.Add(CreateSuccess(file, outputPath, outputSize, effectiveFormat));
                }
                else
                {
                    lock (resultLock)
                    {
                        result.SuccessfulFiles.Add(CreateSuccess(file, outputPath, outputSize, effectiveFormat));
                    }
                }

                progressTracker?.RecordFormatOutputBytes(effectiveFormat.GetChartLabel(), outputSize, outputPath);

                LogConversion(file.FullPath, outputPath, format, true);
                // Each recorded output is announced individually, after it has been added to the
                // result.
                NotifyConvertedOutputReady(outputPath);
            }

            // One in-place delete per input — only after at least one output was written.
            if (anyRecorded && mode == OutputMode.InPlaceReplace && !file.IsFromArchive && File.Exists(file.FullPath))
            {
                // A failed delete is swallowed, so the source can remain while its outputs are
                // still recorded as successes.
                try { File.Delete(file.FullPath); } catch { }
            }
        }

        /// <summary>
        /// A zero-byte or whitespace-only CSV is treated as an empty database result:
        /// the file is deleted and skipped with a structured reason rather than
        /// recorded as a success.
        /// </summary>
        private bool TrySkipEmptyCsvOutput(
            WpdFileInfo file,
            string outputPath,
            OutputFormat effectiveFormat,
            ConversionResult result,
            object? resultLock)
        {
            // Only CSV targets are checked; an empty XLSX, for example, is still recorded as a
            // success.
            if (effectiveFormat != OutputFormat.Csv || !IsEffectivelyEmptyCsv(outputPath))
                return false;

            // The empty file is removed before the skip is recorded so it does not stay on disk; a
            // failed delete is ignored.
            try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { }
            var skip = CreateSkipped(file, EmptyCsvSkipReason, effectiveFormat);
            if (resultLock == null)
            {
                result.SkippedFiles.Add(skip);
            }
            else
            {
                lock (resultLock)
                {
                    result.SkippedFiles.Add(skip);
                }
            }
            LogConversion(file.FullPath, outputPath, effectiveFormat, false, EmptyCsvSkipReason);
            LogDebug($"Empty CSV skipped for {file.FullPath}");
            return true;
        }

        internal static bool IsEffectivelyEmptyCsv(string outputPath)
        {
            // A blank path counts as empty, and so does a missing .csv file below, so the caller
            // records a skip rather than a success for either.
            if (string.IsNullOrWhiteSpace(outputPath))
                return true;

            // Any other extension is never treated as empty, whatever its size.
            if (!outputPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                return false;

            try
            {
                if (!File.Exists(outputPath))
                    return true;

                var length = new FileInfo(outputPath).Length;
                if (length == 0)
                    return true;

                // Keep this cheap: header-only outputs are tiny.
                // If the file is meaningfully large, skip reading its content.
                if (length > 256)
                    return false;

                // Only files of 1 to 256 bytes are read; e.g. a 3-byte file holding a line break
                // and a space is empty, while a header line Name,Date is not. Any I/O error counts
                // as not empty, so the output is kept.
                var text = File.ReadAllText(outputPath);
                return string.IsNullOrWhiteSpace(text);
            }
            catch
            {
                return false;
            }
        }

        private void NotifyConvertedOutputReady(string outputPath)
        {
            // The delegate is read into a local once, so the null check and the call use the same
            // value even if another thread changes it in between.
            var callback = OnConvertedOutputReady;
            if (callback == null || string.IsNullOrWhiteSpace(outputPath))
                return;

            // Callback exceptions are logged and swallowed, so a failing indexer does not turn a
            // finished conversion into a failure.
            try
            {
                callback(outputPath, LibraryIndexPreferredRoot);
            }
            catch (Exception ex)
            {
                LogDebug($"OnConvertedOutputReady failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Instance-level wrapper around <see cref="ResolveConflictPrecomputed"/>.
        /// </summary>
        private string? ResolveConflict(string outputPath, ConflictResolution resolution, HashSet<string> usedPaths, string? sourcePath = null)
        {
            return ResolveConflictPrecomputed(outputPath, resolution, usedPaths, sourcePath);
        }

        /// <summary>
        /// Error text from the most recent ConvertFileAsyncWithError call, or null after a success.
        /// </summary>
        public string? LastError => _lastError;

        /// <summary>
        /// Dispatches to the DataPerfect or Notebook exporter. A single output file is
        /// moved to the caller's requested path; multiple outputs are placed in a folder
        /// named after the requested output file.
        /// </summary>
        private bool ConvertDatabaseFile(
            string inputPath,
            string outputPath,
            OutputFormat format,
            ConversionEngine engine,
            ConversionCallState state)
        {
            // Targets the database family cannot write are rejected before any temporary folder is
            // created.
            if (!FormatRegistry.SupportsOutputTarget(OutputFamily.Database, format))
            {
                state.Error = FormatRegistry.UnsupportedTargetReason(OutputFamily.Database, format);
                return false;
            }

            // Exporters write into a fresh GUID-named folder under the temp path, which finally
            // removes whatever the outcome; outputs persist only because they are moved out before
            // that.
            var tempRoot = Path.Combine(Path.GetTempPath(), "evtarel-db-" + Guid.NewGuid().ToString("N"));
            try
            {
                IReadOnlyList<string> outputFiles;
                IReadOnlyList<string> warnings;
                switch (engine)
                {
                    case ConversionEngine.DataPerfect:
                    {
                        var result = JalmeTra.Core.DataPerfect.DataPerfectExporter.Export(
                            inputPath, tempRoot, ToDataPerfectFormat(format));
                        outputFiles = result.OutputFiles;
                        warnings = result.Warnings;
                        break;
                    }
                    case ConversionEngine.WordPerfectNotebook:
                    {
                        var result = JalmeTra.Core.Notebook.NotebookExporter.Export(
                            inputPath, tempRoot, ToNotebookFormat(format));
                        outputFiles = result.OutputFiles;
                        warnings = result.Warnings;
                        break;
                    }
                    default:
                        // Any engine other than these two throws; ArgumentOutOfRangeException is
                        // not in the catch filter, so it reaches the caller after the temp folder
                        // is cleaned up.
                        throw new ArgumentOutOfRangeException(nameof(engine), engine, null);
                }

                // No files means nothing to deliver: the first warning becomes the error when
                // there is one, otherwise the localized no-records text.
                if (outputFiles.Count == 0)
                {
                    state.Error = warnings.Count > 0
                        ? warnings[0]
                        : JalmeTra.Core.Localization.CoreStrings.DatabaseNoRecords;
                    return false;
                }

                var parentDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(parentDir))
                    Directory.CreateDirectory(parentDir);

                // e.g. an export producing a single people.csv is moved to the requested
                // out\People.csv under that new name, replacing any existing file there.
                if (outputFiles.Count == 1)
                {
                    // Single output — move it to the requested path verbatim.
                    File.Move(outputFiles[0], outputPath, overwrite: true);
                    state.OutputPaths = new[] { outputPath };
                    return true;
                }

                // Multiple outputs: stack them inside a sibling directory named after the
                // requested output file (without extension).
                var stackDir = Path.Combine(parentDir ?? "", Path.GetFileNameWithoutExtension(outputPath));
                Directory.CreateDirectory(stackDir);
                var moved = new List<string>(outputFiles.Count);
                foreach (var src in outputFiles)
                {
                    var dest = Path.Combine(stackDir, Path.GetFileName(src));
                    File.Move(src, dest, overwrite: true);
                    moved.Add(dest);
                }
                state.OutputPaths = moved;
                return true;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // Only I/O, data and access errors become a failed result; other exceptions
                // propagate after the finally cleanup.
                state.Error = ex.Message;
                return false;
            }
            finally
            {
                try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, recursive: true); } catch { }
            }
        }

        /// <summary>
        /// Only Csv, Xlsx and Sqlite map; any other format throws ArgumentOutOfRangeException,
        /// which ConvertDatabaseFile does not catch.
        /// </summary>
        private static JalmeTra.Core.DataPerfect.DataPerfectOutputFormat ToDataPerfectFormat(OutputFormat format) => format switch
        {
            OutputFormat.Csv => JalmeTra.Core.DataPerfect.DataPerfectOutputFormat.Csv,
            OutputFormat.Xlsx => JalmeTra.Core.DataPerfect.DataPerfectOutputFormat.Xlsx,
            OutputFormat.Sqlite => JalmeTra.Core.DataPerfect.DataPerfectOutputFormat.Sqlite,
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
        };

        /// <summary>
        /// Same three formats and the same throw as ToDataPerfectFormat, mapped to the Notebook
        /// exporter's enum.
        /// </summary>
        private static JalmeTra.Core.Notebook.NotebookOutputFormat ToNotebookFormat(OutputFormat format) => format switch
        {
            OutputFormat.Csv => JalmeTra.Core.Notebook.NotebookOutputFormat.Csv,
            OutputFormat.Xlsx => JalmeTra.Core.Notebook.NotebookOutputFormat.Xlsx,
            OutputFormat.Sqlite => JalmeTra.Core.Notebook.NotebookOutputFormat.Sqlite,
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
        };

        /// <summary>
        /// Converts a spreadsheet input into a SQLite database:
        /// Stage 1: convert the input to a temporary XLSX.
        /// Stage 2: write the XLSX contents into a SQLite database.
        /// </summary>
        private async Task<bool> ConvertSpreadsheetToSqliteAsync(
            string inputPath,
            string outputPath,
            OutputFamily family,
            ConversionCallState state,
            CancellationToken cancellationToken)
        {
            // Only spreadsheet-family inputs qualify, because stage 1 has to be able to turn the
            // input into XLSX.
            if (family != OutputFamily.Spreadsheet)
            {
                state.Error = JalmeTra.Core.Localization.CoreStrings.SqliteSpreadsheetsOnly;
                return false;
            }

            // A GUID name under the temp path keeps concurrent calls from sharing the intermediate
            // file, which finally deletes on every path out.
            var tempXlsx = Path.Combine(Path.GetTempPath(), "evtarel-sqlite-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                // Stage 1 reuses ConvertFileAsync with the same state, so any Error it sets is
                // what this call reports; OutputPaths is replaced below on success.
                if (!await ConvertFileAsync(inputPath, tempXlsx, OutputFormat.Xlsx, state, cancellationToken))
                    return false;

                // A missing XLSX after a reported success fails without setting Error here.
                if (!File.Exists(tempXlsx))
                    return false;

                var parentDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(parentDir))
                    Directory.CreateDirectory(parentDir);

                SpreadsheetSqliteExporter.Write(tempXlsx, outputPath);
                state.OutputPaths = new[] { outputPath };
                // Success is decided by the file existing after Write, even though OutputPaths has
                // already been set.
                return File.Exists(outputPath);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                state.Error = ex.Message;
                return false;
            }
            finally
            {
                try { if (File.Exists(tempXlsx)) File.Delete(tempXlsx); } catch { }
            }
        }

        /// <summary>
        /// Copies the file out of an archive when the requested output matches the input's
        /// native format (e.g. archive member is already .rtf and user picked RTF). Avoids
        /// re-running LibreOffice on already-modern documents.
        /// </summary>
        private bool TryCopyArchivePassthrough(
            WpdFileInfo file,
            string inputPath,
            string outputPath,
            OutputFormat format,
            out bool copied,
            out string? error)
        {
            // The return value means handled: false lets normal conversion go ahead, true means a
            // copy was attempted and copied plus error give the outcome. e.g. an archived memo.rtf
            // with RTF chosen returns true with copied set.
            copied = false;
            error = null;

            if (!file.IsFromArchive)
                return false;

            var effective = ResolveEffectiveFormat(format, file.FullPath);
            if (!OutputFormatExtensions.InputAlreadyMatchesTarget(file.FullPath, effective))
                return false;

            try
            {
                var parent = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                    Directory.CreateDirectory(parent);

                // inputPath is the readable extracted copy, not the archive member's FullPath;
                // overwrite replaces an existing target.
                File.Copy(inputPath, outputPath, overwrite: true);
                // A zero-length copy counts as failed even though Copy did not throw.
                if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
                {
                    error = "Could not copy the file out of the archive.";
                    return true;
                }

                copied = true;
                LogDebug($"Copied already-modern archive file: {Path.GetFileName(inputPath)} -> {outputPath}");
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions of any type are caught and still return true, so the caller reports
                // the error instead of falling back to a full conversion.
                error = ex.Message;
                return true;
            }
        }

        /// <summary>
        /// Resolves a path the LibreOffice subprocess can actually read. Uses
        /// <see cref="WpdFileInfo.FullPath"/> when it exists on disk, otherwise the
        /// extracted location of an archive member.
        /// </summary>
        private static string ResolveInputPathForConversion(WpdFileInfo file)
        {
            // The on-disk path comes first and archive members go through the extractor; if
            // neither gives a path, FullPath is returned unchanged.
            if (File.Exists(file.FullPath))
                return file.FullPath;
            if (file.IsFromArchive)
            {
                var extracted = ArchiveExtractor.ResolveInputPath(file);
                if (!string.IsNullOrEmpty(extracted))
                    return extracted;
            }
            return file.FullPath;
        }

        private void WriteTimingForSingle(
            ConversionCallState state,
            OutputFamily family,
            string convertToToken,
            int workerId,
            long wallMs,
            long sofficeMs,
            long stageMs,
            bool success,
            string reason,
            string sourceFile)
        {
            // Timing rows are written only while a timing log is active; reading it into a local
            // uses one log instance for the whole call.
            var log = _activeTimingLog;
            if (log == null) return;

            log.WriteFile(
                state.TimingMode,
                family,
                convertToToken,
                state.TimingChunkSize,
                workerId,
                wallMs,
                sofficeMs,
                stageMs,
                success,
                reason,
                sourceFile);
        }

        /// <summary>
        /// Routes WordStar input through WordStarFormatConverter instead of the LibreOffice
        /// process. EPUB takes two hops, WordStar to a temporary DOCX and that DOCX through
        /// ConvertFileAsyncWithError; other formats are written directly or rejected with a message
        /// listing the supported choices. A direct conversion leaves state.OutputPaths unset, which
        /// ConvertFileAsyncWithError then fills with outputPath when that file exists.
        /// </summary>
        private async Task<bool> ConvertWordStarFileAsync(
            string inputPath,
            string outputPath,
            OutputFormat format,
            ConversionCallState state,
            CancellationToken cancellationToken)
        {
            LogDebug($"ConvertFileAsync: routing WordStar input through native parser: {Path.GetFileName(inputPath)} -> {Path.GetFileName(outputPath)}");

            // EPUB target: convert to a temporary DOCX first, then feed that DOCX
            // through the regular EPUB conversion.
            if (format == OutputFormat.Epub)
            {
                // The DOCX hop gets a GUID name under the temp path and is deleted in finally,
                // after failure or cancellation as well.
                var docxHop = Path.Combine(Path.GetTempPath(), "lfc-wordstar-" + Guid.NewGuid().ToString("N") + ".docx");
                try
                {
                    var hop = await WordStarFormatConverter.ConvertAsync(inputPath, docxHop, OutputFormat.Docx, PdfRenderer, cancellationToken).ConfigureAwait(false);
                    if (!hop.Success)
                    {
                        state.Error = hop.Error;
                        LogDebug($"ConvertFileAsync: WordStar→DOCX hop for EPUB failed: {hop.Error}");
                        return false;
                    }

                    // The EPUB pass goes through ConvertFileAsyncWithError with its default stage,
                    // which also overwrites _lastError for this hop.
                    var epubResult = await ConvertFileAsyncWithError(docxHop, outputPath, OutputFormat.Epub, cancellationToken).ConfigureAwait(false);
                    if (!epubResult.Success)
                    {
                        state.Error = epubResult.Error;
                        return false;
                    }

                    state.OutputPaths = epubResult.OutputPaths;
                    return true;
                }
                finally
                {
                    TryDeleteTempFile(docxHop);
                }
            }

            // Formats the WordStar converter can't write directly are rejected here
            // with a clear reason.
            if (!WordStarFormatConverter.SupportsDirectOutput(format))
            {
                // e.g. choosing XLSX for a WordStar file yields an error starting XLSX output
                // isn't available for WordStar files.
                state.Error = $"{format.GetExtension().TrimStart('.').ToUpperInvariant()} output isn't available for WordStar files. Choose DOCX, PDF, RTF, ODT, HTML, Markdown, TXT, or EPUB.";
                LogDebug($"ConvertFileAsync: unsupported WordStar target {format}: {Path.GetFileName(inputPath)}");
                return false;
            }

            var result = await WordStarFormatConverter.ConvertAsync(inputPath, outputPath, format, PdfRenderer, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                state.Error = result.Error;
                LogDebug($"ConvertFileAsync: WordStar conversion failed: {result.Error}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Best-effort cleanup: an empty path, a missing file and a failed delete are all ignored.
        /// </summary>
        private static void TryDeleteTempFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Appends a timestamped line to debug_log.txt in LogFilePath's directory, not to
        /// LogFilePath itself, creating the directory first; LogLock serialises writers so lines
        /// from parallel conversions do not interleave. On failure the error and then the message
        /// go to a file in the temp path, and failures there are dropped, so logging never throws.
        /// </summary>
        private void LogDebug(string message)
        {
            try
            {
                var logDir = Path.GetDirectoryName(LogFilePath);
                if (!string.IsNullOrEmpty(logDir) && !Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                // Path.Combine throws on a null directory, which lands in the catch below and
                // sends the message to the temp-path fallback.
                var logFile = Path.Combine(Path.GetDirectoryName(LogFilePath)!, "debug_log.txt");
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                lock (LogLock)
                {
                    File.AppendAllText(logFile, $"[{timestamp}] {message}\n");
                }
            }
            catch (Exception ex)
            {
                // If normal logging fails, try to log to a temp file
                try
                {
                    var tempLogFile = Path.Combine(Path.GetTempPath(), "JalmeTra_debug_log.txt");
                    File.AppendAllText(tempLogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] LOG ERROR: {ex.Message}\n");
                    File.AppendAllText(tempLogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}\n");
                }
                catch
                {
                    // If that also fails, there's nothing we can do
                }
            }
        }

        private string GetOutputPath(WpdFileInfo file, OutputFormat format,
            OutputMode mode, string? outputDirectory, string? rootPath,
            bool keepFolderStructure, string? filenamePattern = null, int counter = 0)
        {
            // Auto is replaced by a concrete format chosen from the input's family, so a real
            // extension is available below.
            if (format == OutputFormat.Auto)
                format = ResolveSmartTarget(FormatRegistry.GetFamily(file.FullPath), file.FullPath);

            var extension = format.GetExtension();
            // Names with one of the product's input extensions lose it, e.g. letter.wpd becomes
            // letter.docx; other names keep their full name, e.g. notes.txt becomes
            // notes.txt.docx.
            var isProductFile = _product.HasInputExtension(file.FileName);
            string outputFileName;

            if (FilenamePattern.IsCustomPattern(filenamePattern))
            {
                // Apply custom pattern with variables
                var baseName = FilenamePattern.Apply(filenamePattern, file.FullPath, format, counter);
                // With a custom pattern the counter passed in feeds the pattern, and the canonical
                // extension is always appended.
                outputFileName = baseName + extension;
            }
            else if (IWorkFormats.IsIWorkDocumentName(file.FileName))
            {
                // .pages/.numbers/.key: strip only the iWork extension and use the
                // canonical output extension.
                var baseName = IWorkFormats.GetFileNameWithoutIWorkExtension(file.FileName);
                outputFileName = baseName + extension;
            }
            else
            {
                // If product file (recognised input extension), remove it before adding new extension
                // Otherwise just add extension to whole filename
                var baseName = isProductFile
                    ? Path.GetFileNameWithoutExtension(file.FileName)
                    : file.FileName;
                outputFileName = baseName + extension;
            }

            // Handle files from archives specially
            if (file.IsFromArchive)
            {
                return GetArchiveOutputPath(file, outputFileName, mode, outputDirectory, keepFolderStructure);
            }

            // Regular (non-archive) files
            var relativeDir = Path.GetDirectoryName(file.RelativePath) ?? "";
            // e.g. RelativePath sub\a.wpd gives sub\a.docx, used under the output root when folder
            // structure is kept.
            var outputRelPath = Path.Combine(relativeDir, outputFileName);

            // In-place modes write beside the source; MirrorStructure without an output directory,
            // and any other mode, fall back to the source's folder as well.
            return mode switch
            {
                OutputMode.InPlaceAlongside or OutputMode.InPlaceReplace
                    => Path.Combine(file.Directory, outputFileName),
                OutputMode.MirrorStructure when outputDirectory != null && keepFolderStructure
                    => Path.Combine(outputDirectory, outputRelPath),
                OutputMode.MirrorStructure when outputDirectory != null && !keepFolderStructure
                    => Path.Combine(outputDirectory, outputFileName),
                _ => Path.Combine(file.Directory, outputFileName)
            };
        }

        /// <summary>
        /// Gets output path for a file that's packed inside an archive.
        /// The output needs to be placed somewhere real since the original isn't addressable on disk.
        /// </summary>
        private string GetArchiveOutputPath(WpdFileInfo file, string outputFileName, OutputMode mode, string? outputDirectory, bool keepFolderStructure)
        {
            // The null-forgiving operator relies on callers passing only archive members; an
            // archive path without a directory part uses the current directory.
            var archivePath = file.SourceArchivePath!;
            var archiveDir = Path.GetDirectoryName(archivePath) ?? Directory.GetCurrentDirectory();
            var archiveBaseName = ArchiveFormats.GetBaseName(archivePath);
            // The member's folder inside the archive, e.g. docs/old/a.wpd gives docs/old, so the
            // internal layout is mirrored.
            var insideFolder = Path.GetDirectoryName(file.ArchiveInternalPath ?? file.FileName) ?? string.Empty;
            var hasMirrorRoot = mode == OutputMode.MirrorStructure && outputDirectory != null;

            // ReZip records a sibling staging folder and a zip target per archive, e.g. for base
            // name B, B (converted) and B-converted.zip, next to the archive or in the output
            // directory; both maps are keyed by archive path, so every member of one archive sets
            // the entries again.
            if (ArchiveOutputMode == ArchiveOutputMode.ReZip)
            {
                var sibling = hasMirrorRoot
                    ? Path.Combine(outputDirectory!, archiveBaseName + " (converted)")
                    : Path.Combine(archiveDir, archiveBaseName + " (converted)");

                var zipPath = hasMirrorRoot
                    ? Path.Combine(outputDirectory!, archiveBaseName + "-converted.zip")
                    : Path.Combine(archiveDir, archiveBaseName + "-converted.zip");

                _archiveSiblingFolders[archivePath] = sibling;
                _archiveZipTargets[archivePath] = UniquePath(zipPath);
                return CombineWithinFolder(sibling, insideFolder, outputFileName);
            }

            // FollowDestination writes straight into the output directory, under a folder named
            // after the archive when structure is kept, and records no sibling folder.
            if (ArchiveOutputMode == ArchiveOutputMode.FollowDestination && hasMirrorRoot)
            {
                var target = keepFolderStructure
                    ? CombineWithinFolder(Path.Combine(outputDirectory!, archiveBaseName), insideFolder, outputFileName)
                    : Path.Combine(outputDirectory!, outputFileName);
                return target;
            }

            // Default: sibling folder next to the archive, mirroring internal layout
            var sibFolder = Path.Combine(archiveDir, archiveBaseName + " (converted)");
            _archiveSiblingFolders[archivePath] = sibFolder;
            return CombineWithinFolder(sibFolder, insideFolder, outputFileName);
        }

        /// <summary>
        /// Combines an archive member's internal folder under the given base folder.
        /// If the combined path would land outside the base folder, the file is placed
        /// directly in the base folder instead.
        /// </summary>
        private static string CombineWithinFolder(string baseFolder, string insideFolder, string outputFileName)
        {
            // e.g. base out\B (converted) with inside folder docs and a.docx gives out\B
            // (converted)\docs\a.docx, while an inside folder of ..\..\x would resolve outside the
            // base and yields out\B (converted)\a.docx instead.
            var candidate = Path.Combine(baseFolder, insideFolder, outputFileName);
            // An empty base is checked as the current directory.
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator stops a sibling such as C:\out\Base2 from passing as inside
            // C:\out\Base.
            var prefix = Path.EndsInDirectorySeparator(fullBase) ? fullBase : fullBase + Path.DirectorySeparatorChar;
            if (Path.GetFullPath(candidate).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return candidate;
            return Path.Combine(baseFolder, Path.GetFileName(outputFileName));
        }
    }
}
