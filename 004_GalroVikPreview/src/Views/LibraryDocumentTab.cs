using System.ComponentModel;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

/// <summary>
/// An open tab of the library window: a document (with its own preview surface), the help page,
/// or the graph / map dashboards, which draw in the window's own panels.
/// </summary>
internal sealed class LibraryDocumentTab : INotifyPropertyChanged
{
    private LibraryTabPreviewSurface? _surface;
    private bool _isActive;

    public LibraryDocumentTab(LibraryIndexDocument file, LibraryTabKind kind)
    {
        File = file;
        Kind = kind;
    }

    public LibraryDocumentTab(LibraryIndexDocument file, LibraryTabKind kind, LibraryTabPreviewSurface surface)
        : this(file, kind)
    {
        _surface = surface;
    }

    /// <summary>A tab without a file (help, graph, map); a prewarmed surface may be reused for help.</summary>
    public static LibraryDocumentTab CreateSpecial(LibraryTabKind kind, LibraryTabPreviewSurface? reuse = null) =>
        reuse != null ? new LibraryDocumentTab(null!, kind, reuse) : new LibraryDocumentTab(null!, kind);

    /// <summary>Documents and help show in a preview surface; graph and map use the window's panels.</summary>
    public static bool UsesPreviewSurface(LibraryTabKind kind) =>
        kind is LibraryTabKind.Document or LibraryTabKind.Help;

    public Guid Id { get; } = Guid.NewGuid();
    public LibraryTabKind Kind { get; }
    public LibraryIndexDocument File { get; private set; }
    public LibraryTabPreviewSurface Surface => _surface ??= new LibraryTabPreviewSurface();
    public bool IsLoaded { get; set; }
    public DateTime LastActivatedUtc { get; set; }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            _isActive = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
        }
    }

    public string Title => Kind switch
    {
        LibraryTabKind.Graph => LibraryStrings.Tab_RelationshipGraph,
        LibraryTabKind.Map => LibraryStrings.Tab_PhotoMap,
        LibraryTabKind.Help => LibraryStrings.Common_Help,
        _ => File?.Title ?? "",
    };

    public string ToolTipText => File?.RelativePath ?? Title;

    /// <summary>Shows another file in this tab; its content loads again on the next show.</summary>
    public void ReplaceFile(LibraryIndexDocument file)
    {
        File = file;
        IsLoaded = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToolTipText)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
