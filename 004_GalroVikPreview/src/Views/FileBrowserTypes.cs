namespace GalroVik.Preview.Views;

internal enum LibraryTabKind
{
    Document,
    Graph,
    Map,
    Help,
}

/// <summary>Which standard button row a <see cref="LibraryMessageDialog"/> shows.</summary>
public enum LibraryMessageButtons
{
    Ok,
    YesNo,
    OkCancel,
}

/// <summary>
/// Whether the bookmark dialog creates a bookmark or edits an existing one.
/// </summary>
public enum LibraryBookmarkDialogMode
{
    Add,
    Edit,
}
