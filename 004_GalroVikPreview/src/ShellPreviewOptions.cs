using System.IO;
using System.Windows;

namespace GalroVik.Preview;

/// <summary>
/// Only FormatId, ProductName and IsEntitled are required; the DLL path falls back to the shared
/// location.
/// </summary>
public sealed class ShellPreviewOptions
{
    /// <summary>Format identifier; also part of the engine DLL's folder and file name.</summary>
    public required string FormatId { get; init; }

    public required string ProductName { get; init; }

    /// <summary>
    /// Called to decide entitlement; no caching here, so each call re-evaluates.
    /// </summary>
    public required Func<bool> IsEntitled { get; init; }

    /// <summary>
    /// Optional actions; a null one means that entry point is not offered.
    /// </summary>
    public Action<Window>? Buy { get; init; }
    public Action<Window>? EnterKey { get; init; }
    /// <summary>
    /// Receives the owning window and the path of the file to convert.
    /// </summary>
    public Action<Window, string>? ConvertFile { get; init; }

    /// <summary>Path to the engine DLL. When omitted, the shared machine-wide path is used.</summary>
    public string? DllPath { get; init; }

    /// <summary>The DLL path to load: the explicit path if given, otherwise the shared one.</summary>
    public string ResolvedDllPath => DllPath ?? SharedDllPath(FormatId);

    /// <summary>The machine-wide engine location under the common program files folder,
    /// holding ExplorerPreviewShell.&lt;formatId&gt;.dll.</summary>
    public static string SharedDllPath(string formatId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
        "LandeBex", "Explorer Preview", formatId,
        "ExplorerPreviewShell." + formatId + ".dll");
}
