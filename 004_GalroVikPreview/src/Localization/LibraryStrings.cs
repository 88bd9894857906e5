/*
 * Maps each library-mode UI text to a string resource and resolves it again on every read. Every
 * typed property passes a fixed key to Get. Get asks a ResourceManager, built on first use from
 * the LibraryStrings resources in this class's own assembly, for that key in the static Culture,
 * and returns the key itself when no value is found. Only the ResourceManager is kept, so changing
 * Culture affects every later read but not strings callers already hold. Format works separately:
 * it fills a template under the thread's CurrentCulture, not Culture, so number and date
 * formatting can differ from the language of the text.
 */
namespace GalroVik.Preview.Localization;

/// <summary>
/// <para xml:space="preserve">Library mode strings. Call sites reference these as <c>LibraryStrings.Foo</c>;
/// lookups use <see cref="Culture"/>.</para>
/// </summary>
public static class LibraryStrings
{
    /// <summary>
    /// Holds the one ResourceManager once it exists. It is null until the ResourceManager getter
    /// first runs and is never reset afterwards, so every property shares the same instance.
    /// </summary>
    private static global::System.Resources.ResourceManager? resourceMan;

    /// <summary>
    /// <para xml:space="preserve">Resource lookup for this slice, created on first use.</para>
    /// </summary>
    public static global::System.Resources.ResourceManager ResourceManager
    {
        // Creates the manager on the first read and returns the stored instance after that, so
        // every lookup after the first skips construction.
        get {
            // ReferenceEquals tests the field against null directly, without going through any
            // equality operator.
            if (object.ReferenceEquals(resourceMan, null)) {
                // The base name must equal the namespace-qualified name of the embedded resources.
                // The compiled GalroVik.Preview.Localization.LibraryStrings.resources in this
                // assembly holds the default strings, and satellite assemblies for other cultures
                // are located relative to the same assembly. If the namespace or the .resx
                // location changes without this string, GetString finds no resources and throws
                // MissingManifestResourceException instead of returning null, so the key fallback
                // in Get never gets a chance to run.
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GalroVik.Preview.Localization.LibraryStrings", typeof(LibraryStrings).Assembly);
                // Storing the instance lets later reads skip construction. The constructor does
                // not read any strings itself; resource sets are loaded lazily inside GetString,
                // per culture, the first time each culture is asked for.
                resourceMan = temp;
            }
            // Never null at this point, because either the field was already set on entry or it
            // was assigned just above.
            return resourceMan;
        }
    }

    /// <summary>
    /// <para xml:space="preserve">Culture used by the typed properties for this slice.
    /// Defaults to InvariantCulture; set e.g. <c>LibraryStrings.Culture = CultureInfo.CurrentUICulture;</c>
    /// at startup to follow the system language.</para>
    /// </summary>
    public static global::System.Globalization.CultureInfo Culture { get; set; } = global::System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// <para xml:space="preserve">Looks up a resource value. Missing keys fall back to the key itself.</para>
    /// </summary>
    public static string Get(string key) => ResourceManager.GetString(key, Culture) ?? key;

    /// <summary>
    /// <para xml:space="preserve">Fills <c>{N}</c> holes in a template resource with the given arguments.</para>
    /// </summary>
    public static string Format(string template, params object[] args) =>
        string.Format(global::System.Globalization.CultureInfo.CurrentCulture, template, args);

    /// <summary>
    /// Every property below has this shape. The getter passes a literal key to Get and returns the
    /// result, with no backing field. Each read is therefore one ResourceManager lookup that uses
    /// Culture as it is at that moment. When no entry exists, the read returns the key text itself,
    /// so this property would yield "Agent_FolderHint". The literal decides which entry is read,
    /// not the property name, so renaming a property without its key string keeps showing the old
    /// entry.
    /// </summary>
    public static string Agent_FolderHint
    {
        get => Get("Agent_FolderHint");
    }

    /// <summary>
    /// The Agent_Health and Agent_IndexHealth entries are plain lookups. This class inserts no
    /// values into them; Format is the only member here that fills holes in a template, and a
    /// caller must pass the text to it explicitly.
    /// </summary>
    public static string Agent_HealthBackfilled
    {
        get => Get("Agent_HealthBackfilled");
    }

    public static string Agent_HealthLastSync
    {
        get => Get("Agent_HealthLastSync");
    }

    public static string Agent_HealthNotYet
    {
        get => Get("Agent_HealthNotYet");
    }

    public static string Agent_HealthPruned
    {
        get => Get("Agent_HealthPruned");
    }

    public static string Agent_IndexHealthHeader
    {
        get => Get("Agent_IndexHealthHeader");
    }

    public static string Agent_IndexHealthNoFolder
    {
        get => Get("Agent_IndexHealthNoFolder");
    }

    public static string Agent_IndexHealthSummary
    {
        get => Get("Agent_IndexHealthSummary");
    }

    public static string Agent_NoFolderOpenYet
    {
        get => Get("Agent_NoFolderOpenYet");
    }

    public static string Agent_OpenFolderBeforeRefresh
    {
        get => Get("Agent_OpenFolderBeforeRefresh");
    }

    public static string Agent_OpenFolderFirst
    {
        get => Get("Agent_OpenFolderFirst");
    }

    /// <summary>
    /// Agent_RefreshDone, Agent_RefreshDoneNoHealth and Agent_RefreshDonePruned are three
    /// independent entries, and the caller picks one. A missing variant falls back to its own key
    /// text, not to the base Agent_RefreshDone translation.
    /// </summary>
    public static string Agent_RefreshDone
    {
        get => Get("Agent_RefreshDone");
    }

    public static string Agent_RefreshDoneNoHealth
    {
        get => Get("Agent_RefreshDoneNoHealth");
    }

    public static string Agent_RefreshDonePruned
    {
        get => Get("Agent_RefreshDonePruned");
    }

    public static string Agent_RefreshFailed
    {
        get => Get("Agent_RefreshFailed");
    }

    public static string Agent_RefreshIndex
    {
        get => Get("Agent_RefreshIndex");
    }

    public static string Agent_Refreshing
    {
        get => Get("Agent_Refreshing");
    }

    public static string Agent_SearchIndexBody
    {
        get => Get("Agent_SearchIndexBody");
    }

    public static string Agent_SearchIndexHeader
    {
        get => Get("Agent_SearchIndexHeader");
    }

    public static string Agent_SettingsSubtitle
    {
        get => Get("Agent_SettingsSubtitle");
    }

    public static string Agent_ShowWelcomeTour
    {
        get => Get("Agent_ShowWelcomeTour");
    }

    public static string Agent_StartWalkthrough
    {
        get => Get("Agent_StartWalkthrough");
    }

    public static string Agent_TabGeneral
    {
        get => Get("Agent_TabGeneral");
    }

    public static string Agent_TabLibrary
    {
        get => Get("Agent_TabLibrary");
    }

    public static string Agent_WalkthroughBody
    {
        get => Get("Agent_WalkthroughBody");
    }

    public static string Agent_WalkthroughHeader
    {
        get => Get("Agent_WalkthroughHeader");
    }

    /// <summary>
    /// The title is looked up each time it is read. A window that sets its title once keeps the
    /// text from the Culture in force at that moment, even if Culture is reassigned later.
    /// </summary>
    public static string Agent_WindowTitle
    {
        get => Get("Agent_WindowTitle");
    }

    /// <summary>
    /// With Culture set to a specific culture such as fr-FR, ResourceManager searches fr-FR, then
    /// the neutral fr, then the default resources in the main assembly. Get returns the literal
    /// "Bookmark_ActiveTabTooltip" only when all three lack the entry.
    /// </summary>
    public static string Bookmark_ActiveTabTooltip
    {
        get => Get("Bookmark_ActiveTabTooltip");
    }

    public static string Bookmark_AddTitle
    {
        get => Get("Bookmark_AddTitle");
    }

    /// <summary>
    /// Bookmark_DefaultGroupName and Bookmark_NewGroupDefault are distinct keys. Translating or
    /// changing one leaves the other as it was.
    /// </summary>
    public static string Bookmark_DefaultGroupName
    {
        get => Get("Bookmark_DefaultGroupName");
    }

    public static string Bookmark_DialogTitle
    {
        get => Get("Bookmark_DialogTitle");
    }

    public static string Bookmark_EditTitle
    {
        get => Get("Bookmark_EditTitle");
    }

    public static string Bookmark_Empty
    {
        get => Get("Bookmark_Empty");
    }

    public static string Bookmark_FilterTooltip
    {
        get => Get("Bookmark_FilterTooltip");
    }

    public static string Bookmark_GroupLabel
    {
        get => Get("Bookmark_GroupLabel");
    }

    public static string Bookmark_GroupTooltip
    {
        get => Get("Bookmark_GroupTooltip");
    }

    public static string Bookmark_MenuBookmark
    {
        get => Get("Bookmark_MenuBookmark");
    }

    public static string Bookmark_MenuRemove
    {
        get => Get("Bookmark_MenuRemove");
    }

    public static string Bookmark_MenuRemoveGroup
    {
        get => Get("Bookmark_MenuRemoveGroup");
    }

    public static string Bookmark_NewGroupDefault
    {
        get => Get("Bookmark_NewGroupDefault");
    }

    public static string Bookmark_NewGroupPrompt
    {
        get => Get("Bookmark_NewGroupPrompt");
    }

    public static string Bookmark_NewGroupTitle
    {
        get => Get("Bookmark_NewGroupTitle");
    }

    public static string Bookmark_NewGroupTooltip
    {
        get => Get("Bookmark_NewGroupTooltip");
    }

    public static string Bookmark_OpenFileFirst
    {
        get => Get("Bookmark_OpenFileFirst");
    }

    public static string Bookmark_PathLabel
    {
        get => Get("Bookmark_PathLabel");
    }

    /// <summary>
    /// Get returns resource text raw. If this confirmation carries {N} holes, the caller must pass
    /// it through Format; read directly, the braces appear in the UI unchanged.
    /// </summary>
    public static string Bookmark_RemoveGroupConfirm
    {
        get => Get("Bookmark_RemoveGroupConfirm");
    }

    public static string Bookmark_RemoveGroupTitle
    {
        get => Get("Bookmark_RemoveGroupTitle");
    }

    public static string Bookmark_SearchTooltip
    {
        get => Get("Bookmark_SearchTooltip");
    }

    /// <summary>
    /// The five Bookmark_Status entries are separate texts. Which one is shown for an outcome such
    /// as a duplicate or a moved file is decided by callers, not here.
    /// </summary>
    public static string Bookmark_StatusAlreadyBookmarked
    {
        get => Get("Bookmark_StatusAlreadyBookmarked");
    }

    public static string Bookmark_StatusBookmarked
    {
        get => Get("Bookmark_StatusBookmarked");
    }

    public static string Bookmark_StatusFileNotFound
    {
        get => Get("Bookmark_StatusFileNotFound");
    }

    public static string Bookmark_StatusMoved
    {
        get => Get("Bookmark_StatusMoved");
    }

    public static string Bookmark_StatusUpdated
    {
        get => Get("Bookmark_StatusUpdated");
    }

    public static string Bookmark_TitleLabel
    {
        get => Get("Bookmark_TitleLabel");
    }

    /// <summary>
    /// Each read of a Common_ entry, such as Common_OK, is a fresh lookup. Nothing in this class
    /// caches the returned string, so many reads of the same property cost one lookup each.
    /// </summary>
    public static string Common_Add
    {
        get => Get("Common_Add");
    }

    public static string Common_Apply
    {
        get => Get("Common_Apply");
    }

    public static string Common_BrowseEllipsis
    {
        get => Get("Common_BrowseEllipsis");
    }

    public static string Common_Cancel
    {
        get => Get("Common_Cancel");
    }

    public static string Common_Clear
    {
        get => Get("Common_Clear");
    }

    public static string Common_Close
    {
        get => Get("Common_Close");
    }

    public static string Common_CollapseAll
    {
        get => Get("Common_CollapseAll");
    }

    public static string Common_ConversionLibrary
    {
        get => Get("Common_ConversionLibrary");
    }

    public static string Common_Copy
    {
        get => Get("Common_Copy");
    }

