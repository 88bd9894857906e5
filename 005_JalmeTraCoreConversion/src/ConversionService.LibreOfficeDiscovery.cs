/*
 * Finds a LibreOffice soffice executable for the conversion service. It probes app-relative
 * bundles first, then ancestor directories, fixed system and user paths, and finally PATH.
 * App-relative and ancestor hits also set the process-wide URE_BOOTSTRAP and SOFFICE_HOME
 * variables. The file also finishes deferred archive re-zipping from the _archiveSiblingFolders
 * and _archiveZipTargets maps, which other code fills while the queue runs and
 * FinalizeArchivesAsync consumes and clears. It resolves per-product log paths, appends conversion
 * entries under one static lock, and releases the profile pool on Dispose.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace JalmeTra.Core.Conversion;

public partial class ConversionService : IDisposable
{
    /// <summary>
    /// Applies deferred <see cref="ArchiveOutputMode.ReZip"/> archive creation after the queue has
    /// finished. Each sibling folder of converted archive contents is zipped next to its source
    /// archive and then removed.
    /// Returns paths to archives that were created.
    /// </summary>
    public Task<List<string>> FinalizeArchivesAsync() =>
        Task.Run(() =>
        {
            // Collects the zip paths that were written; it comes back empty when the mode is not
            // ReZip or every archive fails.
            var created = new List<string>();
            // Both maps are still cleared outside ReZip mode, so folders recorded during this run
            // are not picked up by a later call after the mode changes.
            if (ArchiveOutputMode != ArchiveOutputMode.ReZip)
            {
                _archiveSiblingFolders.Clear();
                _archiveZipTargets.Clear();
                return created;
            }

            // Each entry pairs a source archive path (the key) with the folder that holds its
            // converted contents.
            foreach (var (archivePath, siblingFolder) in _archiveSiblingFolders)
            {
                try
                {
                    // A folder that no longer exists is skipped without creating a zip or adding
                    // anything to the result.
                    if (!Directory.Exists(siblingFolder))
                        continue;

                    // GetDirectoryName returns null for a root path, in which case the zip is
                    // placed in the current working directory instead.
                    var parentDir = Path.GetDirectoryName(archivePath)
                                    ?? Directory.GetCurrentDirectory();
                    var baseName = ArchiveFormats.GetBaseName(archivePath);

                    // A target reserved earlier for this archive wins; otherwise the name is the
                    // base name plus "-converted.zip" beside the archive. Example: C:\in\data.zip
                    // with base name "data" gives C:\in\data-converted.zip, or data-converted
                    // (2).zip when that file already exists.
                    var zipPath = _archiveZipTargets.TryGetValue(archivePath, out var reservedZip)
                        ? reservedZip
                        : UniquePath(Path.Combine(parentDir, baseName + "-converted.zip"));
                    // CreateFromDirectory throws if zipPath already exists. That exception lands
                    // in the outer catch, so this archive gets no zip and is not added to the
                    // result.
                    ZipFile.CreateFromDirectory(siblingFolder, zipPath);
                    // The path is recorded only after the zip was fully written, so callers see
                    // only archives that exist.
                    created.Add(zipPath);

                    // The folder is removed only after the zip succeeded; if deletion fails, the
                    // zip stays in the result and the folder stays on disk.
                    try { Directory.Delete(siblingFolder, recursive: true); }
                    catch { /* locked file: leave the folder, the zip is what matters */ }
                }
                catch
                {
                    /* one failed archive must not abort the rest */
                }
            }

            // Clearing after the loop, whatever failed, makes a second call a no-op that returns
            // an empty list.
            _archiveSiblingFolders.Clear();
            _archiveZipTargets.Clear();
            return created;
        });

    /// <summary>
    /// Returns the path unchanged when no file exists there, otherwise the first free "stem
    /// (n).ext" starting at n = 2. Example: report.zip and report (2).zip both exist, so it returns
    /// report (3).zip. Only files are checked, and the loop has no upper bound.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir  = Path.GetDirectoryName(path) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext  = Path.GetExtension(path);
        for (int i = 2; ; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Messages shown to the user when the bundled LibreOffice is missing.
    /// </summary>
    public static string BuildLibreOfficeMissingDialogMessage(ProductConfiguration product)
    {
        // ReferenceEquals compares against the two static configuration instances, so only those
        // exact objects get a product-specific hint and any other configuration gets the generic
        // one.
        var buildHint = ReferenceEquals(product, ProductConfigurations.Lotus123)
            ? "Run BuildLotus.ps1 and launch from Output\\LotusConverter, or"
            : ReferenceEquals(product, ProductConfigurations.QuattroPro)
                ? "Run BuildQuattroPro.ps1 and launch from Output\\QuattroProConverter, or"
                : "Use the self-contained publish folder from the build scripts, or";

        // The hint text is spliced into the middle sentence, so each hint ends in "or" to join the
        // shared wording that follows.
        return
            "The conversion engine could not be found." + Environment.NewLine + Environment.NewLine +
            "With dotnet run or a Debug build, the converter runtime is usually not next to the executable. " +
            buildHint + " use a release build with the converter bundled." + Environment.NewLine + Environment.NewLine +
            "Developers: run .\\BuildMsi.ps1 once to create Output\\LibreOfficeMinimal (see README), then the product build script bundles it. " +
            "The converter also walks parent directories for those Output bundles.";
    }

    /// <summary>
    /// Yields the start directory first and then each parent, for at most maxDepth entries in
    /// total. It stops early at a root, where GetDirectoryName returns null or the same path.
    /// Example: "C:\a\b\" yields C:\a\b, C:\a and C:\ and then stops.
    /// </summary>
    private static IEnumerable<string> EnumerateAncestorDirectories(string startDirectory, int maxDepth = 14)
    {
        // Trailing separators are trimmed because GetDirectoryName of "C:\a\b\" returns "C:\a\b"
        // itself, which would yield the same folder twice.
        var current = Path.GetFullPath(startDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        for (var i = 0; i < maxDepth; i++)
        {
            yield return current;
            var parent = Path.GetDirectoryName(current);
            // Case is ignored in the comparison to match Windows path semantics.
            if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
                yield break;
            current = parent;
        }
    }

    private static void ApplyStandardBundledLibreOfficeEnvironment(string fullPathToSofficeExe)
    {
        var programDir = Path.GetDirectoryName(Path.GetFullPath(fullPathToSofficeExe));
        var installRoot = Path.GetDirectoryName(programDir);
        Environment.SetEnvironmentVariable("URE_BOOTSTRAP", $"file:///{programDir?.Replace('\\', '/')}/fundamental.ini");
        Environment.SetEnvironmentVariable("SOFFICE_HOME", installRoot);
    }

    /// <summary>
    /// Runs the whole probe on the thread pool and returns the full path of the first hit, or null.
    /// Probes run in a fixed order and each returns on success, so earlier locations shadow later
    /// ones. System, Program Files, user and PATH hits set no environment variables, leaving any
    /// earlier process values in place.
    /// </summary>
    private async Task<string?> FindLibreOfficeAsync()
    {
        return await Task.Run(() =>
        {
            // First, check in the application's installation directory for bundled LibreOffice Portable
            string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Logging is diagnostic only; the base directory is used as given even if it does not
            // exist.
            LogDebug($"FindLibreOfficeAsync: Base directory: {appDirectory}");
            LogDebug($"FindLibreOfficeAsync: Base directory exists: {Directory.Exists(appDirectory)}");
            
            // List all directories in the base directory for debugging
            if (Directory.Exists(appDirectory))
            {
                // The subfolder listing is only written to the debug log and plays no part in the
                // search.
                var dirs = Directory.GetDirectories(appDirectory);
                LogDebug($"FindLibreOfficeAsync: Directories in base: {string.Join(", ", dirs.Select(Path.GetFileName))}");
            }
            
            // Check for LibreOffice Portable beside the application
            var portablePath = Path.Combine(appDirectory, "LibreOfficePortable", "App", "libreoffice", "program", "soffice.exe");
            LogDebug($"FindLibreOfficeAsync: Checking portable path {portablePath} - Exists: {File.Exists(portablePath)}");
            // Unlike the other branches, SOFFICE_HOME here is three levels above the program
            // directory. Example: <app>\LibreOfficePortable\App\libreoffice\program gives
            // SOFFICE_HOME = <app>\LibreOfficePortable.
            if (File.Exists(portablePath))
            {
                var fullPath = Path.GetFullPath(portablePath);
                var programDir = Path.GetDirectoryName(fullPath);
                var installRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(programDir)));
                Environment.SetEnvironmentVariable("URE_BOOTSTRAP", $"file:///{programDir?.Replace('\\', '/')}/fundamental.ini");
                Environment.SetEnvironmentVariable("SOFFICE_HOME", installRoot);
                LogDebug($"FindLibreOfficeAsync: Found LibreOffice Portable at: {fullPath}");
                return fullPath;
            }
            
            // Check for LibreOffice.path file (from runtime installer)
            var pathFile = Path.Combine(appDirectory, "LibreOffice.path");
            // The file's trimmed text is treated as a full soffice path. Read errors, empty text
            // or a path that does not exist all fall through to the next probe.
            if (File.Exists(pathFile))
            {
                try
                {
                    var sofficePath = File.ReadAllText(pathFile).Trim();
                    if (!string.IsNullOrEmpty(sofficePath) && File.Exists(sofficePath))
                    {
                        var fullPath = Path.GetFullPath(sofficePath);
                        var programDir = Path.GetDirectoryName(fullPath);
                        var installRoot = Path.GetDirectoryName(programDir);
                        Environment.SetEnvironmentVariable("URE_BOOTSTRAP", $"file:///{programDir?.Replace('\\', '/')}/fundamental.ini");
                        Environment.SetEnvironmentVariable("SOFFICE_HOME", installRoot);
                        LogDebug($"FindLibreOfficeAsync: Found LibreOffice from registered path: {fullPath}");
                        return fullPath;
                    }
                }
                catch
                {
                    // Ignore errors reading path file
                }
            }
            
            // Check app directory root (for minimal LibreOffice bundles)
            var appRootSoffice = Path.Combine(appDirectory, "soffice.exe");
            LogDebug($"FindLibreOfficeAsync: Checking app root {appRootSoffice} - Exists: {File.Exists(appRootSoffice)}");
            // In the flat app-root layout, SOFFICE_HOME is the application directory itself rather
            // than its parent.
            if (File.Exists(appRootSoffice))
            {
                var fullPath = Path.GetFullPath(appRootSoffice);
                var programDir = Path.GetDirectoryName(fullPath);
                // For app root, the structure might be flat (program files directly in app dir)
                var installRoot = programDir; // Use app dir as root
                Environment.SetEnvironmentVariable("URE_BOOTSTRAP", $"file:///{programDir?.Replace('\\', '/')}/fundamental.ini");
                Environment.SetEnvironmentVariable("SOFFICE_HOME", installRoot ?? "");
                LogDebug($"FindLibreOfficeAsync: Found LibreOffice in app root at: {fullPath}");
                return fullPath;
            }

            // Flat layout: app\program\soffice.exe (no separate native\ tree, e.g. x64-only portable unzip)
            var appFlatProgram = Path.Combine(appDirectory, "program", "soffice.exe");
            LogDebug($"FindLibreOfficeAsync: Checking app root (flat) {appFlatProgram} - Exists: {File.Exists(appFlatProgram)}");
            // Here soffice.exe sits in <app>\program, so the install root works out to the
            // application directory.
            if (File.Exists(appFlatProgram))
            {
                var fullPath = Path.GetFullPath(appFlatProgram);
                var programDir = Path.GetDirectoryName(fullPath);
                var installRoot = Path.GetDirectoryName(programDir);
                Environment.SetEnvironmentVariable("URE_BOOTSTRAP", $"file:///{programDir?.Replace('\\', '/')}/fundamental.ini");
                Environment.SetEnvironmentVariable("SOFFICE_HOME", installRoot);
                LogDebug($"FindLibreOfficeAsync: Found LibreOffice in app root (flat) at: {fullPath}");
                return fullPath;
            }

            // Check the app's program folder for LibreOffice* subfolders (e.g. program\LibreOffice26.2\program\soffice.exe)
            var appRootLibreOffice = Path.Combine(appDirectory, "program");
            // This uses two passes. LibreOffice* folders are tried first so they beat other
            // subfolders, and then every subfolder is tried. Within a pass the order is whatever
            // GetDirectories returns, so with several versions present the winner follows
            // enumeration order.
            if (Directory.Exists(appRootLibreOffice))
            {
                try
                {
                    // First try LibreOffice* prefix folders
                    foreach (var chk in Directory.GetDirectories(appRootLibreOffice, "LibreOffice*"))
                    {
                        var sofficeCheck = Path.Combine(chk, "program", "soffice.exe");
                        LogDebug($"FindLibreOfficeAsync: Checking program/LibreOffice* {sofficeCheck} - Exists: {File.Exists(sofficeCheck)}");
                        if (File.Exists(sofficeCheck))
                        {
                            var fullPath = Path.GetFullPath(sofficeCheck);
                            var programDir = Path.GetDirectoryName(fullPath);
                            var installRoot = Path.GetDirectoryName(programDir);
                            Environment.SetEnvironmentVariable("URE_BOOTSTRAP", $"file:///{programDir?.Replace('\\', '/')}/fundamental.ini");
                            Environment.SetEnvironmentVariable("SOFFICE_HOME", installRoot);
                            LogDebug($"FindLibreOfficeAsync: Found LibreOffice in program/LibreOffice* at: {fullPath}");
                            return fullPath;
                        }
                    }

                    // Then try any subfolder with program/soffice.exe (e.g. LibreOffice26.2)
                    foreach (var subDir in Directory.GetDirectories(appRootLibreOffice))
                    {
                        var sofficeCandidate = Path.Combine(subDir, "program", "soffice.exe");
                        if (File.Exists(sofficeCandidate))
                        {
                            var fullPath = Path.GetFullPath(sofficeCandidate);
                            var programDir = Path.GetDirectoryName(fullPath);
                            var installRoot = Path.GetDirectoryName(programDir);
                            Environment.SetEnvironmentVariable("URE_BOOTSTRAP", $"file:///{programDir?.Replace('\\', '/')}/fundamental.ini");
                            Environment.SetEnvironmentVariable("SOFFICE_HOME", installRoot);
                            LogDebug($"FindLibreOfficeAsync: Found LibreOffice in program/{Path.GetFileName(subDir)}/program/ at: {fullPath}");
                            return fullPath;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An access or IO error ends both passes at once, and the search continues
                    // with the next probe.
                    LogDebug($"FindLibreOfficeAsync: Error scanning program directory: {ex.Message}");
                }
            }

            // The same two-pass scan runs on the application directory itself. A folder named
            // exactly LibreOffice also matches the pattern, so
            // <app>\LibreOffice\program\soffice.exe is returned by this pass.
            try
            {
                var versioned = Directory.GetDirectories(appDirectory, "LibreOffice*");
                foreach (var v in versioned)
                {
                    var sofficeCheck = Path.Combine(v, "program", "soffice.exe");
                    LogDebug($"FindLibreOfficeAsync: Checking app root (LibreOffice*) {sofficeCheck} - Exists: {File.Exists(sofficeCheck)}");
                    if (File.Exists(sofficeCheck))
                    {
                        var fullPath = Path.GetFullPath(sofficeCheck);
                        var programDir = Path.GetDirectoryName(fullPath);
                        var installRoot = Path.GetDirectoryName(programDir);
                        Environment.SetEnvironmentVariable("URE_BOOTSTRAP", $"file:///{programDir?.Replace('\\', '/')}/fundamental.ini");
                        Environment.SetEnvironmentVariable("SOFFICE_HOME", installRoot);
                        LogDebug($"FindLibreOfficeAsync: Found LibreOffice in app root (versioned) at: {fullPath}");
                        return fullPath;
                    }
                }
                
                // Also check for any subdirectory with program/soffice.exe (e.g. 26.1, 26.2)
                var subdirs = Directory.GetDirectories(appDirectory);
                foreach (var subDir in subdirs)
                {
                    var sofficeCandidate = Path.Combine(subDir, "program", "soffice.exe");
                    if (File.Exists(sofficeCandidate))
                    {
                        var fullPath = Path.GetFullPath(sofficeCandidate);
                        var programDir = Path.GetDirectoryName(fullPath);
                        var installRoot = Path.GetDirectoryName(programDir);
                        Environment.SetEnvironmentVariable("URE_BOOTSTRAP", $"file:///{programDir?.Replace('\\', '/')}/fundamental.ini");
                        Environment.SetEnvironmentVariable("SOFFICE_HOME", installRoot);
                        LogDebug($"FindLibreOfficeAsync: Found LibreOffice in app root (subdir {Path.GetFileName(subDir)}) at: {fullPath}");
                        return fullPath;
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug($"FindLibreOfficeAsync: App root scan error: {ex.Message}");
            }
            
            // Check for bundled LibreOffice in the application directory
            var bundledPaths = new[]
            {
                Path.Combine(appDirectory, "LibreOffice", "program", "soffice.exe"),
                Path.Combine(appDirectory, "LibreOffice", "program", "soffice.bin"),
                Path.Combine(appDirectory, "libreoffice", "program", "soffice.exe")
            };
            
            // soffice.bin is accepted as a hit here, and the returned path then points at that
            // file rather than an .exe.
            LogDebug("FindLibreOfficeAsync: Checking bundled paths...");
            foreach (var path in bundledPaths)
            {
                var exists = File.Exists(path);
                var dirExists = Directory.Exists(Path.GetDirectoryName(path));
                // The directory-exists flag is logged only, to show whether a bundle folder is
                // present without its executable.
                LogDebug($"FindLibreOfficeAsync: Checking {path} - Exists: {exists}, Directory exists: {dirExists}");
                if (exists)
                {
                    var fullPath = Path.GetFullPath(path);
                    LogDebug($"FindLibreOfficeAsync: Found bundled LibreOffice at: {fullPath}");
                    
                    // Set environment variables for bundled LibreOffice
                    var programDir = Path.GetDirectoryName(fullPath);
                    var installRoot = Path.GetDirectoryName(programDir);
                    
                    Environment.SetEnvironmentVariable("URE_BOOTSTRAP", $"file:///{programDir?.Replace('\\', '/')}/fundamental.ini");
                    Environment.SetEnvironmentVariable("SOFFICE_HOME", installRoot);
                    LogDebug($"FindLibreOfficeAsync: Set URE_BOOTSTRAP: {Environment.GetEnvironmentVariable("URE_BOOTSTRAP")}");
                    LogDebug($"FindLibreOfficeAsync: Set SOFFICE_HOME: {Environment.GetEnvironmentVariable("SOFFICE_HOME")}");
                    return fullPath;
                }
            }
            
            // Check for LibreOffice with version in app directory (e.g. LibreOffice-7.6.7)
            var versionedPath = Path.Combine(appDirectory, "LibreOffice");
            // This reaches one level deeper than the bundled list: <app>\LibreOffice\<any
            // folder>\program\soffice.exe.
            if (Directory.Exists(versionedPath))
            {
                var versionedDirs = Directory.GetDirectories(versionedPath);
                foreach (var dir in versionedDirs)
                {
                    var candidatePath = Path.Combine(dir, "program", "soffice.exe");
                    if (File.Exists(candidatePath))
                    {
                        var fullPath = Path.GetFullPath(candidatePath);
                        
                        var programDir = Path.GetDirectoryName(fullPath);
                        var installRoot = Path.GetDirectoryName(programDir);
                        
                        Environment.SetEnvironmentVariable("URE_BOOTSTRAP", $"file:///{programDir?.Replace('\\', '/')}/fundamental.ini");
                        Environment.SetEnvironmentVariable("SOFFICE_HOME", installRoot);
                        LogDebug($"FindLibreOfficeAsync: Found bundled LibreOffice (versioned) at: {fullPath}");
                        return fullPath;
                    }
                }
            }
            
            // Repo-relative minimal bundles under Output (from BuildMsi.ps1; optional LibreOffice-public from Build.ps1)
            var repoRelativePaths = new[]
            {
                Path.Combine("Output", "LibreOfficeMinimal", "program", "soffice.exe"),
                Path.Combine("Output", "staging", "LibreOffice", "program", "soffice.exe"),
                Path.Combine("Output", "QuattroProConverter", "LibreOffice", "program", "soffice.exe"),
                Path.Combine("Output", "LotusConverter", "LibreOffice", "program", "soffice.exe"),
                Path.Combine("JalmeTra", "Output", "LibreOfficeMinimal", "program", "soffice.exe"),
                Path.Combine("LegacyConverter", "Output", "LibreOfficeMinimal", "program", "soffice.exe"),
            };
            // Walks upward from the application directory, so the nearest ancestor containing a
            // bundle wins. With the default depth of 14 entries, up to 13 ancestors are examined.
            LogDebug("FindLibreOfficeAsync: Checking ancestor directories for Output\\... bundles...");
            foreach (var ancestor in EnumerateAncestorDirectories(appDirectory))
            {
                if (string.Equals(ancestor, appDirectory, StringComparison.OrdinalIgnoreCase))
                    continue;

                // At each ancestor the listed relative paths are tried in array order, so the
                // minimal bundle is preferred over staging and product output folders.
                foreach (var rel in repoRelativePaths)
                {
                    var candidate = Path.Combine(ancestor, rel);
                    var cExists = File.Exists(candidate);
                    LogDebug($"FindLibreOfficeAsync: repo-relative candidate {candidate} - Exists: {cExists}");
                    if (cExists)
                    {
                        var full = Path.GetFullPath(candidate);
                        ApplyStandardBundledLibreOfficeEnvironment(full);
                        LogDebug($"FindLibreOfficeAsync: Found LibreOffice via ancestor search at: {full}");
                        return full;
                    }
                }

                // After the listed bundles, a plain LibreOffice\program layout directly under the
                // ancestor is checked before moving one level up.
                var unpackedDir = Path.Combine(ancestor, "LibreOffice", "program", "soffice.exe");
                if (File.Exists(unpackedDir))
                {
                    var full = Path.GetFullPath(unpackedDir);
                    ApplyStandardBundledLibreOfficeEnvironment(full);
                    LogDebug($"FindLibreOfficeAsync: Found LibreOffice under ancestor (LibreOffice\\program) at: {full}");
                    return full;
                }
            }

            // Check standard system paths
            var systemPaths = new[]
            {
                @"C:\Program Files\LibreOffice\program\soffice.exe",
                @"C:\Program Files (x86)\LibreOffice\program\soffice.exe",
                @"C:\Program Files\LibreOffice 7\program\soffice.exe",
                @"C:\Program Files\LibreOffice 24\program\soffice.exe",
                @"C:\Program Files\LibreOffice 25\program\soffice.exe"
            };
            
            LogDebug("FindLibreOfficeAsync: Checking system paths...");
            // Fixed install paths are returned exactly as written, with no GetFullPath and no
            // environment variables set.
            foreach (var path in systemPaths)
            {
                var exists = File.Exists(path);
                LogDebug($"FindLibreOfficeAsync: Checking {path} - Exists: {exists}");
                if (exists)
                {
                    LogDebug($"FindLibreOfficeAsync: Found system LibreOffice at: {path}");
                    return path;
                }
            }

            // Check Program Files for any LibreOffice* folder (versioned or renamed)
            foreach (var pf in new[] { @"C:\Program Files", @"C:\Program Files (x86)" })
            {
                // Missing roots are skipped and enumeration errors are swallowed, so one
                // unreadable Program Files folder does not stop the other.
                if (!Directory.Exists(pf)) continue;
                try
                {
                    foreach (var chk in Directory.GetDirectories(pf, "LibreOffice*"))
                    {
                        var c = Path.Combine(chk, "program", "soffice.exe");
                        if (File.Exists(c))
                        {
                            LogDebug($"FindLibreOfficeAsync: Found system LibreOffice (glob) at: {c}");
                            return Path.GetFullPath(c);
                        }
                    }
                }
                catch { }
            }
            
            // Check user directory installations
            var userPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LibreOffice", "program", "soffice.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LibreOfficePortable", "App", "libreoffice", "program", "soffice.exe")
            };
            
            LogDebug("FindLibreOfficeAsync: Checking user/portable paths...");
            // Both user locations are returned as built, again without setting environment
            // variables.
            foreach (var path in userPaths)
            {
                var exists = File.Exists(path);
                LogDebug($"FindLibreOfficeAsync: Checking {path} - Exists: {exists}");
                if (exists)
                {
                    LogDebug($"FindLibreOfficeAsync: Found user/portable LibreOffice at: {path}");
                    return path;
                }
            }
            
            // Check PATH environment
            var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
            LogDebug($"FindLibreOfficeAsync: Checking PATH environment variable (length: {pathEnv.Length})...");
            // PATH is split on ';', the Windows separator. Blank entries are skipped and not
            // counted, and the first directory containing soffice.exe wins. Example: "C:\x;;C:\y"
            // counts two checked directories if neither holds soffice.exe.
            var pathDirs = pathEnv.Split(';');
            var checkedCount = 0;
            
            foreach (var dir in pathDirs)
            {
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    checkedCount++;
                    var path = Path.Combine(dir, "soffice.exe");
                    if (File.Exists(path))
                    {
                        var fullPath = Path.GetFullPath(path);
                        LogDebug($"FindLibreOfficeAsync: Found LibreOffice in PATH at: {fullPath} (checked {checkedCount} directories)");
                        return fullPath;
                    }
                }
            }
            
            LogDebug($"FindLibreOfficeAsync: LibreOffice not found after checking all locations (checked {checkedCount} PATH directories)");
            // Null tells the caller that no location matched; the environment variables are left
            // as they were.
            return null;
        });
    }

    public bool IsBundled { get; private set; }

    /// <summary>
    /// Resolves the log file path for this assembly based on the build product.
    /// Uses a product-specific LocalApplicationData folder so the log lands under
    /// %LOCALAPPDATA%\WordPerfectConverter\, %LOCALAPPDATA%\LotusConverter\,
    /// %LOCALAPPDATA%\QuattroProConverter\, or %LOCALAPPDATA%\DOSWordConverter\.
    /// </summary>
    public static string GetLogFilePath(ProductConfiguration product) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            product.StorageBaseName,
            "conversion_log.txt");

    /// <summary>
    /// Shares the per-product LocalApplicationData folder with the conversion log; the folder is
    /// not created here.
    /// </summary>
    public static string GetDebugLogFilePath(ProductConfiguration product) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            product.StorageBaseName,
            "debug_log.txt");

    /// <summary>
    /// The parameterless overload always resolves against the fixed configuration from
    /// ProductConfigurations.
    /// </summary>
    public static string GetLogFilePath() =>
        GetLogFilePath(ProductConfigurations.WordPerfect);

    /// <summary>
    /// Absolute path to the CSV timing log with a line per conversion —
    /// <c>conversion_timing.csv</c> in the product's timing log directory.
    /// </summary>
    public static string GetTimingLogFilePath(ProductConfiguration product) =>
        Path.Combine(ConversionTimingLog.GetDirectory(product), "conversion_timing.csv");

    /// <summary>
    /// Like the overload above, this ignores the running product and uses the same fixed
    /// configuration.
    /// </summary>
    public static string GetTimingLogFilePath() =>
        GetTimingLogFilePath(ProductConfigurations.WordPerfect);

    /// <summary>
    /// Appends one multi-line entry to LogFilePath and creates its folder if missing. Any exception
    /// is swallowed, so logging can never fail a conversion. The error text is converted through
    /// ConversionFailureMessages.ToUserFacing and written only for failures that carry a non-empty
    /// error.
    /// </summary>
    private void LogConversion(string sourcePath, string destinationPath, OutputFormat format, bool success, string? error = null)
    {
        try
        {
            var logDir = Path.GetDirectoryName(LogFilePath);
            if (!string.IsNullOrEmpty(logDir) && !Directory.Exists(logDir))
                Directory.CreateDirectory(logDir);

            var srcDir = Path.GetDirectoryName(sourcePath) ?? "";
            var srcFile = Path.GetFileName(sourcePath);
            var destDir = Path.GetDirectoryName(destinationPath) ?? "";
            var destFile = Path.GetFileName(destinationPath);
            var status = success ? "SUCCESS" : "FAILED";
            // The timestamp uses local time, not UTC, in a sortable year-first format.
            var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Lines end in "\n" on every platform, and the extra "\n" appended below leaves a
            // blank line between entries.
            var logEntry = $"[{time}] [{status}] Format: {format}\n" +
                           $"    Source Folder: {srcDir}\n" +
                           $"    Source File:   {srcFile}\n" +
                           $"    Dest Folder:   {destDir}\n" +
                           $"    Dest File:     {destFile}\n";

            if (!success && !string.IsNullOrEmpty(error))
            {
                error = ConversionFailureMessages.ToUserFacing(sourcePath, error);
                logEntry += $"    Error:         {error}\n";
            }
            logEntry += "\n";

            // LogLock is static, so appends from every ConversionService instance in the process
            // are serialized; writes from other processes are not covered.
            lock (LogLock)
            {
                File.AppendAllText(LogFilePath, logEntry);
            }
        }
        catch
        {
            // Ignore logging errors
        }
    }

    /// <summary>
    /// Nulling the pool after disposing it makes a repeated Dispose call a no-op.
    /// </summary>
    public void Dispose()
    {
        _profilePool?.Dispose();
        _profilePool = null;
    }

    /// <summary>
    /// Shared by all instances so that concurrent LogConversion calls do not interleave lines in
    /// the same file.
    /// </summary>
    private static readonly object LogLock = new();

    /// <summary>
    /// Ceiling on a single LibreOffice chunk conversion.
    /// Settable so a parent process (e.g. the QuattroPro /
    /// Lotus wizard) can raise the per-conversion ceiling for its multi-file jobs.
    /// </summary>
    public static TimeSpan LibreOfficeConversionTimeout { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// One (file × output format) pairing. <paramref name="EffectiveFormat"/> may
    /// differ from the user's selected <paramref name="Format"/>. <paramref name="OutputPath"/> is the
    /// reserved output path for this pairing.
    /// </summary>
    private readonly record struct ParallelFormatJob(
        OutputFormat Format,
        OutputFormat EffectiveFormat,
        string OutputPath);

    /// <summary>
    /// Groups one source file with the path to read it from, its size in bytes and the format jobs
    /// to produce from it.
    /// </summary>
    private sealed record ParallelFileWorkItem(
        WpdFileInfo File,
        string InputPath,
        long SourceBytes,
        List<ParallelFormatJob> FormatJobs);
}
