/*
 * Keeps the preview UI settings in a JSON file under the user's local application data folder, in
 * a subfolder named by the storage base name. LoadOrCreate builds the path and reads the file
 * once. If the file is absent, unreadable or malformed, it falls back to defaults. Each property
 * then reads and writes a private in-memory State object, and nothing reaches disk until Save
 * rewrites the whole file. Callers must call Save after changing any setting they want kept.
 */
using System;
using System.IO;
using System.Text.Json;

namespace GalroVik.Preview;

/// <summary>
/// JSON file in LocalAppData: <c>%LOCALAPPDATA%\{StorageBaseName}\preview-settings.json</c>
/// (<see cref="PreviewHostOptions.StorageBaseName"/>).
/// </summary>
public sealed class JsonPreviewSettingsStore : IPreviewSettingsStore
{
    /// <summary>
    /// The same options are used for reading and writing, so camel-case keys such as
    /// "showTreePanel" round-trip between Save and LoadOrCreate.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;
    /// <summary>
    /// The single mutable object behind every property; only the reference is readonly, so each
    /// setter changes this shared instance in place.
    /// </summary>
    private readonly State _state;

    private JsonPreviewSettingsStore(string path, State state)
    {
        _path = path;
        _state = state;
    }

    public static JsonPreviewSettingsStore LoadOrCreate(string storageBaseName)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            storageBaseName);
        // The folder is created up front so that a later Save has somewhere to write even when no
        // settings file exists yet.
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "preview-settings.json");
        State state;
        if (File.Exists(path))
        {
            try
            {
                // A file holding the JSON literal null deserializes to null, and the ?? keeps
                // _state non-null. Keys missing from the file keep the initializers in State.
                state = JsonSerializer.Deserialize<State>(File.ReadAllText(path), JsonOptions) ?? new State();
            }
            catch
            {
                // Any read or parse failure discards the whole file's contents and starts from
                // defaults rather than throwing to the host.
                state = new State();
            }
        }
        else
        {
            state = new State();
        }

        return new JsonPreviewSettingsStore(path, state);
    }

    public bool ShowTreePanel
    {
        get => _state.ShowTreePanel;
        set => _state.ShowTreePanel = value;
    }

    public bool ShowGraphPanel
    {
        get => _state.ShowGraphPanel;
        set => _state.ShowGraphPanel = value;
    }

    public bool ShowReaderPanel
    {
        get => _state.ShowReaderPanel;
        set => _state.ShowReaderPanel = value;
    }

    public bool ShowSearchPanel
    {
        get => _state.ShowSearchPanel;
        set => _state.ShowSearchPanel = value;
    }

    public bool ShowNavPanel
    {
        get => _state.ShowNavPanel;
        set => _state.ShowNavPanel = value;
    }

    public bool SearchPanelDefaultOnApplied
    {
        get => _state.SearchPanelDefaultOnApplied;
        set => _state.SearchPanelDefaultOnApplied = value;
    }

    public bool RightSidebarDefaultOnApplied
    {
        get => _state.RightSidebarDefaultOnApplied;
        set => _state.RightSidebarDefaultOnApplied = value;
    }

    public bool ShowLeftSidebar
    {
        get => _state.ShowLeftSidebar;
        set => _state.ShowLeftSidebar = value;
    }

    public bool ShowRightSidebar
    {
        get => _state.ShowRightSidebar;
        set => _state.ShowRightSidebar = value;
    }

    public bool TabsStacked
    {
        get => _state.TabsStacked;
        set => _state.TabsStacked = value;
    }

    public string LeftSidebarMode
    {
        get => _state.LeftSidebarMode;
        // Null, empty or whitespace input is stored as "Folder", so the setter never stores a
        // blank mode.
        set => _state.LeftSidebarMode = string.IsNullOrWhiteSpace(value) ? "Folder" : value;
    }

    public string LastLibraryFolderPath
    {
        get => _state.LastLibraryFolderPath;
        // Setting null stores an empty string instead.
        set => _state.LastLibraryFolderPath = value ?? "";
    }

    public bool LibraryOnboardingCompleted
    {
        get => _state.LibraryOnboardingCompleted;
        set => _state.LibraryOnboardingCompleted = value;
    }

    public bool AlwaysOpenLibraryAfterConvert
    {
        get => _state.AlwaysOpenLibraryAfterConvert;
        set => _state.AlwaysOpenLibraryAfterConvert = value;
    }

    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Serializes the full State each time. A failure leaves the previous file as it was,
            // and the caller gets no signal.
            File.WriteAllText(_path, JsonSerializer.Serialize(_state, JsonOptions));
        }
        catch
        {
            // ignore persistence errors
        }
    }

    /// <summary>
    /// These defaults match InMemoryPreviewSettingsStore, so both stores start from the same
    /// layout.
    /// </summary>
    private sealed class State
    {
        public bool ShowTreePanel { get; set; } = true;
        public bool ShowGraphPanel { get; set; } = true;
        public bool ShowReaderPanel { get; set; } = true;
        public bool ShowSearchPanel { get; set; } = true;
        public bool ShowNavPanel { get; set; } = false;
        public bool SearchPanelDefaultOnApplied { get; set; } = false;
        public bool ShowLeftSidebar { get; set; } = true;
        public bool ShowRightSidebar { get; set; } = true;
        public bool RightSidebarDefaultOnApplied { get; set; } = false;
        public bool TabsStacked { get; set; } = false;
        public string LeftSidebarMode { get; set; } = "Folder";
        public string LastLibraryFolderPath { get; set; } = "";
        public bool LibraryOnboardingCompleted { get; set; } = false;
        public bool AlwaysOpenLibraryAfterConvert { get; set; } = false;
    }
}
