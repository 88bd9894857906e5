using System.Diagnostics;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Finds and runs the MiKTeX tools (pdflatex, dvipdfmx/dvipdfm, dvipng): the MiKTeX bundled next to
/// the app, else the first ones on PATH (any TeX distribution's programs of the same names).
/// </summary>
public static class LatexEquationRenderer
{
    public static bool IsAvailable => FindBinDir() != null;

    public static string? FindPdfLatex() => FindTool("pdflatex");

    public static string? FindDvipdf() => FindTool("dvipdfmx") ?? FindTool("dvipdfm");

    public static string? FindDvipng() => FindTool("dvipng");

    /// <summary>The folder holding the TeX programs, put first on PATH for the tools' own children.</summary>
    public static string? FindBinDir()
    {
        var tool = FindPdfLatex() ?? FindDvipdf() ?? FindDvipng();
        return tool is null ? null : Path.GetDirectoryName(tool);
    }

    /// <summary>Runs a TeX tool in <paramref name="workDir"/>; killed after <paramref name="timeoutMs"/>.</summary>
    public static void RunTool(string exe, string args, string workDir, string binDir, int timeoutMs)
    {
        var startInfo = new ProcessStartInfo(exe, args)
        {
            WorkingDirectory = workDir,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        startInfo.Environment["PATH"] = binDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

        using var process = Process.Start(startInfo)!;
        process.StandardInput.Close();
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!process.WaitForExit(timeoutMs))
        {
            try { process.Kill(true); } catch { /* best effort */ }
        }
    }

    private static string? FindTool(string name)
    {
        var baseDir = AppContext.BaseDirectory;
        var dirs = new List<string>
        {
            Path.Combine(baseDir, "MiKTeX", "texmfs", "install", "miktex", "bin", "x64"),
            Path.Combine(baseDir, "MiKTeX", "miktex", "bin", "x64"),
        };
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));

        return dirs.SelectMany(d => new[] { Path.Combine(d, name + ".exe"), Path.Combine(d, name) })
            .FirstOrDefault(File.Exists);
    }
}
