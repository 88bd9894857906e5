using System.Runtime.CompilerServices;
using Xunit;

namespace Program.Tests;

/// <summary>
/// Runs before any test: per-user data (trial counts, history, stores) goes to a fresh folder instead
/// of the user's own, the stand-in programs of stubs/bin come first on PATH, and the library is configured.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("program-tests-data").FullName);
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Program.slnx")))
            dir = dir.Parent;
        if (dir != null)
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // The library's stores put their files under the host's storage name once it is configured,
        // so it is configured before any test, not halfway through another's save and load.
        Preview.PreviewTestHost.Ensure();
    }

    /// <summary>Points ConversionService at Debian's LibreOffice through a LibreOffice.path file beside the tests.</summary>
    internal static string UseLibreOffice()
    {
        var soffice = new[] { "/usr/bin/soffice", "/usr/lib/libreoffice/program/soffice" }.First(File.Exists);
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LibreOffice.path"), soffice);
        return soffice;
    }
}

/// <summary>Tests that change process-wide settings such as PATH run alone, after the others.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection;
