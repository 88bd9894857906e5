using System.IO;
using JalmeTra.App.Localization;

namespace JalmeTra.App.Purchasing;

/// <summary>
/// Plus-only Start Menu entry that opens the Conversion Library window directly
/// (launch argument <c>--library</c>). Slots in beside the existing WPD Converter
/// shortcut so users can reopen the library without going through the main window.
/// Created when Plus entitlement is present; removed otherwise.
/// </summary>
internal static class LibraryStartMenuShortcut
{
    public const string Arguments = "--library";

    private const string FolderName = "WPD Converter";
    private const string ShortcutName = "Conversion Library.lnk";

    /// <summary>
    /// Idempotent: called whenever entitlement may have changed, creating or deleting the shortcut
    /// to match.
    /// </summary>
    public static void Sync(bool plusEntitled)
    {
        try
        {
            if (plusEntitled)
                Create();
            else
                Remove();
        }
        catch
        {
            // Non-fatal: shortcut writing can fail.
        }
    }

    /// <summary>
    /// Lives in the per-user Start Menu Programs folder, beside the main shortcut folder.
    /// </summary>
    private static string GetShortcutPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            FolderName,
            ShortcutName);

    private static void Create()
    {
        var processPath = Environment.ProcessPath;
        // Without an existing executable path the shortcut would point nowhere, so nothing is
        // written.
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
            return;

        var shortcutPath = GetShortcutPath();
        var directory = Path.GetDirectoryName(shortcutPath);
        // CreateShortcut does not create missing folders, and Save fails if the folder is absent.
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // Late-bound so no Shell COM type library is referenced.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
            return;

        var shellInstance = Activator.CreateInstance(shellType);
        if (shellInstance is null)
            return;

        var shortcut = shellType.InvokeMember(
            "CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod,
            null,
            shellInstance,
            new object[] { shortcutPath });
        if (shortcut is null)
            return;

        var shortcutType = shortcut.GetType();
        Set(shortcutType, shortcut, "TargetPath", processPath);
        Set(shortcutType, shortcut, "Arguments", Arguments);
        Set(shortcutType, shortcut, "WorkingDirectory", Path.GetDirectoryName(processPath) ?? "");
        // WindowStyle 1 is a normal window.
        Set(shortcutType, shortcut, "WindowStyle", 1);
        Set(shortcutType, shortcut, "Description", Strings.Shortcut_LibraryDescription);
        // ",0" selects the first icon resource in the executable.
        Set(shortcutType, shortcut, "IconLocation", processPath + ",0");
        // Nothing is written to disk until Save; the COM objects are left for the runtime to
        // release.
        shortcutType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
    }

    private static void Remove()
    {
        var shortcutPath = GetShortcutPath();
        // Missing shortcut is not an error, so repeated removal is harmless.
        if (File.Exists(shortcutPath))
            File.Delete(shortcutPath);
    }

    /// <summary>
    /// Late-bound property set on the COM shortcut object.
    /// </summary>
    private static void Set(Type type, object target, string property, object value)
        => type.InvokeMember(property, System.Reflection.BindingFlags.SetProperty, null, target, new[] { value });
}