    /// <summary>
    /// Common_CopyFailedMessage and Common_CopyFailedTitle are two keys. A missing message shows
    /// "Common_CopyFailedMessage" even when the title entry exists, because each key falls back
    /// only to itself.
    /// </summary>
    public static string Common_CopyFailedMessage
    {
        get => Get("Common_CopyFailedMessage");
    }

    public static string Common_CopyFailedTitle
    {
        get => Get("Common_CopyFailedTitle");
    }

    public static string Common_CouldNotOpenFile
    {
        get => Get("Common_CouldNotOpenFile");
    }

    public static string Common_Delete
    {
        get => Get("Common_Delete");
    }

    public static string Common_Done
    {
        get => Get("Common_Done");
    }

    public static string Common_EditEllipsis
    {
        get => Get("Common_EditEllipsis");
    }

    public static string Common_Error
    {
        get => Get("Common_Error");
    }

    public static string Common_ExpandAll
    {
        get => Get("Common_ExpandAll");
    }

    public static string Common_ExportFailed
    {
        get => Get("Common_ExportFailed");
    }

    /// <summary>
    /// The count is not part of this lookup. Suppose the text holds a hole such as {0:N0} and is
    /// passed to Format with 1234. Because Format uses CurrentCulture, the result reads 1,234 under
    /// en-US and 1.234 under de-DE, even while Culture stays InvariantCulture.
    /// </summary>
    public static string Common_FileCount
    {
        get => Get("Common_FileCount");
    }

    public static string Common_Folder
    {
        get => Get("Common_Folder");
    }

    public static string Common_GoToParentFolder
    {
        get => Get("Common_GoToParentFolder");
    }

    public static string Common_Help
    {
        get => Get("Common_Help");
    }

    public static string Common_HudSample
    {
        get => Get("Common_HudSample");
    }

    public static string Common_No
    {
        get => Get("Common_No");
    }

    public static string Common_NoEmbeddedIccProfile
    {
        get => Get("Common_NoEmbeddedIccProfile");
    }

    public static string Common_OK
    {
        get => Get("Common_OK");
    }

    public static string Common_Open
    {
        get => Get("Common_Open");
    }

    public static string Common_OpenExternally
    {
        get => Get("Common_OpenExternally");
    }

    public static string Common_OpenInDefaultApp
    {
        get => Get("Common_OpenInDefaultApp");
    }

    public static string Common_OpenInNewTab
    {
        get => Get("Common_OpenInNewTab");
    }

    public static string Common_Remove
    {
        get => Get("Common_Remove");
    }

    public static string Common_RenameEllipsis
    {
        get => Get("Common_RenameEllipsis");
    }

    public static string Common_RootFolder
    {
        get => Get("Common_RootFolder");
    }

    public static string Common_Save
    {
        get => Get("Common_Save");
    }

    public static string Common_SaveEllipsis
    {
        get => Get("Common_SaveEllipsis");
    }

    public static string Common_Search
    {
        get => Get("Common_Search");
    }

    public static string Common_Settings
    {
        get => Get("Common_Settings");
    }

    public static string Common_ShowInExplorer
    {
        get => Get("Common_ShowInExplorer");
    }

    public static string Common_ShowInFileExplorer
    {
        get => Get("Common_ShowInFileExplorer");
    }

    /// <summary>
    /// Common_UnitB through Common_UnitGB are four separate lookups. This class does no size
    /// arithmetic and does not choose a unit; it only returns each label's text.
    /// </summary>
    public static string Common_UnitB
    {
        get => Get("Common_UnitB");
    }

    public static string Common_UnitGB
    {
        get => Get("Common_UnitGB");
    }

    public static string Common_UnitKB
    {
        get => Get("Common_UnitKB");
    }

    public static string Common_UnitMB
    {
        get => Get("Common_UnitMB");
    }

    public static string Common_Up
    {
        get => Get("Common_Up");
    }

    public static string Common_Yes
    {
        get => Get("Common_Yes");
    }

    /// <summary>
    /// Complete_ entries resolve like all the others. A missing entry shows its key, for example
    /// "Complete_Title", so an absent translation appears as visible key text rather than as an
    /// empty string.
    /// </summary>
    public static string Complete_AlwaysOpenLibrary
    {
        get => Get("Complete_AlwaysOpenLibrary");
    }

    public static string Complete_BrowseConvertedFiles
    {
        get => Get("Complete_BrowseConvertedFiles");
    }

    public static string Complete_CheckoutFailed
    {
        get => Get("Complete_CheckoutFailed");
    }

    public static string Complete_ChipIndex
    {
        get => Get("Complete_ChipIndex");
    }

    public static string Complete_ChipNavigate
    {
        get => Get("Complete_ChipNavigate");
    }

    public static string Complete_ChipPreview
    {
        get => Get("Complete_ChipPreview");
    }

    public static string Complete_ChipSearch
    {
        get => Get("Complete_ChipSearch");
    }

    public static string Complete_EnterKey
    {
        get => Get("Complete_EnterKey");
    }

    public static string Complete_EnterPlusKey
    {
        get => Get("Complete_EnterPlusKey");
    }

    public static string Complete_FileRowTooltip
    {
        get => Get("Complete_FileRowTooltip");
    }

    public static string Complete_HideOffers
    {
        get => Get("Complete_HideOffers");
    }

    public static string Complete_HideOffersTooltip
    {
        get => Get("Complete_HideOffersTooltip");
    }

    public static string Complete_InputSize
    {
        get => Get("Complete_InputSize");
    }

    public static string Complete_LearnMorePlus
    {
        get => Get("Complete_LearnMorePlus");
    }

    public static string Complete_LeaveReview
    {
        get => Get("Complete_LeaveReview");
    }

    public static string Complete_More
    {
        get => Get("Complete_More");
    }

    public static string Complete_MoreFiles
    {
        get => Get("Complete_MoreFiles");
    }

    public static string Complete_NoOutputFolder
    {
        get => Get("Complete_NoOutputFolder");
    }

    public static string Complete_OpenInLibrary
    {
        get => Get("Complete_OpenInLibrary");
    }

    public static string Complete_OpenPlusPageFailed
    {
        get => Get("Complete_OpenPlusPageFailed");
    }

    public static string Complete_OutputSize
    {
        get => Get("Complete_OutputSize");
    }

    public static string Complete_PlusExperience
    {
        get => Get("Complete_PlusExperience");
    }

    public static string Complete_PlusPromoBody
    {
        get => Get("Complete_PlusPromoBody");
    }

    public static string Complete_PlusSubtitleDefault
    {
        get => Get("Complete_PlusSubtitleDefault");
    }

    public static string Complete_PlusSubtitleEntitled
    {
        get => Get("Complete_PlusSubtitleEntitled");
    }

    public static string Complete_PurchasePlus
    {
        get => Get("Complete_PurchasePlus");
    }

    /// <summary>
    /// Complete_PurchasePlusPrice and Complete_UnlockPlusPrice carry whatever text the resource
    /// entry holds. No price is computed or stored in this class.
    /// </summary>
    public static string Complete_PurchasePlusPrice
    {
        get => Get("Complete_PurchasePlusPrice");
    }

    public static string Complete_PurchaseStandard
    {
        get => Get("Complete_PurchaseStandard");
    }

    public static string Complete_PurchaseTitle
    {
        get => Get("Complete_PurchaseTitle");
    }

    public static string Complete_RecentLibraries
    {
        get => Get("Complete_RecentLibraries");
    }

    public static string Complete_SaveCsv
    {
        get => Get("Complete_SaveCsv");
    }

    public static string Complete_SavePdfReport
    {
        get => Get("Complete_SavePdfReport");
    }

    /// <summary>
    /// Four separate entries serve the same subtitle. No plural rule is applied here, so a caller
    /// must choose Default, None, One or Many itself. For example, a count of 1 needs the One entry
    /// to read correctly.
    /// </summary>
    public static string Complete_SeeFilesSubtitleDefault
    {
        get => Get("Complete_SeeFilesSubtitleDefault");
    }

    public static string Complete_SeeFilesSubtitleMany
    {
        get => Get("Complete_SeeFilesSubtitleMany");
    }

    public static string Complete_SeeFilesSubtitleNone
    {
        get => Get("Complete_SeeFilesSubtitleNone");
    }

    public static string Complete_SeeFilesSubtitleOne
    {
        get => Get("Complete_SeeFilesSubtitleOne");
    }

    public static string Complete_SeeFilesTitle
    {
        get => Get("Complete_SeeFilesTitle");
    }

    public static string Complete_StatFailed
    {
        get => Get("Complete_StatFailed");
    }

    public static string Complete_StatSkipped
    {
        get => Get("Complete_StatSkipped");
    }

    public static string Complete_StatSuccess
    {
        get => Get("Complete_StatSuccess");
    }

    public static string Complete_StatTime
    {
        get => Get("Complete_StatTime");
    }

    public static string Complete_StatTotal
    {
        get => Get("Complete_StatTotal");
    }

    /// <summary>
    /// If this text is filled through Format with a percent specifier, the percent sign, spacing
    /// and decimal separator follow CurrentCulture rather than Culture.
    /// </summary>
    public static string Complete_SuccessRate
    {
        get => Get("Complete_SuccessRate");
    }

    public static string Complete_Title
    {
        get => Get("Complete_Title");
    }

    public static string Complete_UnlockPlus
    {
        get => Get("Complete_UnlockPlus");
    }

    public static string Complete_UnlockPlusPrice
    {
        get => Get("Complete_UnlockPlusPrice");
    }

    public static string Complete_ViewLog
    {
        get => Get("Complete_ViewLog");
    }

    public static string Complete_ViewOutputFolder
    {
        get => Get("Complete_ViewOutputFolder");
    }

    /// <summary>
    /// Csv_, Xlsx_ and Sqlite_ entries are interleaved here. Their order in the class has no
    /// effect, because lookup goes only by the key string.
    /// </summary>
    public static string Csv_EmptyMeta
    {
        get => Get("Csv_EmptyMeta");
    }

    public static string Csv_Meta
    {
        get => Get("Csv_Meta");
    }

    public static string Csv_MetaTruncated
    {
        get => Get("Csv_MetaTruncated");
    }

    public static string Csv_SnippetColumns
    {
        get => Get("Csv_SnippetColumns");
    }

    public static string Xlsx_NoSheets
    {
        get => Get("Xlsx_NoSheets");
    }

    /// <summary>
    /// Xlsx_NoSheets and Xlsx_SheetCount are separate entries, so the empty case uses its own key
    /// rather than a count of 0 passed into a template. Sqlite_NoTables and Sqlite_TableCount below
    /// follow the same split.
    /// </summary>
    public static string Xlsx_SheetCount
    {
        get => Get("Xlsx_SheetCount");
    }

    public static string Xlsx_Sheets
    {
        get => Get("Xlsx_Sheets");
    }

    public static string Csv_NoRows
    {
        get => Get("Csv_NoRows");
    }

    public static string Sqlite_NoTables
    {
        get => Get("Sqlite_NoTables");
    }

    public static string Sqlite_TableCount
    {
        get => Get("Sqlite_TableCount");
    }

    public static string Sqlite_Tables
    {
        get => Get("Sqlite_Tables");
    }

    /// <summary>
    /// Epub_ChapterFallback is an ordinary entry. Get never uses it as a fallback for other Epub_
    /// keys; the only fallback Get applies is the key text itself.
    /// </summary>
    public static string Epub_ChapterFallback
    {
        get => Get("Epub_ChapterFallback");
    }

    public static string Epub_ChapterUnreadable
    {
        get => Get("Epub_ChapterUnreadable");
    }

    public static string Epub_MissingContainer
    {
        get => Get("Epub_MissingContainer");
    }

    public static string Epub_NoChapterContent
    {
        get => Get("Epub_NoChapterContent");
    }

    public static string Epub_NoChapters
    {
        get => Get("Epub_NoChapters");
    }

    public static string Epub_NoRootfile
    {
        get => Get("Epub_NoRootfile");
    }

    public static string Epub_NoSpine
    {
        get => Get("Epub_NoSpine");
    }

    public static string Epub_OpfNotFound
    {
        get => Get("Epub_OpfNotFound");
    }

    /// <summary>
    /// Export_Query, Export_ResultCount and Export_SearchResultsTitle are read when an export asks
    /// for them. An export produced after Culture changes therefore uses the new language.
    /// </summary>
    public static string Export_Query
    {
        get => Get("Export_Query");
    }

