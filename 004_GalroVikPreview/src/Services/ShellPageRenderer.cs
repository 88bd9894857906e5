using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GalroVik.Preview.Services;

/// <summary>
/// Managed binding to the rich-file component’s native page exporter
/// (<c>ExplorerPreview_RenderPages</c>) — the same engine behind the Explorer preview pane
/// (split-view page pane, ADR-019 Ext.3).
/// Every failure mode maps onto something the UI can say.
/// </summary>
public static class ShellPageRenderer
{
    /// <summary>
    /// Capacity of the details buffer in UTF-16 chars; the same value is passed to the native call,
    /// so the two must stay in step.
    /// </summary>
    private const int DetailsChars = 4096;
    /// <summary>
    /// HRESULT for ERROR_INVALID_DATA; the only code that reports the file as not this format
    /// rather than unreadable.
    /// </summary>
    private const int ErrorInvalidData = unchecked((int)0x8007000D);

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int RenderPagesFn(string formatId, string path, uint first, uint count,
        uint maxEdge, string outDir, out uint pageCount, StringBuilder details, uint detailsChars);

    /// <summary>
    /// One delegate per DLL path, case-insensitive as Windows paths are, so each library is loaded
    /// and bound once per process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RenderPagesFn> Loaded =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool IsInstalled(string dllPath) => File.Exists(dllPath);

    /// <summary>
    /// Renders up to <paramref name="count"/> pages starting at 0-based <paramref name="first"/>
    /// into <paramref name="outDir"/> as PNGs. The existing pages are returned in order (a short
    /// read near the end yields fewer), with the document’s native detail pairs.
    /// <paramref name="withDetails"/> false skips the details buffer.
    /// </summary>
    public static Task<ShellPages> RenderAsync(string dllPath, string formatId, string path,
        int first, int count, int maxEdge, string outDir, bool withDetails = true) =>
        Task.Run(() => Render(dllPath, formatId, path, first, count, maxEdge, outDir, withDetails));

    private static ShellPages Render(string dllPath, string formatId, string path, int first, int count,
        int maxEdge, string outDir, bool withDetails)
    {
        // Checked before any loading so a missing component never throws and never creates the
        // output folder.
        if (!File.Exists(dllPath))
        {
            return new ShellPages([], 0, "", [], ShellPagesError.ComponentMissing);
        }
        Directory.CreateDirectory(outDir);
        var details = withDetails ? new StringBuilder(DetailsChars) : null;
        int hr;
        uint pageCount;
        try
        {
            // GetOrAdd may run the factory more than once under contention; loading the same
            // library twice is harmless.
            var fn = Loaded.GetOrAdd(dllPath, static p =>
            {
                var module = NativeLibrary.Load(p);
                var export = NativeLibrary.GetExport(module, "ExplorerPreview_RenderPages");
                return Marshal.GetDelegateForFunctionPointer<RenderPagesFn>(export);
            });
            // Negative ints are cast straight to uint, so callers must pass non-negative first,
            // count and maxEdge. A zero buffer size tells the exporter to skip details.
            hr = fn(formatId, path, (uint)first, (uint)count, (uint)maxEdge, outDir,
                out pageCount, details, (uint)(withDetails ? DetailsChars : 0));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or BadImageFormatException)
        {
            return new ShellPages([], 0, "", [], ShellPagesError.ComponentMissing);
        }

        // Details are parsed even on failure so the UI can still show whatever the component
        // wrote.
        var (detailsValue, detailPairs) = ParseDetails(details?.ToString() ?? "");
        // Files are named 1-based: first 0 with count 3 looks for page1.png to page3.png; missing
        // files are dropped, so a short read returns fewer.
        var pages = Enumerable.Range(first + 1, count)
            .Select(n => Path.Combine(outDir, $"page{n}.png"))
            .Where(File.Exists)
            .ToList();
        // Zero pages is treated as failure even when hr succeeded; stale PNGs from an earlier run
        // in outDir would count as pages.
        if (hr < 0 || pages.Count == 0)
        {
            return new ShellPages(pages, (int)pageCount, detailsValue, detailPairs,
                hr == ErrorInvalidData ? ShellPagesError.NotThisFormat : ShellPagesError.Unreadable);
        }
        return new ShellPages(pages, (int)pageCount, detailsValue, detailPairs, ShellPagesError.None);
    }

    /// <summary>Details-buffer wire format: first line is the document summary/subject,
    /// followed by one <c>"Name: Value"</c> pair per line in the component’s order.</summary>
    public static (string Summary, IReadOnlyList<(string Name, string Value)> Details) ParseDetails(string text)
    {
        var fields = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (fields.Length == 0)
        {
            return ("", []);
        }
        var pairs = new List<(string, string)>();
        foreach (var pair in fields.Skip(1))
        {
            // Only the first ": " splits, so values may contain colons; lines without it, or
            // starting with it, are dropped.
            var split = pair.IndexOf(": ", StringComparison.Ordinal);
            if (split > 0)
            {
                pairs.Add((pair[..split], pair[(split + 2)..]));
            }
        }
        // Blank lines are removed first, so the summary is the first non-empty line.
        return (fields[0], pairs);
    }
}

public enum ShellPagesError
{
    None,
    ComponentMissing,
    NotThisFormat,
    Unreadable,
}
