/*
 * Turns LaTeX input (a single source file, a folder, or a ZIP/RAR/7z project) into a PDF by
 * running MiKTeX tools, and also converts .dvi files to PDF or PNG. TryCompileToPdf first calls
 * TryResolveLatexSource, which picks a root file and extracts archives to a temp folder when
 * needed. TryCompileResolvedTexToPdf then writes a normalized copy of that root into a fresh temp
 * work folder and runs pdflatex several times, with the source folder as the working directory.
 * Tool lookup and process execution are delegated to LatexEquationRenderer. Temp folders are
 * removed through TryDeleteDirectory, which swallows its own errors.
 */
using System.IO.Compression;
using SharpCompress.Archives;
using SharpCompress.Common;
using JalmeTra.Core.Conversion.Sam;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// .tex / .ltx / .latex (pdflatex) handling via MiKTeX — a single LaTeX file, a folder with
/// .tex sources, or a ZIP/RAR/7z containing such a project.
/// </summary>
public static class LatexDocumentConverter
{
    /// <summary>
    /// Compared case-insensitively, so "Paper.TEX" matches.
    /// </summary>
    private static readonly string[] LatexExtensions = { ".tex", ".ltx", ".latex" };
    /// <summary>
    /// Base names, without extension, that win the root choice when a folder holds several
    /// candidates; for example, "main.tex" beats "a.tex".
    /// </summary>
    private static readonly string[] PreferredRootNames = { "main" };