    public static string Export_ResultCount
    {
        get => Get("Export_ResultCount");
    }

    public static string Export_SearchResultsTitle
    {
        get => Get("Export_SearchResultsTitle");
    }

    /// <summary>
    /// There are eight FileType_ entries, and each is a lookup returning display text. Nothing in
    /// this class maps files or extensions to them.
    /// </summary>
    public static string FileType_Audio
    {
        get => Get("FileType_Audio");
    }

    public static string FileType_Document
    {
        get => Get("FileType_Document");
    }

    public static string FileType_Image
    {
        get => Get("FileType_Image");
    }

    public static string FileType_Pdf
    {
        get => Get("FileType_Pdf");
    }

    public static string FileType_Presentation
    {
        get => Get("FileType_Presentation");
    }

    public static string FileType_Spreadsheet
    {
        get => Get("FileType_Spreadsheet");
    }

    public static string FileType_Sqlite
    {
        get => Get("FileType_Sqlite");
    }

    public static string FileType_Video
    {
        get => Get("FileType_Video");
    }

    public static string Find_BoxTooltip
    {
        get => Get("Find_BoxTooltip");
    }

    public static string Find_CloseTooltip
    {
        get => Get("Find_CloseTooltip");
    }

    public static string Find_NextTooltip
    {
        get => Get("Find_NextTooltip");
    }

    public static string Find_PdfSearchUnavailable
    {
        get => Get("Find_PdfSearchUnavailable");
    }

    public static string Find_PreviousTooltip
    {
        get => Get("Find_PreviousTooltip");
    }

    /// <summary>
    /// If Find_StatusMatch holds holes for a position and a total, Format inserts the numbers under
    /// CurrentCulture. Read through Get alone, the holes stay as literal braces.
    /// </summary>
    public static string Find_StatusMatch
    {
        get => Get("Find_StatusMatch");
    }

    public static string Find_StatusNotAvailable
    {
        get => Get("Find_StatusNotAvailable");
    }

    public static string FolderDialog_Create
    {
        get => Get("FolderDialog_Create");
    }

    public static string FolderDialog_CreateFolderFailed
    {
        get => Get("FolderDialog_CreateFolderFailed");
    }

    public static string FolderDialog_Drives
    {
        get => Get("FolderDialog_Drives");
    }

    public static string FolderDialog_FolderNameLabel
    {
        get => Get("FolderDialog_FolderNameLabel");
    }

    public static string FolderDialog_NewFolder
    {
        get => Get("FolderDialog_NewFolder");
    }

    /// <summary>
    /// The default new-folder name is looked up under Culture like any label. Its text depends on
    /// the Culture in force when it is read, not when the dialog was created.
    /// </summary>
    public static string FolderDialog_NewFolderDefaultName
    {
        get => Get("FolderDialog_NewFolderDefaultName");
    }

    public static string FolderDialog_NewFolderTooltip
    {
        get => Get("FolderDialog_NewFolderTooltip");
    }

    public static string FolderDialog_PathTooltip
    {
        get => Get("FolderDialog_PathTooltip");
    }

    public static string FolderDialog_PlaceDesktop
    {
        get => Get("FolderDialog_PlaceDesktop");
    }

    public static string FolderDialog_PlaceDocuments
    {
        get => Get("FolderDialog_PlaceDocuments");
    }

    public static string FolderDialog_PlaceDownloads
    {
        get => Get("FolderDialog_PlaceDownloads");
    }

    public static string FolderDialog_Places
    {
        get => Get("FolderDialog_Places");
    }

    public static string FolderDialog_SelectFolder
    {
        get => Get("FolderDialog_SelectFolder");
    }

    public static string FolderDialog_SelectValidFolder
    {
        get => Get("FolderDialog_SelectValidFolder");
    }

    public static string FolderDialog_Subtitle
    {
        get => Get("FolderDialog_Subtitle");
    }

    public static string FolderDialog_Title
    {
        get => Get("FolderDialog_Title");
    }

    /// <summary>
    /// There are five Gate_ entries, one message each. This class holds no gate state and decides
    /// nothing about availability; it only returns the text.
    /// </summary>
    public static string Gate_DisabledByPolicy
    {
        get => Get("Gate_DisabledByPolicy");
    }

    public static string Gate_DisabledByUser
    {
        get => Get("Gate_DisabledByUser");
    }

    public static string Gate_DisabledInBuild
    {
        get => Get("Gate_DisabledInBuild");
    }

    public static string Gate_NotEntitled
    {
        get => Get("Gate_NotEntitled");
    }

    public static string Gate_Unavailable
    {
        get => Get("Gate_Unavailable");
    }

    /// <summary>
    /// Graph_ and Map_ share key suffixes such as FailedToStart, RenderFailed and RequiresWebView2.
    /// Each prefix is still its own key, so the two sets are translated and fall back
    /// independently.
    /// </summary>
    public static string Graph_BuildingKnowledgeMap
    {
        get => Get("Graph_BuildingKnowledgeMap");
    }

    public static string Graph_BuildsOnceIndexed
    {
        get => Get("Graph_BuildsOnceIndexed");
    }

    public static string Graph_CouldNotRecover
    {
        get => Get("Graph_CouldNotRecover");
    }

    public static string Graph_EdgeLinks
    {
        get => Get("Graph_EdgeLinks");
    }

    public static string Graph_EdgeLinksTooltip
    {
        get => Get("Graph_EdgeLinksTooltip");
    }

    public static string Graph_EdgeMembership
    {
        get => Get("Graph_EdgeMembership");
    }

    public static string Graph_EdgeMembershipTooltip
    {
        get => Get("Graph_EdgeMembershipTooltip");
    }

    public static string Graph_EdgeNoSharedDocs
    {
        get => Get("Graph_EdgeNoSharedDocs");
    }

    public static string Graph_EdgeSharedDocs
    {
        get => Get("Graph_EdgeSharedDocs");
    }

    public static string Graph_EdgeStatus
    {
        get => Get("Graph_EdgeStatus");
    }

    public static string Graph_EdgeTopic
    {
        get => Get("Graph_EdgeTopic");
    }

    public static string Graph_EdgeTopicTooltip
    {
        get => Get("Graph_EdgeTopicTooltip");
    }

    public static string Graph_FailedToStart
    {
        get => Get("Graph_FailedToStart");
    }

    public static string Graph_FailedToStartTryRefresh
    {
        get => Get("Graph_FailedToStartTryRefresh");
    }

    public static string Graph_FilterPlaceholder
    {
        get => Get("Graph_FilterPlaceholder");
    }

    public static string Graph_FilterTooltip
    {
        get => Get("Graph_FilterTooltip");
    }

    public static string Graph_FitTooltip
    {
        get => Get("Graph_FitTooltip");
    }

    public static string Graph_HubHint
    {
        get => Get("Graph_HubHint");
    }

    public static string Graph_HubHintNoLinks
    {
        get => Get("Graph_HubHintNoLinks");
    }

    public static string Graph_Hubs
    {
        get => Get("Graph_Hubs");
    }

    public static string Graph_HubsTooltip
    {
        get => Get("Graph_HubsTooltip");
    }

    /// <summary>
    /// Graph_HudCounts, like Graph_HudLocal and Graph_HudOrphansHidden, is returned raw. Any counts
    /// shown with it must be inserted by a caller through Format.
    /// </summary>
    public static string Graph_HudCounts
    {
        get => Get("Graph_HudCounts");
    }

    public static string Graph_HudLocal
    {
        get => Get("Graph_HudLocal");
    }

    public static string Graph_HudOrphansHidden
    {
        get => Get("Graph_HudOrphansHidden");
    }

    public static string Graph_LibraryFailedToLoad
    {
        get => Get("Graph_LibraryFailedToLoad");
    }

    public static string Graph_Loading
    {
        get => Get("Graph_Loading");
    }

    public static string Graph_Local
    {
        get => Get("Graph_Local");
    }

    public static string Graph_LocalTooltip
    {
        get => Get("Graph_LocalTooltip");
    }

    public static string Graph_More
    {
        get => Get("Graph_More");
    }

    public static string Graph_MoreTooltip
    {
        get => Get("Graph_MoreTooltip");
    }

    public static string Graph_NoGraphYet
    {
        get => Get("Graph_NoGraphYet");
    }

    public static string Graph_Orphans
    {
        get => Get("Graph_Orphans");
    }

    /// <summary>
    /// Graph_Orphans and Graph_OrphansOn, like Graph_Pin and Graph_PinOn, are two entries each. Any
    /// choice between the plain and the On text is made outside this class.
    /// </summary>
    public static string Graph_OrphansOn
    {
        get => Get("Graph_OrphansOn");
    }

    public static string Graph_OrphansTooltip
    {
        get => Get("Graph_OrphansTooltip");
    }

    public static string Graph_Pin
    {
        get => Get("Graph_Pin");
    }

    public static string Graph_PinOn
    {
        get => Get("Graph_PinOn");
    }

    public static string Graph_PinTooltip
    {
        get => Get("Graph_PinTooltip");
    }

    public static string Graph_PlaceholderDefault
    {
        get => Get("Graph_PlaceholderDefault");
    }

    public static string Graph_RenderError
    {
        get => Get("Graph_RenderError");
    }

    public static string Graph_RenderFailed
    {
        get => Get("Graph_RenderFailed");
    }

    public static string Graph_RequiresWebView2
    {
        get => Get("Graph_RequiresWebView2");
    }

    public static string Graph_Restarted
    {
        get => Get("Graph_Restarted");
    }

    public static string Graph_StatusAlreadyFull
    {
        get => Get("Graph_StatusAlreadyFull");
    }

    public static string Graph_StatusDenser
    {
        get => Get("Graph_StatusDenser");
    }

    public static string Graph_StatusFull
    {
        get => Get("Graph_StatusFull");
    }

    public static string Graph_TagGraphBuilding
    {
        get => Get("Graph_TagGraphBuilding");
    }

    /// <summary>
    /// Help_ items are numbered inside their keys, such as Help_BookmarksItem1 to
    /// Help_BookmarksItem5. There is no indexed accessor, so reaching a new item needs either a new
    /// property or a direct Get call with its key, plus the matching resource entry.
    /// </summary>
    public static string Help_BigPictureHeading
    {
        get => Get("Help_BigPictureHeading");
    }

    public static string Help_BigPictureIntro
    {
        get => Get("Help_BigPictureIntro");
    }

    public static string Help_BookmarksIntro
    {
        get => Get("Help_BookmarksIntro");
    }

    public static string Help_BookmarksItem1
    {
        get => Get("Help_BookmarksItem1");
    }

    public static string Help_BookmarksItem2
    {
        get => Get("Help_BookmarksItem2");
    }

    public static string Help_BookmarksItem3
    {
        get => Get("Help_BookmarksItem3");
    }

    public static string Help_BookmarksItem4
    {
        get => Get("Help_BookmarksItem4");
    }

    public static string Help_BookmarksItem5
    {
        get => Get("Help_BookmarksItem5");
    }

    public static string Help_CenterHeading
    {
        get => Get("Help_CenterHeading");
    }

    public static string Help_CenterItem1
    {
        get => Get("Help_CenterItem1");
    }

    public static string Help_CenterItem2
    {
        get => Get("Help_CenterItem2");
    }

    public static string Help_CenterItem3
    {
        get => Get("Help_CenterItem3");
    }

    public static string Help_CenterItem4
    {
        get => Get("Help_CenterItem4");
    }

    public static string Help_CenterItem5
    {
        get => Get("Help_CenterItem5");
    }

    public static string Help_FilesIntro
    {
        get => Get("Help_FilesIntro");
    }

    public static string Help_FilesItem1
    {
        get => Get("Help_FilesItem1");
    }

    public static string Help_FilesItem2
    {
        get => Get("Help_FilesItem2");
    }

    public static string Help_FilesItem3
    {
        get => Get("Help_FilesItem3");
    }

    public static string Help_FilesItem4
    {
        get => Get("Help_FilesItem4");
    }

    public static string Help_FilesItem5
    {
        get => Get("Help_FilesItem5");
    }

    public static string Help_GraphIntro
    {
        get => Get("Help_GraphIntro");
    }

