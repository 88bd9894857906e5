using System.Diagnostics;
using System.IO;

namespace GalroVik.Preview.Services;

/// <summary>
/// Magick.NET P/Invokes magick.exe directly and does not honor shell <c>SET</c> overrides that official
/// portable <c>magick.bat</c> uses. Inject the same OpenCL/temp guards for child processes and in-proc calls.
/// </summary>
internal static class MagickCli
{
    /// <summary>
    /// Every read creates the directory, so callers can write into it immediately.
    /// </summary>
    public static string TempDirectory
    {
        get
        {
            var baseName = PreviewBootstrap.IsConfigured
                ? PreviewBootstrap.Options.StorageBaseName
                : "GalroVik";

            var dir = Path.Combine(Path.GetTempPath(), baseName, "imagemagick");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Call before any in-proc <c>Magick.Cmd</c> invocation.</summary>
    public static void ConfigureProcess()
    {
        // TempDirectory is read first so the folder exists before the variables point at it.
        var temp = TempDirectory;
        // These process-wide variables affect every later in-process Magick call and every child
        // started without an explicit environment.
        Environment.SetEnvironmentVariable("MAGICK_OCL_DEVICE", "OFF");
        Environment.SetEnvironmentVariable("MAGICK_TEMPORARY_PATH", temp);
        Environment.SetEnvironmentVariable("MAGICK_TMPDIR", temp);
        LibraryMagickNetPreview.DisableOpenCl();
    }

    public static void ApplyEnvironment(ProcessStartInfo startInfo, string magickExePath)
    {
        var magickDir = Path.GetDirectoryName(magickExePath);
        var temp = TempDirectory;

        // UseShellExecute=false children do not inherit a parent "cd magick-home".
        // magick.exe resolves delegates.xml and coders\*.xml from cwd/MAGICK_HOME; without
        // MAGICK_HOME it tries C:\Program Files\... and exits non-zero (no PNG written).
        startInfo.WorkingDirectory = temp;

        startInfo.Environment["MAGICK_OCL_DEVICE"] = "OFF";
        startInfo.Environment["MAGICK_TEMPORARY_PATH"] = temp;
        startInfo.Environment["MAGICK_TMPDIR"] = temp;

        // For a bare file name, only the temp and OpenCL settings are applied.
        if (string.IsNullOrEmpty(magickDir))
            return;

        // Magick.NET P/Invoke path does not apply portable magick.bat SETs — delegates.xml must resolve here.
        startInfo.Environment["MAGICK_HOME"] = magickDir;
        startInfo.Environment["MAGICK_CONFIGURE_PATH"] = magickDir;

        startInfo.Environment.TryGetValue("PATH", out var path);
        // The magick directory is prepended so that its own DLLs and delegates are found before
        // other copies on PATH.
        startInfo.Environment["PATH"] = magickDir + Path.PathSeparator + (path ?? "");
    }

    /// <summary>Writes the first frame of an image ImageMagick reads as a PNG; false when it cannot.</summary>
    public static async Task<bool> TryConvertToPngAsync(string? magickExePath, string sourcePath, string destinationPng)
    {
        if (string.IsNullOrEmpty(magickExePath))
            return false;
        var start = new ProcessStartInfo(magickExePath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        foreach (var arg in new[] { sourcePath + "[0]", "-auto-orient", destinationPng })
            start.ArgumentList.Add(arg);
        ApplyEnvironment(start, magickExePath);
        try
        {
            using var process = Process.Start(start);
            if (process == null)
                return false;
            var drain = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync().ConfigureAwait(false);
            await drain.ConfigureAwait(false);
            return process.ExitCode == 0 && File.Exists(destinationPng);
        }
        catch
        {
            return false;
        }
    }
}
