namespace JalmeTra.Core.Conversion;

/// <summary>
/// Where converted files go. The first three names are the ones settings and presets store;
/// the others are the app's names for the same choices.
/// </summary>
public enum OutputMode
{
    InPlaceAlongside = 0,
    InPlaceReplace = 1,
    MirrorStructure = 2,
    Alongside = InPlaceAlongside,
    SameFolder = InPlaceAlongside,
    MixedInSourceFolder = InPlaceAlongside,
    Replace = InPlaceReplace,
    DeleteOriginals = InPlaceReplace,
    Mirror = MirrorStructure,
    SaveInDestination = MirrorStructure,
    OutputFolder = MirrorStructure,
    CustomFolder = MirrorStructure,
}

/// <summary>What to do when the output file already exists.</summary>
public enum ConflictResolution
{
    Overwrite = 0,
    Skip = 1,
    AutoRename = 2,
    Rename = AutoRename,
}

/// <summary>Where outputs of files found inside archives go.</summary>
public enum ArchiveOutputMode
{
    /// <summary>A "(converted)" folder beside the archive.</summary>
    SiblingFolder = 0,
    /// <summary>The sibling folder, zipped again as "-converted.zip".</summary>
    ReZip,
    /// <summary>The chosen destination folder, when there is one.</summary>
    FollowDestination,
}

/// <summary>Which converter handles an input.</summary>
public enum ConversionEngine
{
    LibreOffice = 0,
    AmiPro,
    SamnaWord,
    WordStar,
    WindowsXps,
    Latex,
    Pcl,
    ImageMagick,
    Ffmpeg,
    AmiDraw,
    DataPerfect,
    WordPerfectNotebook,
}

/// <summary>How one file-format job ended, for progress and charts.</summary>
public enum ConversionProgressOutcome
{
    Success,
    Failed,
    Skipped,
}

/// <summary>What a worker slot is doing.</summary>
public enum WorkerThreadState
{
    Idle,
    Working,
}

/// <summary>Kind of a WordPerfect forced page break; the default is a plain new page.</summary>
public enum WpdPageBreakKind
{
    Page = 0,
    OddPage,
}

/// <summary>A registered input extension: its output family and the engine that converts it.</summary>
public readonly record struct FormatEntry(OutputFamily Family, ConversionEngine Engine);