    public static string Help_GraphItem1
    {
        get => Get("Help_GraphItem1");
    }

    public static string Help_GraphItem2
    {
        get => Get("Help_GraphItem2");
    }

    public static string Help_GraphItem3
    {
        get => Get("Help_GraphItem3");
    }

    public static string Help_Lead
    {
        get => Get("Help_Lead");
    }

    public static string Help_LeftSidebarHeading
    {
        get => Get("Help_LeftSidebarHeading");
    }

    public static string Help_LegendHelp
    {
        get => Get("Help_LegendHelp");
    }

    public static string Help_LegendProperties
    {
        get => Get("Help_LegendProperties");
    }

    public static string Help_LegendSettings
    {
        get => Get("Help_LegendSettings");
    }

    public static string Help_MapIntro
    {
        get => Get("Help_MapIntro");
    }

    public static string Help_MapItem1
    {
        get => Get("Help_MapItem1");
    }

    public static string Help_MapItem2
    {
        get => Get("Help_MapItem2");
    }

    public static string Help_PropertiesHeading
    {
        get => Get("Help_PropertiesHeading");
    }

    public static string Help_PropertiesIntro
    {
        get => Get("Help_PropertiesIntro");
    }

    public static string Help_PropertiesItem1
    {
        get => Get("Help_PropertiesItem1");
    }

    public static string Help_PropertiesItem2
    {
        get => Get("Help_PropertiesItem2");
    }

    public static string Help_PropertiesItem3
    {
        get => Get("Help_PropertiesItem3");
    }

    public static string Help_SearchIntro
    {
        get => Get("Help_SearchIntro");
    }

    public static string Help_SearchItem1
    {
        get => Get("Help_SearchItem1");
    }

    public static string Help_SearchItem2
    {
        get => Get("Help_SearchItem2");
    }

    public static string Help_SearchItem3
    {
        get => Get("Help_SearchItem3");
    }

    public static string Help_SearchItem4
    {
        get => Get("Help_SearchItem4");
    }

    public static string Help_SearchItem5
    {
        get => Get("Help_SearchItem5");
    }

    public static string Help_SearchItem6
    {
        get => Get("Help_SearchItem6");
    }

    public static string Help_SearchItem7
    {
        get => Get("Help_SearchItem7");
    }

    public static string Help_SectionBookmarks
    {
        get => Get("Help_SectionBookmarks");
    }

    public static string Help_SectionFiles
    {
        get => Get("Help_SectionFiles");
    }

    public static string Help_SectionGraph
    {
        get => Get("Help_SectionGraph");
    }

    public static string Help_SectionMap
    {
        get => Get("Help_SectionMap");
    }

    public static string Help_SectionSearch
    {
        get => Get("Help_SectionSearch");
    }

    public static string Help_SectionTags
    {
        get => Get("Help_SectionTags");
    }

    public static string Help_ShortcutEsc
    {
        get => Get("Help_ShortcutEsc");
    }

    public static string Help_ShortcutFind
    {
        get => Get("Help_ShortcutFind");
    }

    public static string Help_ShortcutMaximize
    {
        get => Get("Help_ShortcutMaximize");
    }

    public static string Help_ShortcutSearch
    {
        get => Get("Help_ShortcutSearch");
    }

    public static string Help_ShortcutsHeading
    {
        get => Get("Help_ShortcutsHeading");
    }

    public static string Help_TagsIntro
    {
        get => Get("Help_TagsIntro");
    }

    public static string Help_TagsItem1
    {
        get => Get("Help_TagsItem1");
    }

    public static string Help_TagsItem2
    {
        get => Get("Help_TagsItem2");
    }

    public static string Help_TagsItem3
    {
        get => Get("Help_TagsItem3");
    }

    public static string Help_TextFallback
    {
        get => Get("Help_TextFallback");
    }

    /// <summary>
    /// The five tips are fixed properties. Because Get is public, a caller can also build the key,
    /// and Get("Help_Tip" + 3) reads the same entry as Help_Tip3. A number with no entry, such as
    /// Get("Help_Tip" + 9), returns the literal "Help_Tip9".
    /// </summary>
    public static string Help_Tip1
    {
        get => Get("Help_Tip1");
    }

    public static string Help_Tip2
    {
        get => Get("Help_Tip2");
    }

    public static string Help_Tip3
    {
        get => Get("Help_Tip3");
    }

    public static string Help_Tip4
    {
        get => Get("Help_Tip4");
    }

    public static string Help_Tip5
    {
        get => Get("Help_Tip5");
    }

    public static string Help_TipsHeading
    {
        get => Get("Help_TipsHeading");
    }

    public static string Help_Title
    {
        get => Get("Help_Title");
    }

    /// <summary>
    /// History_Event and History_Message entries are looked up when read. Any string a caller keeps
    /// from these reads stays in the language that was active at that moment.
    /// </summary>
    public static string History_EventConversionBatch
    {
        get => Get("History_EventConversionBatch");
    }

    public static string History_EventExportedReviewPack
    {
        get => Get("History_EventExportedReviewPack");
    }

    public static string History_EventIndexed
    {
        get => Get("History_EventIndexed");
    }

    public static string History_EventOpenedLibrary
    {
        get => Get("History_EventOpenedLibrary");
    }

    public static string History_EventSavedSearch
    {
        get => Get("History_EventSavedSearch");
    }

    public static string History_MessageConversionBatch
    {
        get => Get("History_MessageConversionBatch");
    }

    public static string History_MessageExported
    {
        get => Get("History_MessageExported");
    }

    public static string History_MessageIndexed
    {
        get => Get("History_MessageIndexed");
    }

    /// <summary>
    /// Index_Activity entries and the plain Index_ entries with similar names, such as
    /// Index_ActivityBackfill and Index_Backfilling, are separate keys. Translating one does not
    /// change the other.
    /// </summary>
    public static string Index_ActivityBackfill
    {
        get => Get("Index_ActivityBackfill");
    }

    public static string Index_ActivityCacheMiss
    {
        get => Get("Index_ActivityCacheMiss");
    }

    public static string Index_ActivityCacheOpenFailed
    {
        get => Get("Index_ActivityCacheOpenFailed");
    }

    public static string Index_ActivityCatchUp
    {
        get => Get("Index_ActivityCatchUp");
    }

    public static string Index_ActivityFolder
    {
        get => Get("Index_ActivityFolder");
    }

    public static string Index_ActivityFound
    {
        get => Get("Index_ActivityFound");
    }

    public static string Index_ActivityIncrementalReady
    {
        get => Get("Index_ActivityIncrementalReady");
    }

    public static string Index_ActivityIndexingFiles
    {
        get => Get("Index_ActivityIndexingFiles");
    }

    public static string Index_ActivityNoCachedIndex
    {
        get => Get("Index_ActivityNoCachedIndex");
    }

    public static string Index_ActivityPrune
    {
        get => Get("Index_ActivityPrune");
    }

    public static string Index_ActivityReady
    {
        get => Get("Index_ActivityReady");
    }

    public static string Index_ActivitySkipping
    {
        get => Get("Index_ActivitySkipping");
    }

    public static string Index_ActivityUsingCached
    {
        get => Get("Index_ActivityUsingCached");
    }

    public static string Index_Backfilling
    {
        get => Get("Index_Backfilling");
    }

    public static string Index_CacheOpenFailed
    {
        get => Get("Index_CacheOpenFailed");
    }

    /// <summary>
    /// The three Index_CacheRebuild entries are separate texts, one per reason. The reason itself
    /// is determined by callers, not by this class.
    /// </summary>
    public static string Index_CacheRebuildFilesChanged
    {
        get => Get("Index_CacheRebuildFilesChanged");
    }

    public static string Index_CacheRebuildRootChanged
    {
        get => Get("Index_CacheRebuildRootChanged");
    }

    public static string Index_CacheRebuildSchemaOutdated
    {
        get => Get("Index_CacheRebuildSchemaOutdated");
    }

    public static string Index_CatchingUp
    {
        get => Get("Index_CatchingUp");
    }

    public static string Index_CheckingDatabase
    {
        get => Get("Index_CheckingDatabase");
    }

    public static string Index_FullTextFor
    {
        get => Get("Index_FullTextFor");
    }

    public static string Index_IncrementalProgress
    {
        get => Get("Index_IncrementalProgress");
    }

    public static string Index_IncrementalReady
    {
        get => Get("Index_IncrementalReady");
    }

    public static string Index_Indexed
    {
        get => Get("Index_Indexed");
    }

    public static string Index_NoCachedIndex
    {
        get => Get("Index_NoCachedIndex");
    }

    public static string Index_OpeningDatabase
    {
        get => Get("Index_OpeningDatabase");
    }

    public static string Index_Pruning
    {
        get => Get("Index_Pruning");
    }

    public static string Index_ScanDone
    {
        get => Get("Index_ScanDone");
    }

    /// <summary>
    /// Index_ScanProgress and Index_ScanProgressSeen are returned raw. If they hold count holes,
    /// Format fills them under CurrentCulture. With {0:N0} and 15000, the result reads 15,000 under
    /// en-US and 15.000 under de-DE.
    /// </summary>
    public static string Index_ScanProgress
    {
        get => Get("Index_ScanProgress");
    }

    public static string Index_ScanProgressSeen
    {
        get => Get("Index_ScanProgressSeen");
    }

    public static string Index_UsingCached
    {
        get => Get("Index_UsingCached");
    }

    /// <summary>
    /// There are thirteen LanguageExonym_ entries. Like the Language_ entries that follow, they
    /// resolve through Culture, so both sets of names change whenever Culture is reassigned.
    /// </summary>
    public static string LanguageExonym_Danish
    {
        get => Get("LanguageExonym_Danish");
    }

    public static string LanguageExonym_Dutch
    {
        get => Get("LanguageExonym_Dutch");
    }

    public static string LanguageExonym_English
    {
        get => Get("LanguageExonym_English");
    }

    public static string LanguageExonym_Finnish
    {
        get => Get("LanguageExonym_Finnish");
    }

    public static string LanguageExonym_French
    {
        get => Get("LanguageExonym_French");
    }

    public static string LanguageExonym_German
    {
        get => Get("LanguageExonym_German");
    }

    public static string LanguageExonym_Italian
    {
        get => Get("LanguageExonym_Italian");
    }

    public static string LanguageExonym_Japanese
    {
        get => Get("LanguageExonym_Japanese");
    }

    public static string LanguageExonym_Korean
    {
        get => Get("LanguageExonym_Korean");
    }

    public static string LanguageExonym_Norwegian
    {
        get => Get("LanguageExonym_Norwegian");
    }

    public static string LanguageExonym_Portuguese
    {
        get => Get("LanguageExonym_Portuguese");
    }

    public static string LanguageExonym_Spanish
    {
        get => Get("LanguageExonym_Spanish");
    }

    public static string LanguageExonym_Swedish
    {
        get => Get("LanguageExonym_Swedish");
    }

    /// <summary>
    /// Besides the thirteen language names, the Language_ group includes Language_Default,
    /// Language_Menu, Language_RestartRequired and Language_Title. Their text changes only when
    /// Culture itself changes. If Culture were ever set to null, GetString would resolve against
    /// CultureInfo.CurrentUICulture instead.
    /// </summary>
    public static string Language_Danish
    {
        get => Get("Language_Danish");
    }

    public static string Language_Default
    {
        get => Get("Language_Default");
    }

    public static string Language_Dutch
    {
        get => Get("Language_Dutch");
    }

    public static string Language_English
    {
        get => Get("Language_English");
    }

    public static string Language_Finnish
    {
        get => Get("Language_Finnish");
    }

    public static string Language_French
    {
        get => Get("Language_French");
    }

    public static string Language_German
    {
        get => Get("Language_German");
    }

    public static string Language_Italian
    {
        get => Get("Language_Italian");
    }

    public static string Language_Japanese
    {
        get => Get("Language_Japanese");
    }

    public static string Language_Korean
    {
        get => Get("Language_Korean");
    }

    public static string Language_Menu
    {
        get => Get("Language_Menu");
    }

    public static string Language_Norwegian
    {
        get => Get("Language_Norwegian");
    }

    public static string Language_Portuguese
    {
        get => Get("Language_Portuguese");
    }

