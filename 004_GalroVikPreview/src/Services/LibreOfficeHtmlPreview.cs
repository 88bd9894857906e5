/*
 * Converts spreadsheet and presentation files to HTML by running a LibreOffice `soffice.exe`
 * headless conversion, then caches the result on disk. `TryConvert` first checks for a cached page
 * keyed by the file's full path and last-write time. On a miss it copies the source into a
 * throwaway work directory and runs soffice there with a private user profile. It then picks the
 * produced page, inlines the files written beside it as data URIs, saves the page to the cache and
 * deletes the work directory. `FindSofficePath` resolves the executable once under a lock, unless
 * a configured path is present.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using GalroVik.Preview.Localization;

namespace GalroVik.Preview.Services;

/// <summary>
/// Uses portable LibreOffice (<c>soffice.exe</c>) to render legacy Office workbooks/decks to HTML
/// when WebView2 cannot load them as files and neither PdfPig nor Magick.NET wrote a cache hit.
/// </summary>
internal static class LibreOfficeHtmlPreview
{
    /// <summary>
    /// Lock that serialises reads and writes of the two lookup fields below.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _cachedSofficePath;
    /// <summary>
    /// Once set, a failed search leaves `_cachedSofficePath` null and no second search runs, so
    /// only a configured path can supply soffice afterwards.
    /// </summary>
    private static bool _lookupAttempted;

    /// <summary>
    /// Reports support for exactly three extensions, case-insensitive and with or without the dot;
    /// for example "XLS" normalises to ".xls" and passes.
    /// </summary>
    public static bool CanPreview(string extension)
    {
        var ext = NormalizeExtension(extension);
        return ext is ".xls" or ".ods" or ".pptx";
    }

    /// <summary>Runs <c>soffice --headless --convert-to html</c> and returns HTML through the temp sandbox.</summary>
    public static string TryConvert(string absolutePath, string pageTitle, out string? error)
    {
        // Callers get an empty string plus a non-null error on failure, and non-empty HTML with a
        // null error on success.
        error = null;
        try
        {
            if (!File.Exists(absolutePath))
            {
                error = LibraryStrings.Preview_FileNotFound;
                return string.Empty;
            }

            var soffice = FindSofficePath();
            if (string.IsNullOrWhiteSpace(soffice))
            {
                error = MissingSofficeError(HostUsesLibreOfficePreview);
                return string.Empty;
            }

            var ext = NormalizeExtension(Path.GetExtension(absolutePath));
            // Picks an export filter by format: ".xls" and ".ods" use the Calc HTML filter and
            // ".pptx" uses the Impress one. Any other extension falls back to plain "html".
            var convertTo = ext switch
            {
                ".xls" or ".ods" => "html:HTML (StarCalc)",
                ".pptx" => "html:impress_html_Export",
                _ => "html",
            };

            var cacheDir = GetCacheDir();
            Directory.CreateDirectory(cacheDir);
            var lastWrite = File.GetLastWriteTimeUtc(absolutePath).Ticks;
            // The key changes whenever the file is saved again, so stale pages are never reused;
            // for example "C:\Data\Book.XLS" becomes "c:\data\book.xls|" followed by its UTC tick
            // count before hashing.
            var keyInput = Path.GetFullPath(absolutePath).ToLowerInvariant() + "|" + lastWrite;
            var keyHash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(keyInput))).ToLowerInvariant();
            var cachePath = Path.Combine(cacheDir, keyHash + ".html");
            // A cache hit skips soffice entirely; the stored page already has its images inlined
            // and only goes through wrapping again.
            if (File.Exists(cachePath))
                return WrapIfNeeded(File.ReadAllText(cachePath, Encoding.UTF8), pageTitle);

            // A fresh name per call, "w" plus the first 12 hex digits of a GUID, lets concurrent
            // conversions in the same cache folder stay apart.
            var workDir = Path.Combine(cacheDir, "w" + Guid.NewGuid().ToString("N")[..12]);
            Directory.CreateDirectory(workDir);
            try
            {
                // Copy source into the work directory using the ORIGINAL extension (soffice
                // infers format from file extension; inext/* prefixes are not auto-detected).
                var copyName = "in" + ext;
                var copyPath = Path.Combine(workDir, copyName);
                // soffice reads and writes only inside the work directory, so the source file is
                // never touched.
                File.Copy(absolutePath, copyPath, overwrite: true);

                // UserInstallation inside workDir avoids "user profile locked".
                var userProfile = new Uri(workDir).AbsoluteUri;
                // `--outdir .` resolves against `WorkingDirectory`, which is set to the work
                // directory, so the output lands beside the "in" copy.
                var args =
                    "--headless --invisible --nofirststartwizard --norestore --nolockcheck " +
                    $"-env:UserInstallation={userProfile} " +
                    "-env:SAL_DISABLE_PRINTERLIST=1 " +
                    $"--convert-to \"{convertTo}\" --outdir . \"{copyName}\"";

                // Standard error is redirected so that its text can become the error message when
                // no page is produced.
                var psi = new ProcessStartInfo
                {
                    FileName = soffice,
                    Arguments = args,
                    WorkingDirectory = workDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };

                var programDir = Path.GetDirectoryName(soffice);
                if (!string.IsNullOrEmpty(programDir))
                {
                    // Portable LibreOffice kits need the same URE/fundamental bootstrap the shell
                    // scripts set before invoking soffice.
                    var fundamental = Path.Combine(programDir, "fundamental.ini");
                    if (File.Exists(fundamental))
                        psi.Environment["URE_BOOTSTRAP"] = "file:///" + fundamental.Replace('\\', '/');

                    // `SOFFICE_HOME` is the parent of the program folder, that is, the install
                    // root.
                    var home = Directory.GetParent(programDir)?.FullName;
                    if (!string.IsNullOrEmpty(home))
                        psi.Environment["SOFFICE_HOME"] = home;
                }

                // A null process throws, and the outer catch turns it into the error text.
                using var proc = Process.Start(psi) ?? throw new InvalidOperationException(LibraryStrings.LibreOffice_StartFailed);
                // Waits at most 120,000 ms, which is two minutes, before treating the run as hung.
                if (!proc.WaitForExit(120_000))
                {
                    try { proc.Kill(entireProcessTree: true); } catch { /* ignore */ }
                    error = LibraryStrings.LibreOffice_TimedOut;
                    return string.Empty;
                }

                // Sorting on a boolean descending puts the expected "in.html" first; if that name
                // is absent, the newest HTML file wins.
                var produced = Directory.GetFiles(workDir, "*.html")
                    .OrderByDescending(f => f.Equals(Path.Combine(workDir, "in.html"), StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();

                if (produced == null || !File.Exists(produced))
                {
                    var stderr = proc.StandardError.ReadToEnd();
                    error = string.IsNullOrWhiteSpace(stderr) ? LibraryStrings.LibreOffice_NoOutput : stderr.Trim();
                    return string.Empty;
                }

                var html = File.ReadAllText(produced, Encoding.UTF8);
                // Pictures and charts are written beside the page; they go into it as data URIs,
                // because the work directory is deleted below and the page is shown from elsewhere.
                foreach (var extra in Directory.GetFiles(workDir).Where(f => f != produced && f != copyPath))
                {
                    // When the lookup gives no MIME type for the extension, "image/png" is
                    // assumed.
                    var mime = EpubHtmlPreview.ImageMime(Path.GetExtension(extra)) ?? "image/png";
                    html = html.Replace($"\"{Path.GetFileName(extra)}\"",
                        $"\"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(extra))}\"");
                }
                // A failed cache write is ignored; the page is still returned and the next call
                // simply converts again.
                try { File.WriteAllText(cachePath, html, Encoding.UTF8); } catch { /* ignore */ }
                return WrapIfNeeded(html, pageTitle);
            }
            finally
            {
                // Runs on every exit path, including the timeout and no-output returns, so no work
                // directory is left behind unless deletion itself fails.
                try
                {
                    if (Directory.Exists(workDir))
                        Directory.Delete(workDir, recursive: true);
                }
                catch
                {
                    /* ignore */
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including copy, start or read failures, becomes its message with an
            // empty result.
            error = ex.Message;
            return string.Empty;
        }
    }

    /// <summary>True when the host uses the LibreOffice preview backend (or no bootstrap options are configured).</summary>
    internal static bool HostUsesLibreOfficePreview =>
        !PreviewBootstrap.IsConfigured || PreviewBootstrap.Options.UsesLibreOfficePreview;

    /// <summary>
    /// User-visible reason when soffice is missing — never mention magick/ImageMagick for OpenTTD hosts
    /// unless this copy is running as its own DLL backend.
    /// </summary>
    internal static string MissingSofficeError(bool usesLibreOfficePreview)
    {
        // Chooses between two user-facing texts depending on whether the host runs the LibreOffice
        // backend.
        if (usesLibreOfficePreview)
            return
                "LibreOffice preview backend not found (expected soffice.exe next to Library_pmdconvertcopy.exe under "
                + "<smartindex>\\...\\pmdconvertcopy\\).";

        return
            "LibreOffice preview backend not found. In ELSAVEL-correct-openttd use "
            + "PMDCONVERT_LIB_BACKEND=libreoffice and Library_pmdconvertcopy.exe (see docs/PREVIEW_BACKENDS.md). "
            + "Fixed standalone DLL builds use magick.exe — that is not used for HTM/XLS/DOC/PPTX.";
    }

    public static string? FindSofficePath()
    {
        lock (Gate)
        {
            // The configured path is checked on every call and overrides any cached result, so
            // setting it later still takes effect.
            if (TryExistingFile(PreviewBootstrap.IsConfigured ? PreviewBootstrap.Options.SofficePath : null) is { } configured)
            {
                _cachedSofficePath = configured;
                _lookupAttempted = true;
                return configured;
            }

            // Later calls reuse the first search's outcome, even when that outcome is null.
            if (_lookupAttempted)
                return _cachedSofficePath;

            _lookupAttempted = true;
            _cachedSofficePath = LocateSoffice();
            return _cachedSofficePath;
        }
    }

    private static string? LocateSoffice()
    {
        // The search is rooted at the application's base directory, not the current working
        // directory.
        var baseDir = AppContext.BaseDirectory;
        // Candidates are produced lazily, so the search stops at the first existing file and later
        // steps such as the directory scans never run.
        foreach (var candidate in EnumerateSofficeCandidates(baseDir))
        {
            if (TryExistingFile(candidate) is { } resolved)
                return resolved;
        }

        return null;
    }

    private static IEnumerable<string> EnumerateSofficeCandidates(string baseDir)
    {
        // Bundled next to Library_pmdconvertcopy.exe — only spot we ship offline.
        yield return Path.Combine(baseDir, "LibreOffice", "program", "soffice.exe");
        // Fixed layouts beside the application are tried first, before any parent folder or system
        // location.
        yield return Path.Combine(baseDir, "LibreOfficePortable", "App", "libreoffice", "program", "soffice.exe");
        yield return Path.Combine(baseDir, "LO", "program", "soffice.exe");
        yield return Path.Combine(baseDir, "soffice.exe");
        yield return Path.Combine(baseDir, "program", "soffice.exe");

        DirectoryInfo? dir = null;
        // A base directory that cannot be wrapped leaves `dir` null, which skips the parent walk.
        try { dir = new DirectoryInfo(baseDir); }
        catch { dir = null; }

        // Walks at most eight levels, starting with the base directory itself at i = 0 and
        // stopping early at the drive root, where `Parent` is null.
        for (var i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
        {
            yield return Path.Combine(dir.FullName, "LibreOffice", "program", "soffice.exe");
            yield return Path.Combine(dir.FullName, "LO", "program", "soffice.exe");
            // Dev-tree output only — not the pmdconvertcopy project root.
            yield return Path.Combine(dir.FullName, "Output", "LibreOfficeMinimal", "program", "soffice.exe");
            yield return Path.Combine(dir.FullName, "Output", "LibreOffice", "program", "soffice.exe");
            yield return Path.Combine(dir.FullName, "Output", "staging", "LibreOffice", "program", "soffice.exe");
        }

        // Standard install folders are tried before the wildcard scan below.
        yield return @"C:\Program Files\LibreOffice\program\soffice.exe";
        yield return @"C:\Program Files (x86)\LibreOffice\program\soffice.exe";
        yield return @"C:\Program Files\LibreOffice 7\program\soffice.exe";
        yield return @"C:\Program Files\LibreOffice 24\program\soffice.exe";
        yield return @"C:\Program Files\LibreOffice 25\program\soffice.exe";
        foreach (var root in new[] { @"C:\Program Files", @"C:\Program Files (x86)" })
        {
            if (!Directory.Exists(root))
                continue;

            IEnumerable<string> dirs = Array.Empty<string>();
            // An unreadable root yields no candidates instead of ending the search.
            try { dirs = Directory.GetDirectories(root, "LibreOffice*"); }
            catch { /* ignore */ }

            foreach (var d in dirs)
                yield return Path.Combine(d, "program", "soffice.exe");
        }

        // Each PATH entry is tried last; blank entries, such as those left by "a;;b", are skipped.
        foreach (var p in (Environment.GetEnvironmentVariable("PATH") ?? "")
                 .Split(Path.PathSeparator))
        {
            if (!string.IsNullOrWhiteSpace(p))
                yield return Path.Combine(p, "soffice.exe");
        }
    }

    private static string? TryExistingFile(string? path)
    {
        try
        {
            // Returns the absolute form of an existing file, or null; invalid path characters and
            // access errors also give null.
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                ? Path.GetFullPath(path)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pages are stored under the user's local application data, beneath the configured storage
    /// name.
    /// </summary>
    private static string GetCacheDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            PreviewBootstrap.Options.StorageBaseName, "ConversionLibrary", "lo-html-preview");

    /// <summary>
    /// Ensures the result is a full document: empty input stays empty, and text already containing
    /// an "&lt;html" tag is returned unchanged.
    /// </summary>
    private static string WrapIfNeeded(string html, string pageTitle)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;
        if (html.Contains("<html", StringComparison.OrdinalIgnoreCase))
            return html;
        // A blank title falls back to the localised default, and the title is HTML-encoded before
        // insertion.
        var safeTitle = string.IsNullOrWhiteSpace(pageTitle) ? LibraryStrings.Preview_Title : pageTitle;
        return $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>{System.Net.WebUtility.HtmlEncode(safeTitle)}</title></head><body>{html}</body></html>";
    }

    private static string NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return string.Empty;
        // Adds a missing leading dot and lowercases the result, so "PPTX" and ".pptx" both become
        // ".pptx"; null or blank input gives an empty string.
        var ext = extension.StartsWith('.') ? extension : "." + extension;
        return ext.ToLowerInvariant();
    }
}