    public static bool HasLatexExtension(string path)
    {
        // Path.GetExtension returns only the last extension, so "paper.tex.bak" gives ".bak" and
        // is rejected. An extensionless path gives an empty result and returns false.
        var ext = System.IO.Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && LatexExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    public static bool HasDviExtension(string path)
    {
        var ext = System.IO.Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && ext.Equals(".dvi", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsAvailable => LatexEquationRenderer.IsAvailable;

    /// <summary>DVI conversion is available when dvipdfmx/dvipdfm is found.</summary>
    public static bool CanConvertDvi => LatexEquationRenderer.FindDvipdf() != null;

    /// <summary>.tex / .ltx / .latex compile (pdflatex).</summary>
    public static bool CanCompileLatex => LatexEquationRenderer.FindPdfLatex() != null;

    /// <summary>True when <paramref name="path"/> is a folder containing at least one LaTeX root file.</summary>
    public static bool IsTexProjectDirectory(string path)
    {
        // A folder counts only when a LaTeX file sits at its top level; one with sources only in
        // subfolders returns false here.
        return !string.IsNullOrEmpty(path) && Directory.Exists(path) && TryFindRootTexFile(path, out _);
    }

    /// <summary>True when a ZIP/RAR/7z contains at least one .tex / .ltx / .latex entry.</summary>
    public static bool IsTexProjectArchive(string path)
    {
        // The checks are ordered from cheapest to costliest, and each rejection stops further
        // work.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return false;
        if (!ArchiveFormats.IsArchiveFile(path))
            return false;
        // EPUB files are ZIP containers, so they are excluded before the content scan. An EPUB
        // holding a .tex entry is therefore never treated as a TeX project.
        if (LooksLikeEpub(path))
            return false;
        return ArchiveContainsTexSources(path);
    }

    /// <summary>Picks the compile root among .tex/.ltx/.latex files at the top level of a folder.</summary>
    public static bool TryFindRootTexFile(string directory, out string rootTexPath)
    {
        // Set before any return so the out value is defined even on failure.
        rootTexPath = "";
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            return false;

        string[] candidates;
        try
        {
            // Sorting by file name makes the fallback choice deterministic. Enumeration errors,
            // such as denied access, are caught and reported as "no root".
            candidates = Directory.EnumerateFiles(directory)
                .Where(HasLatexExtension)
                .OrderBy(f => System.IO.Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            return false;
        }

        if (candidates.Length == 0)
            return false;
        // A lone candidate is returned whatever its name.
        if (candidates.Length == 1)
        {
            rootTexPath = candidates[0];
            return true;
        }

        // Only the base name is compared, so "Main.ltx" also matches "main".
        foreach (var preferred in PreferredRootNames)
        {
            var match = candidates.FirstOrDefault(f =>
                System.IO.Path.GetFileNameWithoutExtension(f).Equals(preferred, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                rootTexPath = match;
                return true;
            }
        }

        // With no preferred name present, the alphabetically first file wins; given "b.tex" and
        // "a.tex", "a.tex" is chosen.
        rootTexPath = candidates[0];
        return true;
    }

    /// <summary>
    /// Resolves conversion input to a concrete .tex / .ltx / .latex file. Archives are
    /// extracted to a temp folder (caller should delete <paramref name="cleanupDirectory"/> when done).
    /// </summary>
    public static bool TryResolveLatexSource(
        string? inputPath,
        out string sourcePath,
        out string? cleanupDirectory,
        out string? error)
    {
        // All out values are initialised up front so every return path leaves them defined;
        // sourcePath stays empty on failure.
        sourcePath = "";
        cleanupDirectory = null;
        error = null;

        if (string.IsNullOrEmpty(inputPath))
        {
            error = "LaTeX input path was empty.";
            return false;
        }

        // A LaTeX-named path that does not exist falls through the later checks and ends with the
        // "Not a recognised" error.
        if (HasLatexExtension(inputPath) && File.Exists(inputPath))
        {
            sourcePath = System.IO.Path.GetFullPath(inputPath);
            return true;
        }

        if (Directory.Exists(inputPath))
        {
            if (!TryFindRootTexFile(inputPath, out var root))
            {
                error = "No .tex / .ltx / .latex file was found at the root of this folder.";
                return false;
            }
            // This path comes from directory enumeration and is not passed through GetFullPath,
            // unlike the single-file branch.
            sourcePath = root;
            return true;
        }

        if (IsTexProjectArchive(inputPath))
        {
            var extractor = new ArchiveExtractor();
            var extract = extractor.Extract(inputPath);
            // An extraction that reports success but yields zero files is treated as failure, and
            // its folder is removed.
            if (!extract.Success || extract.FileCount == 0)
            {
                error = extract.Error ?? "Could not extract the TeX project archive.";
                TryDeleteDirectory(extract.ExtractRoot);
                return false;
            }

            // On success the caller owns this folder and must delete it; it is reset to null below
            // if no root is found.
            cleanupDirectory = extract.ExtractRoot;
            // The top level is searched first, then the whole tree. An archive that wraps
            // everything in one folder, such as "proj/main.tex", resolves only through the
            // recursive search.
            if (!TryFindRootTexFile(extract.ExtractRoot, out var root)
                && !TryFindRootTexFileRecursive(extract.ExtractRoot, out root))
            {
                error = "The archive was extracted but no .tex / .ltx / .latex root file was found.";
                TryDeleteDirectory(extract.ExtractRoot);
                cleanupDirectory = null;
                return false;
            }

            sourcePath = root;
            return true;
        }

        error = "Not a recognised LaTeX file, TeX project folder, or TeX project archive.";
        return false;
    }

    /// <summary>
    /// Compiles a LaTeX file, TeX project folder or archive to a PDF via pdflatex
    /// (extra passes for references/TOC).
    /// </summary>
    public static bool TryCompileToPdf(string? inputPath, string outputPdfPath, out string? error)
    {
        error = null;
        // On failure the resolver has already set error and removed any extraction folder.
        if (!TryResolveLatexSource(inputPath, out var texPath, out var cleanupDir, out error))
            return false;

        // The finally block deletes the extraction folder whether compilation succeeds, fails or
        // throws; by then the PDF has been copied to outputPdfPath.
        try
        {
            return TryCompileResolvedTexToPdf(texPath, outputPdfPath, out error);
        }
        finally
        {
            if (cleanupDir != null)
                TryDeleteDirectory(cleanupDir);
        }
    }

    /// <summary>
    /// Converts a TeX .dvi file to PDF using MiKTeX dvipdfmx (or dvipdfm),
    /// run from the .dvi's folder so resources next to it are found.
    /// </summary>
    public static bool TryConvertDviToPdf(string inputPath, string outputPdfPath, out string? error)
    {
        error = null;
        if (!File.Exists(inputPath))
        {
            error = "DVI input file was not found.";
            return false;
        }

        // Both the bin folder and the converter are required, because RunTool receives each of
        // them.
        var binDir = LatexEquationRenderer.FindBinDir();
        var converter = LatexEquationRenderer.FindDvipdf();
        if (binDir == null || converter == null)
        {
            error = "MiKTeX (dvipdfmx/dvipdfm) was not found. Install MiKTeX, or use a Legacy File Converter build " +
                    "that bundles it (-IncludeMiKTeXBundle).";
            return false;
        }

        // This folder becomes the tool's working directory, so only the bare file name is passed
        // on the command line.
        var dviDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(inputPath));
        if (string.IsNullOrEmpty(dviDir))
        {
            error = "Could not resolve the DVI source folder.";
            return false;
        }

        var outputDir = System.IO.Path.GetDirectoryName(outputPdfPath);
        // The output folder is created up front so the final File.Copy has a destination.
        if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
            Directory.CreateDirectory(outputDir);

        // A GUID in "N" format (32 hex digits, no hyphens) gives each run its own folder, so
        // concurrent conversions do not share output.
        var outDir = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "lfc-dvi-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(outDir);

        try
        {
            var outPdf = System.IO.Path.Combine(outDir, "document.pdf");
            // -o path then input file; run with DVI folder as cwd for \input / font resources.
            var dviName = System.IO.Path.GetFileName(inputPath);
            var args = $"-o \"{outPdf}\" \"{dviName}\"";
            // RunTool's result is not inspected; success is judged only by whether a non-empty PDF
            // appears.
            LatexEquationRenderer.RunTool(converter, args, dviDir, binDir, 180_000);

            if (!File.Exists(outPdf) || new FileInfo(outPdf).Length == 0)
            {
                error = "dvipdfmx/dvipdfm did not produce a PDF. Check that the .dvi file is valid and MiKTeX fonts are available.";
                return false;
            }

            // The final file is overwritten if present; the temp copy is removed in finally.
            File.Copy(outPdf, outputPdfPath, true);
            if (!File.Exists(outputPdfPath) || new FileInfo(outputPdfPath).Length == 0)
            {
                error = "Failed to write the DVI PDF to the output path.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = $"DVI to PDF conversion failed: {ex.Message}";
            return false;
        }
        finally
        {
            // The scratch folder is deleted on success too, after the copy has been made.
            TryDeleteDirectory(outDir);
        }
    }

    /// <summary>
    /// Rasterizes a .dvi file to PNG with MiKTeX dvipng.
    /// </summary>
    public static bool TryConvertDviToPng(string inputPath, string outputPngPath, out string? error)
    {
        error = null;
        if (!File.Exists(inputPath))
        {
            error = "DVI input file was not found.";
            return false;
        }

        var binDir = LatexEquationRenderer.FindBinDir();
        // Unlike the DVI-to-PDF path, dvipng writes straight to the final output path and no temp
        // folder is used.
        var dvipng = LatexEquationRenderer.FindDvipng();
        if (binDir == null || dvipng == null)
        {
            error = "MiKTeX (dvipng) was not found. Install MiKTeX, or use a Legacy File Converter build that bundles it (-IncludeMiKTeXBundle).";
            return false;
        }

        var dviDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(inputPath));
        if (string.IsNullOrEmpty(dviDir))
        {
            error = "Could not resolve the DVI source folder.";
            return false;
        }

        var outputDir = System.IO.Path.GetDirectoryName(outputPngPath);
        if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
            Directory.CreateDirectory(outputDir);

        try
        {
            // Any old output is removed first, so a stale PNG from an earlier run cannot pass the
            // existence check below.
            if (File.Exists(outputPngPath))
                File.Delete(outputPngPath);

            var dviName = System.IO.Path.GetFileName(inputPath);
            // -D 150 dpi, output file via -o
            var args = $"-D 150 -o \"{outputPngPath}\" \"{dviName}\"";
            // The DVI is named relative to dviDir, which is passed as the working directory.
            LatexEquationRenderer.RunTool(dvipng, args, dviDir, binDir, 180_000);

            // A missing or zero-length file is treated as failure, since the tool's exit status is
            // not checked.
            if (!File.Exists(outputPngPath) || new FileInfo(outputPngPath).Length == 0)
            {
                error = "dvipng did not produce a PNG.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = $"DVI to PNG conversion failed: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Expects a path already resolved to an existing LaTeX file; TryCompileToPdf supplies it after
    /// resolution and cleans up any extraction folder afterwards.
    /// </summary>
    private static bool TryCompileResolvedTexToPdf(string inputPath, string outputPdfPath, out string? error)
    {
        error = null;

        if (!File.Exists(inputPath))
        {
            error = "LaTeX input file was not found.";
            return false;
        }

        var binDir = LatexEquationRenderer.FindBinDir();
        var pdflatex = LatexEquationRenderer.FindPdfLatex();
        if (binDir == null || pdflatex == null)
        {
            error = "MiKTeX (pdflatex) was not found. Install MiKTeX, or use a Legacy File Converter build " +
                    "that bundles it (-IncludeMiKTeXBundle).";
            return false;
        }

        var texDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(inputPath));
        if (string.IsNullOrEmpty(texDir))
        {
            error = "Could not resolve the LaTeX source folder.";
            return false;
        }

        // Relative output paths with no folder part skip creation and are written relative to the
        // process's current directory.
        var outputDir = System.IO.Path.GetDirectoryName(outputPdfPath);
        if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
            Directory.CreateDirectory(outputDir);

        var workDir = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "lfc-tex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);

        try
        {
            // A fixed job name makes the output always "document.pdf" in workDir, whatever the
            // input is called.
            var baseName = "document";
            var workPdf = System.IO.Path.Combine(workDir, baseName + ".pdf");
            // Only the normalized main file is copied into workDir; other project files are not.
            // pdflatex runs with the source folder as cwd, so files referenced relative to it
            // are still found, while all output goes to workDir.
            var workTex = System.IO.Path.Combine(workDir, System.IO.Path.GetFileName(inputPath));
            var sourceText = File.ReadAllText(inputPath);
            // Only the root text is rewritten, by NormalizeLegacyLatexPackages; included files
            // keep their original content.
            File.WriteAllText(workTex, NormalizeLegacyLatexPackages(sourceText));

            var pdflatexWorkDir = texDir;
            // nonstopmode with halt-on-error keeps pdflatex from waiting for console input when a
            // LaTeX error occurs.
            var pdflatexArgs =
                $"-interaction=nonstopmode -halt-on-error -output-directory=\"{workDir}\" " +
                $"-jobname={baseName} \"{workTex}\"";

            LatexEquationRenderer.RunTool(pdflatex, pdflatexArgs, pdflatexWorkDir, binDir, 180_000);
            // A second run happens only when the first left no PDF or an empty one.
            if (!File.Exists(workPdf) || new FileInfo(workPdf).Length == 0)
            {
                // Retry once when the first pass produced no PDF.
                LatexEquationRenderer.RunTool(pdflatex, pdflatexArgs, pdflatexWorkDir, binDir, 180_000);
            }

            // Both passes have now failed, so the error names the two most common causes.
            if (!File.Exists(workPdf) || new FileInfo(workPdf).Length == 0)
            {
                error = "pdflatex did not produce a PDF. Check that the .tex file is a complete document " +
                        "(has \\documentclass) and that required packages are available in MiKTeX.";
                return false;
            }

            // One more pass so \tableofcontents/\ref resolve after auxiliary files exist.
            LatexEquationRenderer.RunTool(pdflatex, pdflatexArgs, pdflatexWorkDir, binDir, 180_000);

            // The copy overwrites an existing file at outputPdfPath.
            File.Copy(workPdf, outputPdfPath, true);
            if (!File.Exists(outputPdfPath) || new FileInfo(outputPdfPath).Length == 0)
            {
                error = "Failed to write the compiled PDF to the output path.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // File I/O exceptions are turned into an error string rather than thrown; the finally
            // block still removes workDir.
            error = $"LaTeX compilation failed: {ex.Message}";
            return false;
        }
        finally
        {
            TryDeleteDirectory(workDir);
        }
    }

    private static bool TryFindRootTexFileRecursive(string directory, out string rootTexPath)
    {
        rootTexPath = "";
        try
        {
            // Candidates are ordered by separator count, so shallower files come first, then by
            // file name. Given "x/a.tex" and "x/sub/b.tex", "x/a.tex" is ordered first.
            var candidates = Directory.EnumerateFiles(directory, "*.*", SearchOption.AllDirectories)
                .Where(HasLatexExtension)
                .OrderBy(f => f.Count(c => c == System.IO.Path.DirectorySeparatorChar || c == System.IO.Path.AltDirectorySeparatorChar))
                .ThenBy(f => System.IO.Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (candidates.Length == 0)
                return false;

            // A file named "main" is preferred at any depth. Given "x/a.tex" and "x/y/main.tex",
            // the deeper main file still wins; among several main files, the shallowest is taken.
            var main = candidates.FirstOrDefault(f =>
                System.IO.Path.GetFileNameWithoutExtension(f).Equals("main", StringComparison.OrdinalIgnoreCase));
            rootTexPath = main ?? candidates[0];
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static bool LooksLikeEpub(string path)
    {
        // The extension alone is enough; otherwise the file is probed for an EPUB "mimetype"
        // entry.
        if (System.IO.Path.GetExtension(path).Equals(".epub", StringComparison.OrdinalIgnoreCase))
            return true;

        try
        {
            // Opening a non-ZIP archive such as RAR or 7z throws, and the catch below reports
            // false.
            using var zip = ZipFile.OpenRead(path);
            var mimetype = zip.GetEntry("mimetype");
            if (mimetype == null)
                return false;

            using var stream = mimetype.Open();
            using var reader = new StreamReader(stream);
            var content = reader.ReadToEnd().Trim();
            // Surrounding whitespace is trimmed before comparison, and case is ignored.
            return content.Equals("application/epub+zip", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool ArchiveContainsTexSources(string archivePath)
    {
        try
        {
            // ZIP files are read with System.IO.Compression; other formats go through
            // SharpCompress.
            if (IsLikelyZip(archivePath))
            {
                using var zip = ZipFile.OpenRead(archivePath);
                // Entries with an empty Name are directory entries (a full name ending in a
                // slash), so they are skipped.
                return zip.Entries.Any(e =>
                    !string.IsNullOrEmpty(e.Name) && HasLatexExtension(e.FullName));
            }

            using var archive = ArchiveFactory.OpenArchive(archivePath, (SharpCompress.Readers.ReaderOptions?)null);
            // A null entry key is treated as empty, which has no extension and does not match.
            return archive.Entries.Any(e => !e.IsDirectory && HasLatexExtension(e.Key ?? ""));
        }
        catch
        {
            // A corrupt or unsupported archive counts as having no TeX sources.
            return false;
        }
    }

    private static bool IsLikelyZip(string path)
    {
        // The extension alone decides for ".zip"; other files are sniffed by content.
        if (System.IO.Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return true;

        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> header = stackalloc byte[4];
            // Checks for the ZIP local-file-header signature "PK\x03\x04". Files shorter than 4
            // bytes return false.
            return fs.Read(header) == 4 && header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Older sources often use <c>\usepackage{german}</c>, which breaks on modern
    /// MiKTeX and prevents PDF output even when the project is complete.
    /// </summary>
    internal static string NormalizeLegacyLatexPackages(string texContent)
    {
        // Null or empty text is returned unchanged.
        if (string.IsNullOrEmpty(texContent))
            return texContent;

        return texContent
            .Replace("\\usepackage{german}", "\\usepackage[ngerman]{babel}", StringComparison.Ordinal)
            .Replace("\\usepackage{german.sty}", "\\usepackage[ngerman]{babel}", StringComparison.Ordinal);
    }

    private static void TryDeleteDirectory(string? path)
    {
        try
        {
            // Directory.Exists returns false for null, so a null path is a no-op. Deletion is
            // recursive, and a failure leaves the folder behind.
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch
        {
            // Best effort.
        }
    }
}