    public static string Language_RestartRequired
    {
        get => Get("Language_RestartRequired");
    }

    public static string Language_Spanish
    {
        get => Get("Language_Spanish");
    }

    public static string Language_Swedish
    {
        get => Get("Language_Swedish");
    }

    public static string Language_Title
    {
        get => Get("Language_Title");
    }

    /// <summary>
    /// Libraries_ and Library_ are different prefixes. A key typed with the wrong one is not found,
    /// and Get returns that mistyped key as the displayed text.
    /// </summary>
    public static string Libraries_Empty
    {
        get => Get("Libraries_Empty");
    }

    public static string Libraries_FolderMissing
    {
        get => Get("Libraries_FolderMissing");
    }

    public static string Libraries_History
    {
        get => Get("Libraries_History");
    }

    public static string Libraries_MetaIndexed
    {
        get => Get("Libraries_MetaIndexed");
    }

    public static string Libraries_MetaOpened
    {
        get => Get("Libraries_MetaOpened");
    }

    public static string Libraries_OpenTitle
    {
        get => Get("Libraries_OpenTitle");
    }

    public static string Libraries_PinUnpin
    {
        get => Get("Libraries_PinUnpin");
    }

    /// <summary>
    /// The removal confirmation is returned raw. If it names the library through a hole, the caller
    /// must pass it through Format, or the braces show as written.
    /// </summary>
    public static string Libraries_RemoveConfirm
    {
        get => Get("Libraries_RemoveConfirm");
    }

    public static string Libraries_RemoveTitle
    {
        get => Get("Libraries_RemoveTitle");
    }

    public static string Libraries_RenamePrompt
    {
        get => Get("Libraries_RenamePrompt");
    }

    public static string Libraries_RenameTitle
    {
        get => Get("Libraries_RenameTitle");
    }

    public static string Libraries_SavedLibraries
    {
        get => Get("Libraries_SavedLibraries");
    }

    public static string Libraries_ThisLibrary
    {
        get => Get("Libraries_ThisLibrary");
    }

    public static string Library_CloseAllTabs
    {
        get => Get("Library_CloseAllTabs");
    }

    public static string Library_CloseTab
    {
        get => Get("Library_CloseTab");
    }

    public static string Library_EmptyTabs
    {
        get => Get("Library_EmptyTabs");
    }

    public static string Library_FilterTooltip
    {
        get => Get("Library_FilterTooltip");
    }

    public static string Library_FolderPickerFailed
    {
        get => Get("Library_FolderPickerFailed");
    }

    public static string Library_GroupByTooltip
    {
        get => Get("Library_GroupByTooltip");
    }

    /// <summary>
    /// The Library_Group entries are labels only. No grouping of files is done in this class.
    /// </summary>
    public static string Library_GroupDateModified
    {
        get => Get("Library_GroupDateModified");
    }

    public static string Library_GroupExtension
    {
        get => Get("Library_GroupExtension");
    }

    public static string Library_GroupFileSize
    {
        get => Get("Library_GroupFileSize");
    }

    public static string Library_GroupFolder
    {
        get => Get("Library_GroupFolder");
    }

    public static string Library_GroupName
    {
        get => Get("Library_GroupName");
    }

    public static string Library_GroupNoExtension
    {
        get => Get("Library_GroupNoExtension");
    }

    public static string Library_Maximize
    {
        get => Get("Library_Maximize");
    }

    public static string Library_Minimize
    {
        get => Get("Library_Minimize");
    }

    public static string Library_ModeBookmarksTooltip
    {
        get => Get("Library_ModeBookmarksTooltip");
    }

    public static string Library_ModeFilesTooltip
    {
        get => Get("Library_ModeFilesTooltip");
    }

    public static string Library_ModeGraphTooltip
    {
        get => Get("Library_ModeGraphTooltip");
    }

    public static string Library_ModeGraphTooltipAvailable
    {
        get => Get("Library_ModeGraphTooltipAvailable");
    }

    public static string Library_ModeGraphTooltipUnavailable
    {
        get => Get("Library_ModeGraphTooltipUnavailable");
    }

    public static string Library_ModeLibrariesTooltip
    {
        get => Get("Library_ModeLibrariesTooltip");
    }

    public static string Library_ModeMapTooltip
    {
        get => Get("Library_ModeMapTooltip");
    }

    public static string Library_ModeSearchTooltip
    {
        get => Get("Library_ModeSearchTooltip");
    }

    public static string Library_ModeTagsTooltip
    {
        get => Get("Library_ModeTagsTooltip");
    }

    public static string Library_ModeTitleBookmarks
    {
        get => Get("Library_ModeTitleBookmarks");
    }

    public static string Library_ModeTitleFiles
    {
        get => Get("Library_ModeTitleFiles");
    }

    public static string Library_ModeTitleLibraries
    {
        get => Get("Library_ModeTitleLibraries");
    }

    public static string Library_ModeTitleSearch
    {
        get => Get("Library_ModeTitleSearch");
    }

    public static string Library_ModeTitleTags
    {
        get => Get("Library_ModeTitleTags");
    }

    public static string Library_NameBucketUnspecified
    {
        get => Get("Library_NameBucketUnspecified");
    }

    public static string Library_NextTab
    {
        get => Get("Library_NextTab");
    }

    public static string Library_NoSupportedFiles
    {
        get => Get("Library_NoSupportedFiles");
    }

    public static string Library_OpenFolder
    {
        get => Get("Library_OpenFolder");
    }

    public static string Library_OpenFolderTitle
    {
        get => Get("Library_OpenFolderTitle");
    }

    public static string Library_OpenFolderTooltip
    {
        get => Get("Library_OpenFolderTooltip");
    }

    public static string Library_PlaceholderInfo
    {
        get => Get("Library_PlaceholderInfo");
    }

    public static string Library_PrevTab
    {
        get => Get("Library_PrevTab");
    }

    public static string Library_Restore
    {
        get => Get("Library_Restore");
    }

    /// <summary>
    /// There are five size bucket labels, from Tiny to Huge. The byte limits for each bucket are
    /// not defined in this class.
    /// </summary>
    public static string Library_SizeBucketHuge
    {
        get => Get("Library_SizeBucketHuge");
    }

    public static string Library_SizeBucketLarge
    {
        get => Get("Library_SizeBucketLarge");
    }

    public static string Library_SizeBucketMedium
    {
        get => Get("Library_SizeBucketMedium");
    }

    public static string Library_SizeBucketSmall
    {
        get => Get("Library_SizeBucketSmall");
    }

    public static string Library_SizeBucketTiny
    {
        get => Get("Library_SizeBucketTiny");
    }

    /// <summary>
    /// The name ends in Format, but Get returns the entry raw, and only Format fills its holes. If
    /// the entry is missing, Format receives the key, which contains no braces. It then returns
    /// "Library_SortButtonFormat" and ignores all arguments.
    /// </summary>
    public static string Library_SortButtonFormat
    {
        get => Get("Library_SortButtonFormat");
    }

    public static string Library_SortDateNewest
    {
        get => Get("Library_SortDateNewest");
    }

    public static string Library_SortDateOldest
    {
        get => Get("Library_SortDateOldest");
    }

    public static string Library_SortDefault
    {
        get => Get("Library_SortDefault");
    }

    public static string Library_SortNameAsc
    {
        get => Get("Library_SortNameAsc");
    }

    public static string Library_SortNameDesc
    {
        get => Get("Library_SortNameDesc");
    }

    public static string Library_SortSize
    {
        get => Get("Library_SortSize");
    }

    public static string Library_SortTooltip
    {
        get => Get("Library_SortTooltip");
    }

    public static string Library_StatusConceptsEdges
    {
        get => Get("Library_StatusConceptsEdges");
    }

    public static string Library_StatusConversionBatch
    {
        get => Get("Library_StatusConversionBatch");
    }

    public static string Library_StatusFiles
    {
        get => Get("Library_StatusFiles");
    }

    public static string Library_StatusOpenFolder
    {
        get => Get("Library_StatusOpenFolder");
    }

    public static string Library_StatusSearchable
    {
        get => Get("Library_StatusSearchable");
    }

    public static string Library_StatusTags
    {
        get => Get("Library_StatusTags");
    }

    public static string Library_TogglePropertiesTooltip
    {
        get => Get("Library_TogglePropertiesTooltip");
    }

    public static string Library_ToggleSidebarTooltip
    {
        get => Get("Library_ToggleSidebarTooltip");
    }

    public static string Library_TreeHeaderSearch
    {
        get => Get("Library_TreeHeaderSearch");
    }

    /// <summary>
    /// LibreOffice_NoOutput, LibreOffice_StartFailed and LibreOffice_TimedOut are message text
    /// only. No process is run and no timeout value is set here.
    /// </summary>
    public static string LibreOffice_NoOutput
    {
        get => Get("LibreOffice_NoOutput");
    }

    public static string LibreOffice_StartFailed
    {
        get => Get("LibreOffice_StartFailed");
    }

    public static string LibreOffice_TimedOut
    {
        get => Get("LibreOffice_TimedOut");
    }

    public static string Load_Activity
    {
        get => Get("Load_Activity");
    }

    public static string Load_ActivityRoot
    {
        get => Get("Load_ActivityRoot");
    }

    public static string Load_BuildingKnowledgeMap
    {
        get => Get("Load_BuildingKnowledgeMap");
    }

    public static string Load_Cancelled
    {
        get => Get("Load_Cancelled");
    }

    public static string Load_CancelledPlaceholder
    {
        get => Get("Load_CancelledPlaceholder");
    }

    public static string Load_DefaultTitle
    {
        get => Get("Load_DefaultTitle");
    }

    public static string Load_Failed
    {
        get => Get("Load_Failed");
    }

    public static string Load_FailedPlaceholder
    {
        get => Get("Load_FailedPlaceholder");
    }

    public static string Load_FinishingConvertIndexing
    {
        get => Get("Load_FinishingConvertIndexing");
    }

    public static string Load_LessDetails
    {
        get => Get("Load_LessDetails");
    }

    public static string Load_LoadingOkf
    {
        get => Get("Load_LoadingOkf");
    }

    public static string Load_LoadingTagsEllipsis
    {
        get => Get("Load_LoadingTagsEllipsis");
    }

    public static string Load_MergingConvertIndex
    {
        get => Get("Load_MergingConvertIndex");
    }

    public static string Load_MoreDetails
    {
        get => Get("Load_MoreDetails");
    }

    /// <summary>
    /// There are five Load_Phase entries, listed here in alphabetical order. That order says
    /// nothing about the order in which phases are shown.
    /// </summary>
    public static string Load_PhaseBuildingFileTree
    {
        get => Get("Load_PhaseBuildingFileTree");
    }

    public static string Load_PhaseIndexing
    {
        get => Get("Load_PhaseIndexing");
    }

    public static string Load_PhaseKnowledgeMap
    {
        get => Get("Load_PhaseKnowledgeMap");
    }

    public static string Load_PhasePreparingIndex
    {
        get => Get("Load_PhasePreparingIndex");
    }

    public static string Load_PhaseScanningFolders
    {
        get => Get("Load_PhaseScanningFolders");
    }

    public static string Load_PreparingFilesPanel
    {
        get => Get("Load_PreparingFilesPanel");
    }

    public static string Load_ReadyCached
    {
        get => Get("Load_ReadyCached");
    }

    public static string Load_SearchLoading
    {
        get => Get("Load_SearchLoading");
    }

    public static string Load_SearchReady
    {
        get => Get("Load_SearchReady");
    }

    public static string Load_SearchStatusCached
    {
        get => Get("Load_SearchStatusCached");
    }

    /// <summary>
    /// Load_SearchStatusFormat and Load_TagsStatusFormat behave like every other entry. Holes are
    /// filled only when a caller passes the text to Format, and a missing entry yields its key text
    /// with the arguments dropped.
    /// </summary>
    public static string Load_SearchStatusFormat
    {
        get => Get("Load_SearchStatusFormat");
    }

    public static string Load_SearchStatusUpdating
    {
        get => Get("Load_SearchStatusUpdating");
    }

    public static string Load_Starting
    {
        get => Get("Load_Starting");
    }

    public static string Load_StatusLoadingLibrary
    {
        get => Get("Load_StatusLoadingLibrary");
    }

