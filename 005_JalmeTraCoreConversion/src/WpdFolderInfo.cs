namespace JalmeTra.Core.Conversion;

/// <summary>
/// Information about a folder containing WPD files.
/// </summary>
public class WpdFolderInfo
{
    public required string FullPath { get; init; }
    public required string RelativePath { get; init; }
    public required string FolderName { get; init; }
    /// <summary>
    /// Files holds only this folder's direct files; subfolder files are counted through SubFolders.
    /// </summary>
    public List<WpdFileInfo> Files { get; init; } = [];
    public List<WpdFolderInfo> SubFolders { get; init; } = [];
    public bool IsExpanded { get; set; } = true;

    /// <summary>Total number of WPD files in this folder and all subfolders.</summary>
    public int TotalFileCount => Files.Count + SubFolders.Sum(f => f.TotalFileCount);

    /// <summary>Number of selected WPD files in this folder and all subfolders.</summary>
    public int SelectedFileCount => Files.Count(f => f.IsSelected) + SubFolders.Sum(f => f.SelectedFileCount);
}
