/*
 * Reads and changes whether a native preview component has taken over a file format, loading the
 * needed export from its DLL on each call. Read turns the component's tab-separated status text
 * into a ShellTakeoverStatus. Set reads that status first and writes the per-user setting. When an
 * all-users entry also has to change, it then relaunches this executable elevated. TryRunElevated
 * recognises the argument layout Set builds, writes the machine-wide setting, and reports success
 * as exit code 0, which Set reads back as Done.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GalroVik.Preview.Services;

/// <summary>
/// Managed surface for the rich-file component’s preview-handler takeover (ADR-019 Ext.3).
/// The per-user scope is written directly; machine scope goes through elevating this same
/// executable with `--takeover`.
/// </summary>
public static class ShellTakeover
{
    public const string ElevatedArgument = "--takeover";
    /// <summary>
    /// Capacity of the status buffer, passed both to the StringBuilder and as the size argument of
    /// the native call.
    /// </summary>
    private const int StatusChars = 8192;

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int TakeoverStatusFn(string formatId, StringBuilder status, uint statusChars);

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int SetTakeoverFn(string formatId, int take, int machine);

    /// <summary>Status for one component; null when the DLL is absent or unreadable.</summary>
    public static ShellTakeoverStatus? Read(string dllPath, string formatId)
    {
        // A missing file, a missing export or a caught load failure all arrive here as null, so
        // callers cannot tell them apart.
        if (Export<TakeoverStatusFn>(dllPath, "ExplorerPreview_TakeoverStatus") is not { } status)
        {
            return null;
        }
        var text = new StringBuilder(StatusChars);
        // A negative return is treated as an HRESULT failure, and the buffer is then ignored.
        if (status(formatId, text, StatusChars) < 0)
        {
            return null;
        }
        var competitors = new List<string>();
        var takenFrom = new List<string>();
        bool on = false, competitorMachine = false, onMachine = false;
        // Each line is a tab-separated record of kind, scope and name; for example
        // "competitor<TAB>machine<TAB>Foo" adds Foo to competitors and sets competitorMachine.
        foreach (var line in text.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = line.Split('\t');
            // A line with a single field counts as per-user.
            var machine = fields.Length > 1 && fields[1] == "machine";
            switch (fields[0])
            {
                // Competitor lines without a name are skipped; names are de-duplicated
                // case-insensitively, but a duplicate machine-scoped line still sets the flag.
                case "competitor" when fields.Length > 2:
                    if (!competitors.Contains(fields[2], StringComparer.OrdinalIgnoreCase))
                    {
                        competitors.Add(fields[2]);
                    }
                    competitorMachine |= machine;
                    break;
                // Scope is not used for takenfrom lines, and duplicate names fall through the
                // switch unrecorded.
                case "takenfrom" when fields.Length > 2
                    && !takenFrom.Contains(fields[2], StringComparer.OrdinalIgnoreCase):
                    takenFrom.Add(fields[2]);
                    break;
                // Any "on" line sets IsOn whatever its field count; a machine-scoped one also sets
                // OnForAllUsers.
                case "on":
                    on = true;
                    onMachine |= machine;
                    break;
            }
        }
        return new ShellTakeoverStatus(competitors, takenFrom, on,
            CompetitorForAllUsers: competitorMachine, OnForAllUsers: onMachine);
    }

    /// <summary>
    /// Takes over (or releases) <paramref name="formatId"/>; all-users state escalates the
    /// change through UAC.
    /// </summary>
    public static ShellTakeoverResult Set(string dllPath, string formatId, bool take)
    {
        // The status is read before the write, so the all-users check below reflects the state
        // before the per-user change.
        var status = Read(dllPath, formatId);
        // The per-user write happens first; a null status, a missing export or a negative result
        // returns Failed before any elevation.
        if (status is null || Export<SetTakeoverFn>(dllPath, "ExplorerPreview_SetTakeover") is not { } write
            || write(formatId, take ? 1 : 0, machine: 0) < 0)
        {
            return ShellTakeoverResult.Failed;
        }
        // Taking over needs elevation only for an all-users competitor, and releasing needs it
        // only when the takeover is on for all users; for example, take with CompetitorForAllUsers
        // false returns Done right after the per-user write.
        if (!(take ? status.CompetitorForAllUsers : status.OnForAllUsers))
        {
            return ShellTakeoverResult.Done;
        }
        var exe = Environment.ProcessPath;
        if (exe is null)
        {
            return ShellTakeoverResult.Failed;
        }
        // The id goes into a single unquoted command line, so whitespace or a quote would change
        // how the child splits its arguments; such ids return Failed, while a null id passes.
        if (formatId is not null && formatId.Any(c => char.IsWhiteSpace(c) || c == '"'))
        {
            return ShellTakeoverResult.Failed;
        }
        try
        {
            // The runas verb with shell execute raises the UAC prompt; the arguments follow the
            // flag, format id, on/off layout that TryRunElevated parses.
            using var elevated = Process.Start(new ProcessStartInfo(
                exe, $"{ElevatedArgument} {formatId} {(take ? "on" : "off")}")
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            if (elevated is null)
            {
                return ShellTakeoverResult.Failed;
            }
            elevated.WaitForExit(60_000);
            // Only exit code 0 from the child counts as Done.
            return elevated.ExitCode == 0 ? ShellTakeoverResult.Done : ShellTakeoverResult.Failed;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return ShellTakeoverResult.Cancelled;  // UAC declined — unchanged for everyone
        }
    }

    /// <summary>
    /// Elevated child entry: `--takeover &lt;formatId&gt; on|off`, machine-wide, component-resolved.
    /// Returns false when this isn’t a takeover invocation.
    /// </summary>
    public static bool TryRunElevated(string[] args, Func<string, string> dllPathFor, out int exitCode)
    {
        exitCode = 0;
        // Needs at least three arguments, with the first equal to ElevatedArgument ignoring case;
        // otherwise exitCode stays 0 and the method returns false.
        if (args.Length < 3 || !string.Equals(args[0], ElevatedArgument, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Any third argument other than "on", ignoring case, means release.
        var take = string.Equals(args[2], "on", StringComparison.OrdinalIgnoreCase);
        var dll = dllPathFor(args[1]);
        // Writes with machine set to 1; the exit code is 0 only when the export exists and returns
        // a non-negative value, otherwise 1.
        exitCode = Export<SetTakeoverFn>(dll, "ExplorerPreview_SetTakeover") is { } write
            && write(args[1], take ? 1 : 0, machine: 1) >= 0 ? 0 : 1;
        return true;
    }

    /// <summary>
    /// Loads the module on every call with no caching, and returns null for a missing file, a
    /// missing export, or either of the two caught load exceptions.
    /// </summary>
    private static T? Export<T>(string dllPath, string name) where T : Delegate
    {
        if (!File.Exists(dllPath))
        {
            return null;
        }
        try
        {
            var module = NativeLibrary.Load(dllPath);
            return NativeLibrary.TryGetExport(module, name, out var export)
                ? Marshal.GetDelegateForFunctionPointer<T>(export)
                : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException)
        {
            return null;
        }
    }
}

public sealed record ShellTakeoverStatus(
    IReadOnlyList<string> Competitors,
    IReadOnlyList<string> TakenFrom,
    bool IsOn,
    bool CompetitorForAllUsers,
    bool OnForAllUsers)
{
    /// <summary>
    /// True when any competitor is listed or the takeover is on; TakenFrom entries alone do not
    /// count.
    /// </summary>
    public bool HasAnything => Competitors.Count > 0 || IsOn;
}

public enum ShellTakeoverResult
{
    Done,
    Cancelled,
    Failed,
}