    public static string Load_StoppingScan
    {
        get => Get("Load_StoppingScan");
    }

    public static string Load_TagsLoading
    {
        get => Get("Load_TagsLoading");
    }

    public static string Load_TagsReady
    {
        get => Get("Load_TagsReady");
    }

    public static string Load_TagsStatusFormat
    {
        get => Get("Load_TagsStatusFormat");
    }

    public static string Load_UpdatingSearchIndex
    {
        get => Get("Load_UpdatingSearchIndex");
    }

    public static string Load_Waiting
    {
        get => Get("Load_Waiting");
    }

    public static string Map_CouldNotRecover
    {
        get => Get("Map_CouldNotRecover");
    }

    public static string Map_FailedToStart
    {
        get => Get("Map_FailedToStart");
    }

    public static string Map_FailedToStartTryRefresh
    {
        get => Get("Map_FailedToStartTryRefresh");
    }

    public static string Map_HudConnecting
    {
        get => Get("Map_HudConnecting");
    }

    public static string Map_HudLoading
    {
        get => Get("Map_HudLoading");
    }

    public static string Map_HudOffline
    {
        get => Get("Map_HudOffline");
    }

    /// <summary>
    /// Map_HudPhotosMany and Map_HudPhotosOne are separate entries. The caller picks the singular
    /// or plural text from its own count, since no plural rule runs here.
    /// </summary>
    public static string Map_HudPhotosMany
    {
        get => Get("Map_HudPhotosMany");
    }

    public static string Map_HudPhotosOne
    {
        get => Get("Map_HudPhotosOne");
    }

    public static string Map_LibraryMissing
    {
        get => Get("Map_LibraryMissing");
    }

    public static string Map_Loading
    {
        get => Get("Map_Loading");
    }

    public static string Map_NoPhotos
    {
        get => Get("Map_NoPhotos");
    }

    public static string Map_PlaceholderDefault
    {
        get => Get("Map_PlaceholderDefault");
    }

    public static string Map_RenderFailed
    {
        get => Get("Map_RenderFailed");
    }

    public static string Map_RequiresWebView2
    {
        get => Get("Map_RequiresWebView2");
    }

    public static string Map_Restarted
    {
        get => Get("Map_Restarted");
    }

    public static string Message_DefaultTitle
    {
        get => Get("Message_DefaultTitle");
    }

    /// <summary>
    /// Multi_NoneSelected, Multi_OneSelected and Multi_ManySelected split the selection count into
    /// three keys. The menu entries with a Count suffix are further separate keys that still need
    /// Format to show a number.
    /// </summary>
    public static string Multi_ClearTooltip
    {
        get => Get("Multi_ClearTooltip");
    }

    public static string Multi_ManySelected
    {
        get => Get("Multi_ManySelected");
    }

    public static string Multi_MenuTagSelected
    {
        get => Get("Multi_MenuTagSelected");
    }

    public static string Multi_MenuTagSelectedCount
    {
        get => Get("Multi_MenuTagSelectedCount");
    }

    public static string Multi_MenuUntagSelected
    {
        get => Get("Multi_MenuUntagSelected");
    }

    public static string Multi_MenuUntagSelectedCount
    {
        get => Get("Multi_MenuUntagSelectedCount");
    }

    public static string Multi_NoneSelected
    {
        get => Get("Multi_NoneSelected");
    }

    public static string Multi_OneSelected
    {
        get => Get("Multi_OneSelected");
    }

    public static string Multi_StatusNoneHadTag
    {
        get => Get("Multi_StatusNoneHadTag");
    }

    public static string Multi_StatusRemoved
    {
        get => Get("Multi_StatusRemoved");
    }

    public static string Multi_Tag
    {
        get => Get("Multi_Tag");
    }

    public static string Multi_TagDialogPrompt
    {
        get => Get("Multi_TagDialogPrompt");
    }

    public static string Multi_TagDialogTitle
    {
        get => Get("Multi_TagDialogTitle");
    }

    public static string Multi_TagTooltip
    {
        get => Get("Multi_TagTooltip");
    }

    public static string Multi_Untag
    {
        get => Get("Multi_Untag");
    }

    public static string Multi_UntagChoosePrompt
    {
        get => Get("Multi_UntagChoosePrompt");
    }

    public static string Multi_UntagDialogTitle
    {
        get => Get("Multi_UntagDialogTitle");
    }

    public static string Multi_UntagTooltip
    {
        get => Get("Multi_UntagTooltip");
    }

    public static string Multi_UntagTypePrompt
    {
        get => Get("Multi_UntagTypePrompt");
    }

    public static string Odt_MissingContent
    {
        get => Get("Odt_MissingContent");
    }

    public static string Odt_NoText
    {
        get => Get("Odt_NoText");
    }

    public static string Office_NoMainPart
    {
        get => Get("Office_NoMainPart");
    }

    /// <summary>
    /// Office_UnsupportedExtension is only the message. Which extensions count as supported is not
    /// decided in this class.
    /// </summary>
    public static string Office_UnsupportedExtension
    {
        get => Get("Office_UnsupportedExtension");
    }

    /// <summary>
    /// The onboarding steps use separate Title and Body keys. Suppose Onboarding_StepFormat holds
    /// "{0}/{1}". Then Format(Onboarding_StepFormat, 2, 6) gives "2/6", while reading the property
    /// alone gives the braces unchanged.
    /// </summary>
    public static string Onboarding_Back
    {
        get => Get("Onboarding_Back");
    }

    public static string Onboarding_BookmarksBody
    {
        get => Get("Onboarding_BookmarksBody");
    }

    public static string Onboarding_BookmarksTitle
    {
        get => Get("Onboarding_BookmarksTitle");
    }

    public static string Onboarding_DontShowAgain
    {
        get => Get("Onboarding_DontShowAgain");
    }

    public static string Onboarding_FilesBody
    {
        get => Get("Onboarding_FilesBody");
    }

    public static string Onboarding_FilesTitle
    {
        get => Get("Onboarding_FilesTitle");
    }

    public static string Onboarding_GraphMapBody
    {
        get => Get("Onboarding_GraphMapBody");
    }

    public static string Onboarding_GraphMapTitle
    {
        get => Get("Onboarding_GraphMapTitle");
    }

    public static string Onboarding_IntroBody
    {
        get => Get("Onboarding_IntroBody");
    }

    public static string Onboarding_Next
    {
        get => Get("Onboarding_Next");
    }

    public static string Onboarding_PropertiesBody
    {
        get => Get("Onboarding_PropertiesBody");
    }

    public static string Onboarding_PropertiesTitle
    {
        get => Get("Onboarding_PropertiesTitle");
    }

    public static string Onboarding_SearchBody
    {
        get => Get("Onboarding_SearchBody");
    }

    public static string Onboarding_SearchTitle
    {
        get => Get("Onboarding_SearchTitle");
    }

    public static string Onboarding_Skip
    {
        get => Get("Onboarding_Skip");
    }

    public static string Onboarding_StepFormat
    {
        get => Get("Onboarding_StepFormat");
    }

    public static string Onboarding_TagsBody
    {
        get => Get("Onboarding_TagsBody");
    }

    public static string Onboarding_TagsTitle
    {
        get => Get("Onboarding_TagsTitle");
    }

    /// <summary>
    /// The SearchTrial onboarding entries sit after the Tags entries. Placement has no effect,
    /// since lookup uses only the key string.
    /// </summary>
    public static string Onboarding_SearchTrialBody
    {
        get => Get("Onboarding_SearchTrialBody");
    }

    public static string Onboarding_SearchTrialTitle
    {
        get => Get("Onboarding_SearchTrialTitle");
    }

    public static string Onboarding_WelcomeBody
    {
        get => Get("Onboarding_WelcomeBody");
    }

    public static string Onboarding_WelcomeTitle
    {
        get => Get("Onboarding_WelcomeTitle");
    }

    /// <summary>
    /// The Pack_Column entries are looked up one by one. The order of columns is not defined here.
    /// </summary>
    public static string Pack_ColumnModified
    {
        get => Get("Pack_ColumnModified");
    }

    public static string Pack_ColumnPath
    {
        get => Get("Pack_ColumnPath");
    }

    public static string Pack_ColumnSize
    {
        get => Get("Pack_ColumnSize");
    }

    public static string Pack_ColumnTags
    {
        get => Get("Pack_ColumnTags");
    }

    public static string Pack_Copying
    {
        get => Get("Pack_Copying");
    }

    public static string Pack_DefaultTitle
    {
        get => Get("Pack_DefaultTitle");
    }

    public static string Pack_Missing
    {
        get => Get("Pack_Missing");
    }

    public static string Pack_SummaryExported
    {
        get => Get("Pack_SummaryExported");
    }

    public static string Pack_SummaryFiles
    {
        get => Get("Pack_SummaryFiles");
    }

    public static string Pack_SummaryQuery
    {
        get => Get("Pack_SummaryQuery");
    }

    public static string Pack_SummarySourceLibrary
    {
        get => Get("Pack_SummarySourceLibrary");
    }

    public static string Pack_Writing
    {
        get => Get("Pack_Writing");
    }

    /// <summary>
    /// Preview_ is the largest group. Each entry is still a single lookup, and a missing one
    /// appears as its key, for example "Preview_FileNotFound".
    /// </summary>
    public static string Preview_BrowserCannotPlay
    {
        get => Get("Preview_BrowserCannotPlay");
    }

    public static string Preview_ColorProfileLabel
    {
        get => Get("Preview_ColorProfileLabel");
    }

    public static string Preview_CouldNotConvert
    {
        get => Get("Preview_CouldNotConvert");
    }

    public static string Preview_CouldNotGenerate
    {
        get => Get("Preview_CouldNotGenerate");
    }

    public static string Preview_CouldNotReadFile
    {
        get => Get("Preview_CouldNotReadFile");
    }

    public static string Preview_CouldNotReadFileError
    {
        get => Get("Preview_CouldNotReadFileError");
    }

    public static string Preview_CsvFailed
    {
        get => Get("Preview_CsvFailed");
    }

    public static string Preview_SqliteFailed
    {
        get => Get("Preview_SqliteFailed");
    }

    public static string Preview_XlsxFailed
    {
        get => Get("Preview_XlsxFailed");
    }

    public static string Preview_DateTakenLabel
    {
        get => Get("Preview_DateTakenLabel");
    }

    public static string Preview_DimensionsLabel
    {
        get => Get("Preview_DimensionsLabel");
    }

    public static string Preview_DocumentHeader
    {
        get => Get("Preview_DocumentHeader");
    }

    public static string Preview_EmptyDocument
    {
        get => Get("Preview_EmptyDocument");
    }

    public static string Preview_ErrorLoading
    {
        get => Get("Preview_ErrorLoading");
    }

    public static string Preview_ExifLoadFailed
    {
        get => Get("Preview_ExifLoadFailed");
    }

    public static string Preview_FileInfoHeader
    {
        get => Get("Preview_FileInfoHeader");
    }

    public static string Preview_FileLabel
    {
        get => Get("Preview_FileLabel");
    }

    public static string Preview_FileNotFound
    {
        get => Get("Preview_FileNotFound");
    }

    public static string Preview_FileNotFoundOnDisk
    {
        get => Get("Preview_FileNotFoundOnDisk");
    }

    public static string Preview_FileOutsideLibrary
    {
        get => Get("Preview_FileOutsideLibrary");
    }

    public static string Preview_FormatExtText
    {
        get => Get("Preview_FormatExtText");
    }

    public static string Preview_FormatLabel
    {
        get => Get("Preview_FormatLabel");
    }

    public static string Preview_FormatText
    {
        get => Get("Preview_FormatText");
    }

    public static string Preview_GetWebView2Runtime
    {
        get => Get("Preview_GetWebView2Runtime");
    }

    public static string Preview_ImageHeader
    {
        get => Get("Preview_ImageHeader");
    }

    public static string Preview_InAppNotAvailable
    {
        get => Get("Preview_InAppNotAvailable");
    }

    public static string Preview_InstallWebViewHtmlHint
    {
        get => Get("Preview_InstallWebViewHtmlHint");
    }

    public static string Preview_InstallWebViewPdfHint
    {
        get => Get("Preview_InstallWebViewPdfHint");
    }

    public static string Preview_LoadingDots
    {
        get => Get("Preview_LoadingDots");
    }

    /// <summary>
    /// Preview_MagickExited and Preview_MagickTimedOut carry text only. No exit code or time limit
    /// is supplied by this class, so any such value must come through Format.
    /// </summary>
    public static string Preview_MagickExited
    {
        get => Get("Preview_MagickExited");
    }

    public static string Preview_MagickTimedOut
    {
        get => Get("Preview_MagickTimedOut");
    }

    public static string Preview_MediaFailed
    {
        get => Get("Preview_MediaFailed");
    }

    public static string Preview_MediaFailedReason
    {
        get => Get("Preview_MediaFailedReason");
    }

    public static string Preview_MetadataHeader
    {
        get => Get("Preview_MetadataHeader");
    }

    public static string Preview_MkvCannotPlay
    {
        get => Get("Preview_MkvCannotPlay");
    }

    public static string Preview_MkvStillFrame
    {
        get => Get("Preview_MkvStillFrame");
    }

    public static string Preview_Next
    {
        get => Get("Preview_Next");
    }

    public static string Preview_NoExif
    {
        get => Get("Preview_NoExif");
    }

    public static string Preview_NotATextDocument
    {
        get => Get("Preview_NotATextDocument");
    }

    public static string Preview_NoHtmlText
    {
        get => Get("Preview_NoHtmlText");
    }

    public static string Preview_NoLibraryOpen
    {
        get => Get("Preview_NoLibraryOpen");
    }

    public static string Preview_NotAvailableForType
    {
        get => Get("Preview_NotAvailableForType");
    }

    public static string Preview_PdfRuntimeNeeded
    {
        get => Get("Preview_PdfRuntimeNeeded");
    }

    public static string Preview_PdfViewerStartFailed
    {
        get => Get("Preview_PdfViewerStartFailed");
    }

    public static string Preview_ShowingFileStart
    {
        get => Get("Preview_ShowingFileStart");
    }

    public static string Preview_PhotoDecodeFailed
    {
        get => Get("Preview_PhotoDecodeFailed");
    }

    public static string Preview_PhotoDecodeFailedDetail
    {
        get => Get("Preview_PhotoDecodeFailedDetail");
    }

    public static string Preview_Previous
    {
        get => Get("Preview_Previous");
    }

    public static string Preview_RtfReadFailed
    {
        get => Get("Preview_RtfReadFailed");
    }

    public static string Preview_RtfUnavailable
    {
        get => Get("Preview_RtfUnavailable");
    }

    public static string Preview_SelectForConversion
    {
        get => Get("Preview_SelectForConversion");
    }

    public static string Preview_SizeLabel
    {
        get => Get("Preview_SizeLabel");
    }

    public static string Preview_TextExtractHtmlEngineFailed
    {
        get => Get("Preview_TextExtractHtmlEngineFailed");
    }

    public static string Preview_TextExtractHtmlFailed
    {
        get => Get("Preview_TextExtractHtmlFailed");
    }

    public static string Preview_TextExtractNoWebViewHtml
    {
        get => Get("Preview_TextExtractNoWebViewHtml");
    }

    public static string Preview_TextExtractNoWebViewPdf
    {
        get => Get("Preview_TextExtractNoWebViewPdf");
    }

    public static string Preview_Title
    {
        get => Get("Preview_Title");
    }

    /// <summary>
    /// Preview_TitleBarFormat and Preview_WindowTitleFormat are two separate entries. Each needs
    /// Format to insert a file name or other value, and each falls back to its own key when
    /// missing.
    /// </summary>
    public static string Preview_TitleBarFormat
    {
        get => Get("Preview_TitleBarFormat");
    }

    public static string Preview_TruncatedNote
    {
        get => Get("Preview_TruncatedNote");
    }

    public static string Preview_ViewFullExif
    {
        get => Get("Preview_ViewFullExif");
    }

    public static string Preview_ViewHex
    {
        get => Get("Preview_ViewHex");
    }

    public static string Preview_ViewText
    {
        get => Get("Preview_ViewText");
    }

    public static string Preview_WebViewRuntimeNeeded
    {
        get => Get("Preview_WebViewRuntimeNeeded");
    }

    public static string Preview_WebViewStartFailed
    {
        get => Get("Preview_WebViewStartFailed");
    }

    public static string Preview_WindowTitleFormat
    {
        get => Get("Preview_WindowTitleFormat");
    }

    public static string Progress_Cancelling
    {
        get => Get("Progress_Cancelling");
    }

    public static string Progress_DefaultTitle
    {
        get => Get("Progress_DefaultTitle");
    }

    public static string Progress_PleaseWait
    {
        get => Get("Progress_PleaseWait");
    }

    public static string Props_AddTagBoxTooltip
    {
        get => Get("Props_AddTagBoxTooltip");
    }

    public static string Props_AddTagTooltip
    {
        get => Get("Props_AddTagTooltip");
    }

    public static string Props_Camera
    {
        get => Get("Props_Camera");
    }

    public static string Props_ColorProfile
    {
        get => Get("Props_ColorProfile");
    }

    public static string Props_Dimensions
    {
        get => Get("Props_Dimensions");
    }

    public static string Props_Empty
    {
        get => Get("Props_Empty");
    }

    public static string Props_FileType
    {
        get => Get("Props_FileType");
    }

    public static string Props_Header
    {
        get => Get("Props_Header");
    }

    public static string Props_HideTagTooltip
    {
        get => Get("Props_HideTagTooltip");
    }

    /// <summary>
    /// Props_Modified and Props_ModifiedUnknown, like Props_Size and Props_SizeUnknown, are
    /// separate keys. The unknown case is a distinct entry, not an empty value or a special
    /// argument.
    /// </summary>
    public static string Props_Modified
    {
        get => Get("Props_Modified");
    }

    public static string Props_ModifiedUnknown
    {
        get => Get("Props_ModifiedUnknown");
    }

    public static string Props_NoTags
    {
        get => Get("Props_NoTags");
    }

    public static string Props_PathHeader
    {
        get => Get("Props_PathHeader");
    }

    public static string Props_PhotoHeader
    {
        get => Get("Props_PhotoHeader");
    }

    public static string Props_Place
    {
        get => Get("Props_Place");
    }

    public static string Props_RemoveTagTooltip
    {
        get => Get("Props_RemoveTagTooltip");
    }

    public static string Props_Size
    {
        get => Get("Props_Size");
    }

    public static string Props_SizeUnknown
    {
        get => Get("Props_SizeUnknown");
    }

    public static string Props_TagChipTooltip
    {
        get => Get("Props_TagChipTooltip");
    }

    public static string Props_Taken
    {
        get => Get("Props_Taken");
    }

    public static string Rag_MergingQueued
    {
        get => Get("Rag_MergingQueued");
    }

    /// <summary>
    /// If Rag_MergingRemaining carries a count hole, it must go through Format. Rag_MergingQueued
    /// and Rag_StillRunning are read the same way.
    /// </summary>
    public static string Rag_MergingRemaining
    {
        get => Get("Rag_MergingRemaining");
    }

    public static string Rag_StillRunning
    {
        get => Get("Rag_StillRunning");
    }

    public static string SaveDialog_AllFiles
    {
        get => Get("SaveDialog_AllFiles");
    }

    public static string SaveDialog_CurrentFolderTooltip
    {
        get => Get("SaveDialog_CurrentFolderTooltip");
    }

    public static string SaveDialog_DefaultTitle
    {
        get => Get("SaveDialog_DefaultTitle");
    }

    public static string SaveDialog_EnterFileName
    {
        get => Get("SaveDialog_EnterFileName");
    }

    public static string SaveDialog_FileNameLabel
    {
        get => Get("SaveDialog_FileNameLabel");
    }

    /// <summary>
    /// SaveDialog_FormatCsv and SaveDialog_FormatHtml are display labels. No file extensions or
    /// filter patterns are defined alongside them here.
    /// </summary>
    public static string SaveDialog_FormatCsv
    {
        get => Get("SaveDialog_FormatCsv");
    }

    public static string SaveDialog_FormatHtml
    {
        get => Get("SaveDialog_FormatHtml");
    }

    public static string SaveDialog_Replace
    {
        get => Get("SaveDialog_Replace");
    }

    /// <summary>
    /// The replace confirmation is returned raw. If it names the file through a hole, Format must
    /// fill it before it is shown.
    /// </summary>
    public static string SaveDialog_ReplaceConfirm
    {
        get => Get("SaveDialog_ReplaceConfirm");
    }

    public static string SaveDialog_SaveAsTypeLabel
    {
        get => Get("SaveDialog_SaveAsTypeLabel");
    }

    /// <summary>
    /// SearchTrial_Remaining and SearchTrial_RemainingShort are two texts for the same idea. This
    /// class stores no trial count; any number is supplied by callers.
    /// </summary>
    public static string SearchTrial_BannerExhausted
    {
        get => Get("SearchTrial_BannerExhausted");
    }

    public static string SearchTrial_BannerRemaining
    {
        get => Get("SearchTrial_BannerRemaining");
    }

    public static string SearchTrial_BuyPlus
    {
        get => Get("SearchTrial_BuyPlus");
    }

    public static string SearchTrial_BuyStandard
    {
        get => Get("SearchTrial_BuyStandard");
    }

    public static string SearchTrial_EnterKey
    {
        get => Get("SearchTrial_EnterKey");
    }

    public static string SearchTrial_ExhaustedBody
    {
        get => Get("SearchTrial_ExhaustedBody");
    }

    public static string SearchTrial_ExhaustedTitle
    {
        get => Get("SearchTrial_ExhaustedTitle");
    }

    public static string SearchTrial_FeatureBody
    {
        get => Get("SearchTrial_FeatureBody");
    }

    public static string SearchTrial_FeatureTitle
    {
        get => Get("SearchTrial_FeatureTitle");
    }

    public static string SearchTrial_LearnMore
    {
        get => Get("SearchTrial_LearnMore");
    }

    public static string SearchTrial_Remaining
    {
        get => Get("SearchTrial_Remaining");
    }

    public static string SearchTrial_RemainingShort
    {
        get => Get("SearchTrial_RemainingShort");
    }

    public static string SearchTrial_TryLibrary
    {
        get => Get("SearchTrial_TryLibrary");
    }

    public static string SearchTrial_TryLibraryAction
    {
        get => Get("SearchTrial_TryLibraryAction");
    }

    public static string Search_AnyFolder
    {
        get => Get("Search_AnyFolder");
    }

    public static string Search_AnyType
    {
        get => Get("Search_AnyType");
    }

    public static string Search_BoxTooltip
    {
        get => Get("Search_BoxTooltip");
    }

    public static string Search_ClearTooltip
    {
        get => Get("Search_ClearTooltip");
    }

    public static string Search_DeleteSaved
    {
        get => Get("Search_DeleteSaved");
    }

    public static string Search_DeleteSavedConfirm
    {
        get => Get("Search_DeleteSavedConfirm");
    }

    public static string Search_EnterQuery
    {
        get => Get("Search_EnterQuery");
    }

    public static string Search_ExportDialogTitle
    {
        get => Get("Search_ExportDialogTitle");
    }

    public static string Search_ExportResults
    {
        get => Get("Search_ExportResults");
    }

    public static string Search_ExportTooltip
    {
        get => Get("Search_ExportTooltip");
    }

    public static string Search_Exported
    {
        get => Get("Search_Exported");
    }

    public static string Search_Failed
    {
        get => Get("Search_Failed");
    }

    /// <summary>
    /// The hit count is not part of the lookup. If the entry holds {0:N0} and Format receives 2500,
    /// the result reads 2,500 under en-US and 2.500 under de-DE, because Format uses
    /// CurrentCulture.
    /// </summary>
    public static string Search_HitCount
    {
        get => Get("Search_HitCount");
    }

    public static string Search_IndexBuildsOnOpen
    {
        get => Get("Search_IndexBuildsOnOpen");
    }

    public static string Search_IndexFailed
    {
        get => Get("Search_IndexFailed");
    }

    public static string Search_IndexingCancelled
    {
        get => Get("Search_IndexingCancelled");
    }

    /// <summary>
    /// Search_MatchAll and Search_MatchAny, like the two Search_Scope entries below, are label
    /// pairs. The selected mode is held elsewhere, not in this class.
    /// </summary>
    public static string Search_MatchAll
    {
        get => Get("Search_MatchAll");
    }

    public static string Search_MatchAny
    {
        get => Get("Search_MatchAny");
    }

    public static string Search_NoMatches
    {
        get => Get("Search_NoMatches");
    }

    public static string Search_NothingToExport
    {
        get => Get("Search_NothingToExport");
    }

    /// <summary>
    /// Search_PhaseDetailFormat and Search_RefineSummaryFormat are read raw like every other entry.
    /// Only a Format call fills their holes, and a string.Format index beyond the number of
    /// arguments throws FormatException.
    /// </summary>
    public static string Search_PhaseDetailFormat
    {
        get => Get("Search_PhaseDetailFormat");
    }

    public static string Search_ReadyIndexed
    {
        get => Get("Search_ReadyIndexed");
    }

    public static string Search_Refine
    {
        get => Get("Search_Refine");
    }

    public static string Search_RefineChipAnyWord
    {
        get => Get("Search_RefineChipAnyWord");
    }

    public static string Search_RefineChipTitle
    {
        get => Get("Search_RefineChipTitle");
    }

    public static string Search_RefineFolderTooltip
    {
        get => Get("Search_RefineFolderTooltip");
    }

    public static string Search_RefineMatch
    {
        get => Get("Search_RefineMatch");
    }

    public static string Search_RefineMatchTooltip
    {
        get => Get("Search_RefineMatchTooltip");
    }

    public static string Search_RefineScope
    {
        get => Get("Search_RefineScope");
    }

    public static string Search_RefineScopeTooltip
    {
        get => Get("Search_RefineScopeTooltip");
    }

    public static string Search_RefineSummaryFormat
    {
        get => Get("Search_RefineSummaryFormat");
    }

    public static string Search_RefineTooltip
    {
        get => Get("Search_RefineTooltip");
    }

    public static string Search_RefineType
    {
        get => Get("Search_RefineType");
    }

    public static string Search_RefineTypeTooltip
    {
        get => Get("Search_RefineTypeTooltip");
    }

    public static string Search_RefreshingIndex
    {
        get => Get("Search_RefreshingIndex");
    }

    public static string Search_RenameSavedTitle
    {
        get => Get("Search_RenameSavedTitle");
    }

    public static string Search_SaveNamePrompt
    {
        get => Get("Search_SaveNamePrompt");
    }

    public static string Search_SaveNeedsCriteria
    {
        get => Get("Search_SaveNeedsCriteria");
    }

    public static string Search_SaveNeedsLibrary
    {
        get => Get("Search_SaveNeedsLibrary");
    }

    public static string Search_SaveTitle
    {
        get => Get("Search_SaveTitle");
    }

    public static string Search_SaveTooltip
    {
        get => Get("Search_SaveTooltip");
    }

    public static string Search_SavedSearches
    {
        get => Get("Search_SavedSearches");
    }

    public static string Search_SavedSummaryEmpty
    {
        get => Get("Search_SavedSummaryEmpty");
    }

    public static string Search_SavedSummaryQuery
    {
        get => Get("Search_SavedSummaryQuery");
    }

    public static string Search_SavedSummaryTags
    {
        get => Get("Search_SavedSummaryTags");
    }

    public static string Search_SavedSummaryTitleOnly
    {
        get => Get("Search_SavedSummaryTitleOnly");
    }

    public static string Search_ScopeTitleContent
    {
        get => Get("Search_ScopeTitleContent");
    }

    public static string Search_ScopeTitleOnly
    {
        get => Get("Search_ScopeTitleOnly");
    }

    public static string Search_StatusApplied
    {
        get => Get("Search_StatusApplied");
    }

    public static string Search_StatusSaved
    {
        get => Get("Search_StatusSaved");
    }

    public static string Search_UpdatingIndex
    {
        get => Get("Search_UpdatingIndex");
    }

    /// <summary>
    /// Tab_PhotoMap and Tab_RelationshipGraph are read like any other key, so a tab header keeps
    /// whichever text was current when it was read.
    /// </summary>
    public static string Tab_PhotoMap
    {
        get => Get("Tab_PhotoMap");
    }

    public static string Tab_RelationshipGraph
    {
        get => Get("Tab_RelationshipGraph");
    }

    public static string Tags_AddTagTitle
    {
        get => Get("Tags_AddTagTitle");
    }

    public static string Tags_AddToOpenDocTooltip
    {
        get => Get("Tags_AddToOpenDocTooltip");
    }

    public static string Tags_BuildOnOpen
    {
        get => Get("Tags_BuildOnOpen");
    }

    public static string Tags_ChooseTagHint
    {
        get => Get("Tags_ChooseTagHint");
    }

    public static string Tags_CountReady
    {
        get => Get("Tags_CountReady");
    }

    public static string Tags_DeleteConfirm
    {
        get => Get("Tags_DeleteConfirm");
    }

    public static string Tags_DeleteTitle
    {
        get => Get("Tags_DeleteTitle");
    }

    public static string Tags_EmptyNoTags
    {
        get => Get("Tags_EmptyNoTags");
    }

    /// <summary>
    /// Tags_FileCountMany and Tags_FileCountOne are separate entries. The caller chooses one from
    /// its own count, and no plural rule runs here.
    /// </summary>
    public static string Tags_FileCountMany
    {
        get => Get("Tags_FileCountMany");
    }

    public static string Tags_FileCountOne
    {
        get => Get("Tags_FileCountOne");
    }

    public static string Tags_FilesWithTagHeader
    {
        get => Get("Tags_FilesWithTagHeader");
    }

    public static string Tags_FilterTooltip
    {
        get => Get("Tags_FilterTooltip");
    }

    public static string Tags_Header
    {
        get => Get("Tags_Header");
    }

    public static string Tags_Indexing
    {
        get => Get("Tags_Indexing");
    }

    public static string Tags_LoadBuildingGraph
    {
        get => Get("Tags_LoadBuildingGraph");
    }

    public static string Tags_LoadCatchUp
    {
        get => Get("Tags_LoadCatchUp");
    }

    public static string Tags_LoadIndexing
    {
        get => Get("Tags_LoadIndexing");
    }

    public static string Tags_LoadNoTaggable
    {
        get => Get("Tags_LoadNoTaggable");
    }

    public static string Tags_LoadReady
    {
        get => Get("Tags_LoadReady");
    }

    public static string Tags_LoadReadyCached
    {
        get => Get("Tags_LoadReadyCached");
    }

    public static string Tags_MenuApplyToOpenDoc
    {
        get => Get("Tags_MenuApplyToOpenDoc");
    }

    /// <summary>
    /// The apply-to-selected menu text is split into Many and One entries. The choice depends on a
    /// selection count held by callers.
    /// </summary>
    public static string Tags_MenuApplyToSelectedMany
    {
        get => Get("Tags_MenuApplyToSelectedMany");
    }

    public static string Tags_MenuApplyToSelectedOne
    {
        get => Get("Tags_MenuApplyToSelectedOne");
    }

    public static string Tags_MenuDeleteFromLibrary
    {
        get => Get("Tags_MenuDeleteFromLibrary");
    }

    public static string Tags_MenuHideOnDoc
    {
        get => Get("Tags_MenuHideOnDoc");
    }

    public static string Tags_MenuRemoveFromDoc
    {
        get => Get("Tags_MenuRemoveFromDoc");
    }

    public static string Tags_MenuRename
    {
        get => Get("Tags_MenuRename");
    }

    public static string Tags_NewTagTooltip
    {
        get => Get("Tags_NewTagTooltip");
    }

    public static string Tags_NoMatchingFiles
    {
        get => Get("Tags_NoMatchingFiles");
    }

    public static string Tags_OpenDocumentFirst
    {
        get => Get("Tags_OpenDocumentFirst");
    }

    public static string Tags_OpenedForTag
    {
        get => Get("Tags_OpenedForTag");
    }

    public static string Tags_RelatedEmpty
    {
        get => Get("Tags_RelatedEmpty");
    }

    public static string Tags_RenamePrompt
    {
        get => Get("Tags_RenamePrompt");
    }

    public static string Tags_RenameTitle
    {
        get => Get("Tags_RenameTitle");
    }

    public static string Tags_SelectTagAbove
    {
        get => Get("Tags_SelectTagAbove");
    }

    public static string Tags_StatusAllHadTag
    {
        get => Get("Tags_StatusAllHadTag");
    }

    public static string Tags_StatusAlreadyOnDoc
    {
        get => Get("Tags_StatusAlreadyOnDoc");
    }

    public static string Tags_StatusApplied
    {
        get => Get("Tags_StatusApplied");
    }

    /// <summary>
    /// Tags_StatusDeleted and Tags_StatusDeletedCount are two keys. Only the Count variant is meant
    /// to take a number, and even then only through Format.
    /// </summary>
    public static string Tags_StatusDeleted
    {
        get => Get("Tags_StatusDeleted");
    }

    public static string Tags_StatusDeletedCount
    {
        get => Get("Tags_StatusDeletedCount");
    }

    public static string Tags_StatusNotRenamed
    {
        get => Get("Tags_StatusNotRenamed");
    }

    public static string Tags_StatusRemoved
    {
        get => Get("Tags_StatusRemoved");
    }

    public static string Tags_StatusRenamed
    {
        get => Get("Tags_StatusRenamed");
    }

    public static string Tags_StatusTagged
    {
        get => Get("Tags_StatusTagged");
    }

    public static string Tags_TabRelated
    {
        get => Get("Tags_TabRelated");
    }

    public static string Tags_TabTags
    {
        get => Get("Tags_TabTags");
    }

    public static string Warmup_AlreadyWarm
    {
        get => Get("Warmup_AlreadyWarm");
    }

    public static string Warmup_CatchUp
    {
        get => Get("Warmup_CatchUp");
    }

    /// <summary>
    /// Warmup_Progress and Warmup_ReadyCount are returned raw. Any numbers in them are inserted by
    /// Format under CurrentCulture.
    /// </summary>
    public static string Warmup_Progress
    {
        get => Get("Warmup_Progress");
    }

    public static string Warmup_Ready
    {
        get => Get("Warmup_Ready");
    }

    public static string Warmup_ReadyCount
    {
        get => Get("Warmup_ReadyCount");
    }

    public static string Warmup_Upserting
    {
        get => Get("Warmup_Upserting");
    }

    public static string Welcome_BrowseFolder
    {
        get => Get("Welcome_BrowseFolder");
    }

    public static string Welcome_FolderUnavailable
    {
        get => Get("Welcome_FolderUnavailable");
    }

    /// <summary>
    /// If Welcome_MetaLastIndexed or Welcome_MetaLastOpened holds a date hole such as {0:d}, Format
    /// renders the date under CurrentCulture. It appears as month/day/year under en-US and as
    /// day.month.year under de-DE.
    /// </summary>
    public static string Welcome_MetaLastIndexed
    {
        get => Get("Welcome_MetaLastIndexed");
    }

    public static string Welcome_MetaLastOpened
    {
        get => Get("Welcome_MetaLastOpened");
    }

    public static string Welcome_Resume
    {
        get => Get("Welcome_Resume");
    }

    public static string Welcome_Subtitle
    {
        get => Get("Welcome_Subtitle");
    }

    public static string Welcome_Title
    {
        get => Get("Welcome_Title");
    }

    public static string Zoom_ActualTooltip
    {
        get => Get("Zoom_ActualTooltip");
    }

    public static string Zoom_Fit
    {
        get => Get("Zoom_Fit");
    }

    /// <summary>
    /// If Zoom_FitPercent is filled through Format with a P0 specifier and 0.5, the result reads
    /// "50%" under en-US and "50 %" under de-DE, following CurrentCulture.
    /// </summary>
    public static string Zoom_FitPercent
    {
        get => Get("Zoom_FitPercent");
    }

    public static string Zoom_FitTooltip
    {
        get => Get("Zoom_FitTooltip");
    }

    public static string Zoom_InTooltip
    {
        get => Get("Zoom_InTooltip");
    }

    /// <summary>
    /// This is the last entry. A new string needs a resource entry plus either a property of this
    /// same shape or a direct Get call with its key.
    /// </summary>
    public static string Zoom_OutTooltip
    {
        get => Get("Zoom_OutTooltip");
    }
}
