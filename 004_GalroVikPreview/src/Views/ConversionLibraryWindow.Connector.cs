using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MetadataExtractor;
using Microsoft.Win32;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace GalroVik.Preview.Views
{
    public partial class ConversionLibraryWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.2.0")]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 1:
                ((ConversionLibraryWindow)(target)).PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.Window_PreviewKeyDown);
                break;
            case 4:
                this.HeaderBar = ((System.Windows.Controls.Border)(target));
                this.HeaderBar.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.TitleBar_MouseLeftButtonDown);
                break;
            case 5:
                this.ToggleSidebarButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.ToggleSidebarButton.Checked += new System.Windows.RoutedEventHandler(this.ToggleSidebar_Changed);
                this.ToggleSidebarButton.Unchecked += new System.Windows.RoutedEventHandler(this.ToggleSidebar_Changed);
                break;
            case 6:
                this.OpenFolderButton = ((System.Windows.Controls.Button)(target));
                this.OpenFolderButton.Click += new System.Windows.RoutedEventHandler(this.OpenFolder_Click);
                break;
            case 7:
                this.BundlePathText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 8:
                this.LanguageButton = ((System.Windows.Controls.Button)(target));
                this.LanguageButton.Click += new System.Windows.RoutedEventHandler(this.LanguageButton_Click);
                break;
            case 9:
                ((System.Windows.Controls.ContextMenu)(target)).Opened += new System.Windows.RoutedEventHandler(this.LanguageMenu_Opened);
                break;
            case 10:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 11:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 12:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 13:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 14:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 15:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 16:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 17:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 18:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 19:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 20:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 21:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 22:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 23:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.Language_Click);
                break;
            case 24:
                this.ToggleRightSidebarButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.ToggleRightSidebarButton.Checked += new System.Windows.RoutedEventHandler(this.ToggleRightSidebar_Changed);
                this.ToggleRightSidebarButton.Unchecked += new System.Windows.RoutedEventHandler(this.ToggleRightSidebar_Changed);
                break;
            case 25:
                this.MinButton = ((System.Windows.Controls.Button)(target));
                this.MinButton.Click += new System.Windows.RoutedEventHandler(this.MinButton_Click);
                break;
            case 26:
                this.MaxButton = ((System.Windows.Controls.Button)(target));
                this.MaxButton.Click += new System.Windows.RoutedEventHandler(this.MaxButton_Click);
                break;
            case 27:
                this.CloseButton = ((System.Windows.Controls.Button)(target));
                this.CloseButton.Click += new System.Windows.RoutedEventHandler(this.CloseButton_Click);
                break;
            case 28:
                this.SearchTrialBanner = ((System.Windows.Controls.Border)(target));
                break;
            case 29:
                this.SearchTrialBannerText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 30:
                this.SearchTrialBannerBuyPlusButton = ((System.Windows.Controls.Button)(target));
                this.SearchTrialBannerBuyPlusButton.Click += new System.Windows.RoutedEventHandler(this.SearchTrialBuyPlus_Click);
                break;
            case 31:
                this.SearchTrialBannerBuyStandardButton = ((System.Windows.Controls.Button)(target));
                this.SearchTrialBannerBuyStandardButton.Click += new System.Windows.RoutedEventHandler(this.SearchTrialBuyStandard_Click);
                break;
            case 32:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SearchTrialEnterKey_Click);
                break;
            case 33:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SearchTrialLearnMore_Click);
                break;
            case 34:
                this.WorkspaceHost = ((System.Windows.Controls.Grid)(target));
                break;
            case 35:
                this.IconRailColumn = ((System.Windows.Controls.ColumnDefinition)(target));
                break;
            case 36:
                this.LeftSidebarColumn = ((System.Windows.Controls.ColumnDefinition)(target));
                break;
            case 37:
                this.LeftSplitterColumn = ((System.Windows.Controls.ColumnDefinition)(target));
                break;
            case 38:
                this.CenterColumn = ((System.Windows.Controls.ColumnDefinition)(target));
                break;
            case 39:
                this.RightSplitterColumn = ((System.Windows.Controls.ColumnDefinition)(target));
                break;
            case 40:
                this.RightSidebarColumn = ((System.Windows.Controls.ColumnDefinition)(target));
                break;
            case 41:
                this.IconRailPanel = ((System.Windows.Controls.Border)(target));
                break;
            case 42:
                this.ModeGraphButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.ModeGraphButton.Checked += new System.Windows.RoutedEventHandler(this.ModeGraphButton_Changed);
                this.ModeGraphButton.Unchecked += new System.Windows.RoutedEventHandler(this.ModeGraphButton_Changed);
                break;
            case 43:
                this.ModeMapButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.ModeMapButton.Checked += new System.Windows.RoutedEventHandler(this.ModeMapButton_Changed);
                this.ModeMapButton.Unchecked += new System.Windows.RoutedEventHandler(this.ModeMapButton_Changed);
                break;
            case 44:
                this.ModeFolderButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.ModeFolderButton.Checked += new System.Windows.RoutedEventHandler(this.ModeButton_Checked);
                this.ModeFolderButton.Unchecked += new System.Windows.RoutedEventHandler(this.ModeButton_Unchecked);
                break;
            case 45:
                this.ModeSearchButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.ModeSearchButton.Checked += new System.Windows.RoutedEventHandler(this.ModeButton_Checked);
                this.ModeSearchButton.Unchecked += new System.Windows.RoutedEventHandler(this.ModeButton_Unchecked);
                break;
            case 46:
                this.ModeNavButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.ModeNavButton.Checked += new System.Windows.RoutedEventHandler(this.ModeButton_Checked);
                this.ModeNavButton.Unchecked += new System.Windows.RoutedEventHandler(this.ModeButton_Unchecked);
                break;
            case 47:
                this.ModeBookmarksButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.ModeBookmarksButton.Checked += new System.Windows.RoutedEventHandler(this.ModeButton_Checked);
                this.ModeBookmarksButton.Unchecked += new System.Windows.RoutedEventHandler(this.ModeButton_Unchecked);
                break;
            case 48:
                this.ModeLibrariesButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.ModeLibrariesButton.Checked += new System.Windows.RoutedEventHandler(this.ModeButton_Checked);
                this.ModeLibrariesButton.Unchecked += new System.Windows.RoutedEventHandler(this.ModeButton_Unchecked);
                break;
            case 49:
                this.LeftSidebarPanel = ((System.Windows.Controls.Border)(target));
                break;
            case 50:
                this.LeftModeTitle = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 51:
                this.HelpButton = ((System.Windows.Controls.Button)(target));
                this.HelpButton.Click += new System.Windows.RoutedEventHandler(this.Help_Click);
                break;
            case 52:
                this.SettingsButton = ((System.Windows.Controls.Button)(target));
                this.SettingsButton.Click += new System.Windows.RoutedEventHandler(this.Settings_Click);
                break;
            case 53:
                this.FolderModePanel = ((System.Windows.Controls.DockPanel)(target));
                break;
            case 54:
                this.TreeHeaderText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 55:
                this.FilterBox = ((System.Windows.Controls.TextBox)(target));
                this.FilterBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.FilterBox_TextChanged);
                break;
            case 56:
                this.GroupByCombo = ((System.Windows.Controls.ComboBox)(target));
                this.GroupByCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.GroupOrSort_Changed);
                break;
            case 57:
                this.SortMenuButton = ((System.Windows.Controls.Button)(target));
                this.SortMenuButton.Click += new System.Windows.RoutedEventHandler(this.SortMenuButton_Click);
                break;
            case 58:
                this.SortContextMenu = ((System.Windows.Controls.ContextMenu)(target));
                break;
            case 59:
                this.SortNameAscMenuItem = ((System.Windows.Controls.MenuItem)(target));
                this.SortNameAscMenuItem.Click += new System.Windows.RoutedEventHandler(this.SortMenuItem_Click);
                break;
            case 60:
                this.SortNameDescMenuItem = ((System.Windows.Controls.MenuItem)(target));
                this.SortNameDescMenuItem.Click += new System.Windows.RoutedEventHandler(this.SortMenuItem_Click);
                break;
            case 61:
                this.SortDateNewestMenuItem = ((System.Windows.Controls.MenuItem)(target));
                this.SortDateNewestMenuItem.Click += new System.Windows.RoutedEventHandler(this.SortMenuItem_Click);
                break;
            case 62:
                this.SortDateOldestMenuItem = ((System.Windows.Controls.MenuItem)(target));
                this.SortDateOldestMenuItem.Click += new System.Windows.RoutedEventHandler(this.SortMenuItem_Click);
                break;
            case 63:
                this.SortSizeMenuItem = ((System.Windows.Controls.MenuItem)(target));
                this.SortSizeMenuItem.Click += new System.Windows.RoutedEventHandler(this.SortMenuItem_Click);
                break;
            case 64:
                this.ExpandCollapseFoldersButton = ((System.Windows.Controls.Button)(target));
                this.ExpandCollapseFoldersButton.Click += new System.Windows.RoutedEventHandler(this.ExpandCollapseFolders_Click);
                break;
            case 65:
                this.ExpandCollapseIconTop = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 66:
                this.ExpandCollapseIconBottom = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 67:
                this.MultiSelectBar = ((System.Windows.Controls.Border)(target));
                break;
            case 68:
                this.MultiSelectStatus = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 69:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.MultiSelectTag_Click);
                break;
            case 70:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.MultiSelectUntag_Click);
                break;
            case 71:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.MultiSelectClear_Click);
                break;
            case 72:
                this.ConceptTree = ((System.Windows.Controls.TreeView)(target));
                this.ConceptTree.SelectedItemChanged += new System.Windows.RoutedPropertyChangedEventHandler<object>(this.ConceptTree_SelectedItemChanged);
                break;
            case 73:
                this.SearchModePanel = ((System.Windows.Controls.DockPanel)(target));
                break;
            case 74:
                this.SearchStatusRow = ((System.Windows.Controls.DockPanel)(target));
                break;
            case 75:
                this.SearchTrialRemainingBadge = ((System.Windows.Controls.Border)(target));
                break;
            case 76:
                this.SearchTrialRemainingText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 77:
                this.SearchStatusText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 78:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Search_Click);
                break;
            case 79:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearSearch_Click);
                break;
            case 80:
                this.SearchBox = ((System.Windows.Controls.TextBox)(target));
                this.SearchBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.SearchBox_KeyDown);
                break;
            case 81:
                this.SearchRefineToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.SearchRefineToggle.Checked += new System.Windows.RoutedEventHandler(this.SearchRefineToggle_Changed);
                this.SearchRefineToggle.Unchecked += new System.Windows.RoutedEventHandler(this.SearchRefineToggle_Changed);
                break;
            case 82:
                this.SearchRefineChevron = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 83:
                this.SearchRefineToggleLabel = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 84:
                this.SearchRefinePanel = ((System.Windows.Controls.StackPanel)(target));
                break;
            case 85:
                this.SearchRefineExtensionCombo = ((System.Windows.Controls.ComboBox)(target));
                this.SearchRefineExtensionCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SearchRefine_Changed);
                break;
            case 86:
                this.SearchRefinePathCombo = ((System.Windows.Controls.ComboBox)(target));
                this.SearchRefinePathCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SearchRefine_Changed);
                this.SearchRefinePathCombo.KeyDown += new System.Windows.Input.KeyEventHandler(this.SearchBox_KeyDown);
                break;
            case 87:
                this.SearchRefineMatchCombo = ((System.Windows.Controls.ComboBox)(target));
                this.SearchRefineMatchCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SearchRefine_Changed);
                break;
            case 88:
                this.SearchRefineScopeCombo = ((System.Windows.Controls.ComboBox)(target));
                this.SearchRefineScopeCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SearchRefine_Changed);
                break;
            case 89:
                this.SaveSearchButton = ((System.Windows.Controls.Button)(target));
                this.SaveSearchButton.Click += new System.Windows.RoutedEventHandler(this.SaveSearch_Click);
                break;
            case 90:
                this.SavedSearchesList = ((System.Windows.Controls.ListBox)(target));
                this.SavedSearchesList.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.SavedSearchesList_MouseDoubleClick);
                this.SavedSearchesList.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SavedSearchesList_SelectionChanged);
                break;
            case 91:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SavedSearchApply_Click);
                break;
            case 92:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SavedSearchRename_Click);
                break;
            case 93:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SavedSearchDelete_Click);
                break;
            case 95:
                this.SearchTrialLockCard = ((System.Windows.Controls.Border)(target));
                break;
            case 96:
                this.SearchTrialLockTitle = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 97:
                this.SearchTrialLockBody = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 98:
                this.SearchTrialBuyPlusButton = ((System.Windows.Controls.Button)(target));
                this.SearchTrialBuyPlusButton.Click += new System.Windows.RoutedEventHandler(this.SearchTrialBuyPlus_Click);
                break;
            case 99:
                this.SearchTrialBuyStandardButton = ((System.Windows.Controls.Button)(target));
                this.SearchTrialBuyStandardButton.Click += new System.Windows.RoutedEventHandler(this.SearchTrialBuyStandard_Click);
                break;
            case 100:
                this.SearchTrialEnterKeyButton = ((System.Windows.Controls.Button)(target));
                this.SearchTrialEnterKeyButton.Click += new System.Windows.RoutedEventHandler(this.SearchTrialEnterKey_Click);
                break;
            case 101:
                this.SearchTrialLearnMoreButton = ((System.Windows.Controls.Button)(target));
                this.SearchTrialLearnMoreButton.Click += new System.Windows.RoutedEventHandler(this.SearchTrialLearnMore_Click);
                break;
            case 102:
                this.ExportSearchButton = ((System.Windows.Controls.Button)(target));
                this.ExportSearchButton.Click += new System.Windows.RoutedEventHandler(this.ExportSearch_Click);
                break;
            case 103:
                this.SearchResultsList = ((System.Windows.Controls.ListBox)(target));
                this.SearchResultsList.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SearchResultsList_SelectionChanged);
                break;
            case 104:
                this.NavModePanel = ((System.Windows.Controls.DockPanel)(target));
                break;
            case 105:
                this.NavStatusText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 106:
                this.NavTabs = ((System.Windows.Controls.TabControl)(target));
                break;
            case 107:
                this.NavTagFilterBox = ((System.Windows.Controls.TextBox)(target));
                this.NavTagFilterBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.NavTagFilterBox_TextChanged);
                break;
            case 108:
                this.NavAddTagButton = ((System.Windows.Controls.Button)(target));
                this.NavAddTagButton.Click += new System.Windows.RoutedEventHandler(this.NavAddTagButton_Click);
                break;
            case 109:
                this.NavAddTagBox = ((System.Windows.Controls.TextBox)(target));
                this.NavAddTagBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.PropAddTagBox_KeyDown);
                break;
            case 110:
                this.NavTagsEmptyText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 111:
                this.NavTagsList = ((System.Windows.Controls.ListBox)(target));
                this.NavTagsList.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.NavTagsList_SelectionChanged);
                this.NavTagsList.PreviewMouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.NavTagsList_PreviewMouseRightButtonDown);
                break;
            case 112:
                this.NavSelectedTagChip = ((System.Windows.Controls.Border)(target));
                break;
            case 113:
                this.NavSelectedTagText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 114:
                this.NavTagFilesHeader = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 115:
                this.NavTagFilesCountBadge = ((System.Windows.Controls.Border)(target));
                break;
            case 116:
                this.NavTagFilesCountText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 117:
                this.NavTagFilesEmptyText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 118:
                this.NavTagFilesList = ((System.Windows.Controls.ListBox)(target));
                this.NavTagFilesList.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.NavTagFilesList_SelectionChanged);
                break;
            case 119:
                this.NavRelatedEmptyText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 120:
                this.NavRelatedFilesList = ((System.Windows.Controls.ListBox)(target));
                this.NavRelatedFilesList.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.NavRelatedFilesList_SelectionChanged);
                break;
            case 121:
                this.LibrariesModePanel = ((System.Windows.Controls.DockPanel)(target));
                break;
            case 122:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.LibrariesBrowse_Click);
                break;
            case 123:
                this.SavedLibrariesList = ((System.Windows.Controls.ListBox)(target));
                this.SavedLibrariesList.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.SavedLibrariesList_MouseDoubleClick);
                break;
            case 124:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SavedLibraryOpen_Click);
                break;
            case 125:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SavedLibraryRename_Click);
                break;
            case 126:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SavedLibraryPin_Click);
                break;
            case 127:
                ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SavedLibraryRemove_Click);
                break;
            case 128:
                this.HistoryFilterCurrentCheck = ((System.Windows.Controls.CheckBox)(target));
                this.HistoryFilterCurrentCheck.Checked += new System.Windows.RoutedEventHandler(this.HistoryFilterCurrent_Changed);
                this.HistoryFilterCurrentCheck.Unchecked += new System.Windows.RoutedEventHandler(this.HistoryFilterCurrent_Changed);
                break;
            case 129:
                this.LibrariesEmptyText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 130:
                this.LibraryHistoryList = ((System.Windows.Controls.ListBox)(target));
                break;
            case 131:
                this.BookmarksModePanel = ((System.Windows.Controls.DockPanel)(target));
                break;
            case 132:
                this.BookmarkActiveTabButton = ((System.Windows.Controls.Button)(target));
                this.BookmarkActiveTabButton.Click += new System.Windows.RoutedEventHandler(this.BookmarkActiveTab_Click);
                break;
            case 133:
                this.NewBookmarkGroupButton = ((System.Windows.Controls.Button)(target));
                this.NewBookmarkGroupButton.Click += new System.Windows.RoutedEventHandler(this.NewBookmarkGroup_Click);
                break;
            case 134:
                this.ExpandCollapseBookmarksButton = ((System.Windows.Controls.Button)(target));
                this.ExpandCollapseBookmarksButton.Click += new System.Windows.RoutedEventHandler(this.ExpandCollapseBookmarks_Click);
                break;
            case 135:
                this.ExpandCollapseBookmarksIconTop = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 136:
                this.ExpandCollapseBookmarksIconBottom = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 137:
                this.ToggleBookmarkFilterButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                this.ToggleBookmarkFilterButton.Checked += new System.Windows.RoutedEventHandler(this.ToggleBookmarkFilter_Changed);
                this.ToggleBookmarkFilterButton.Unchecked += new System.Windows.RoutedEventHandler(this.ToggleBookmarkFilter_Changed);
                break;
            case 138:
                this.BookmarkFilterBox = ((System.Windows.Controls.TextBox)(target));
                this.BookmarkFilterBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.BookmarkFilterBox_TextChanged);
                break;
            case 139:
                this.BookmarksEmptyText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 140:
                this.BookmarksTree = ((System.Windows.Controls.TreeView)(target));
                this.BookmarksTree.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.BookmarksTree_PreviewMouseLeftButtonDownForDrag);
                this.BookmarksTree.PreviewMouseMove += new System.Windows.Input.MouseEventHandler(this.BookmarksTree_PreviewMouseMove);
                this.BookmarksTree.DragOver += new System.Windows.DragEventHandler(this.BookmarksTree_DragOver);
                this.BookmarksTree.Drop += new System.Windows.DragEventHandler(this.BookmarksTree_Drop);
                this.BookmarksTree.SelectedItemChanged += new System.Windows.RoutedPropertyChangedEventHandler<object>(this.BookmarksTree_SelectedItemChanged);
                break;
            case 141:
                this.LeftSplitter = ((System.Windows.Controls.GridSplitter)(target));
                break;
            case 142:
                this.CenterHost = ((System.Windows.Controls.Grid)(target));
                break;
            case 143:
                this.DocumentCenterPanel = ((System.Windows.Controls.Grid)(target));
                break;
            case 144:
                this.TabStripHorizontalRow = ((System.Windows.Controls.RowDefinition)(target));
                break;
            case 145:
                this.TabStripHorizontalHost = ((System.Windows.Controls.Border)(target));
                break;
            case 146:
                this.PrevTabButton = ((System.Windows.Controls.Button)(target));
                this.PrevTabButton.Click += new System.Windows.RoutedEventHandler(this.PrevTab_Click);
                break;
            case 147:
                this.NextTabButton = ((System.Windows.Controls.Button)(target));
                this.NextTabButton.Click += new System.Windows.RoutedEventHandler(this.NextTab_Click);
                break;
            case 148:
                this.CloseAllTabsButton = ((System.Windows.Controls.Button)(target));
                this.CloseAllTabsButton.Click += new System.Windows.RoutedEventHandler(this.CloseAllTabs_Click);
                break;
            case 149:
                this.TabStripHorizontal = ((System.Windows.Controls.ItemsControl)(target));
                break;
            case 150:
                this.TabStripVerticalColumn = ((System.Windows.Controls.ColumnDefinition)(target));
                break;
            case 151:
                this.TabStripVerticalHost = ((System.Windows.Controls.Border)(target));
                break;
            case 152:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseAllTabs_Click);
                break;
            case 153:
                this.TabStripVertical = ((System.Windows.Controls.ItemsControl)(target));
                break;
            case 154:
                this.TabContentHost = ((System.Windows.Controls.Grid)(target));
                break;
            case 155:
                this.EmptyTabsPlaceholder = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 156:
                this.GraphPanel = ((System.Windows.Controls.Border)(target));
                break;
            case 157:
                this.GraphWebView = ((Microsoft.Web.WebView2.Wpf.WebView2)(target));
                break;
            case 158:
                this.GraphPlaceholder = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 159:
                this.MapPanel = ((System.Windows.Controls.Border)(target));
                break;
            case 160:
                this.MapWebView = ((Microsoft.Web.WebView2.Wpf.WebView2)(target));
                break;
            case 161:
                this.MapPlaceholder = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 162:
                this.RightSplitter = ((System.Windows.Controls.GridSplitter)(target));
                break;
            case 163:
                this.RightSidebarPanel = ((System.Windows.Controls.Border)(target));
                break;
            case 164:
                this.PropEmptyState = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 165:
                this.PropDetailsScroll = ((System.Windows.Controls.ScrollViewer)(target));
                break;
            case 166:
                this.PropDetailsPanel = ((System.Windows.Controls.StackPanel)(target));
                break;
            case 167:
                this.PropFileName = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 168:
                this.PropType = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 169:
                this.PropSize = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 170:
                this.PropModified = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 171:
                this.PropPath = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 172:
                this.PropImageCard = ((System.Windows.Controls.Border)(target));
                break;
            case 173:
                this.PropDimensionsLabel = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 174:
                this.PropDimensions = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 175:
                this.PropColorProfileLabel = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 176:
                this.PropColorProfile = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 177:
                this.PropCameraLabel = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 178:
                this.PropCamera = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 179:
                this.PropTakenLabel = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 180:
                this.PropTaken = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 181:
                this.PropPlaceLabel = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 182:
                this.PropPlace = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 183:
                this.PropTagsCard = ((System.Windows.Controls.Border)(target));
                break;
            case 184:
                this.PropTagsHost = ((System.Windows.Controls.Grid)(target));
                break;
            case 185:
                this.PropTagsCount = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 186:
                this.PropAddTagButton = ((System.Windows.Controls.Button)(target));
                this.PropAddTagButton.Click += new System.Windows.RoutedEventHandler(this.PropAddTagButton_Click);
                break;
            case 187:
                this.PropAddTagBox = ((System.Windows.Controls.TextBox)(target));
                this.PropAddTagBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.PropAddTagBox_KeyDown);
                break;
            case 188:
                this.PropTagsEmpty = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 189:
                this.PropTagsList = ((System.Windows.Controls.ItemsControl)(target));
                break;
            case 192:
                this.WelcomeBackOverlay = ((System.Windows.Controls.Border)(target));
                break;
            case 193:
                this.WelcomeBackLibraryName = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 194:
                this.WelcomeBackLibraryMeta = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 195:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.WelcomeBackResume_Click);
                break;
            case 196:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.WelcomeBackBrowse_Click);
                break;
            case 197:
                this.LoadOverlay = ((System.Windows.Controls.Border)(target));
                break;
            case 198:
                this.CancelLoadButton = ((System.Windows.Controls.Button)(target));
                this.CancelLoadButton.Click += new System.Windows.RoutedEventHandler(this.CancelLoad_Click);
                break;
            case 199:
                this.LoadTitleText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 200:
                this.LoadSearchPercentText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 201:
                this.LoadSearchLabelText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 202:
                this.LoadSearchProgressBar = ((System.Windows.Controls.ProgressBar)(target));
                break;
            case 203:
                this.LoadTagsPercentText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 204:
                this.LoadTagsLabelText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 205:
                this.LoadTagsProgressBar = ((System.Windows.Controls.ProgressBar)(target));
                break;
            case 206:
                this.LoadDetailsToggleButton = ((System.Windows.Controls.Button)(target));
                this.LoadDetailsToggleButton.Click += new System.Windows.RoutedEventHandler(this.LoadDetailsToggle_Click);
                break;
            case 207:
                this.LoadDetailsPanel = ((System.Windows.Controls.StackPanel)(target));
                break;
            case 208:
                this.LoadPhaseText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 209:
                this.LoadDetailText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 210:
                this.LoadSearchStatusText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 211:
                this.LoadTagsStatusText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 212:
                this.LoadActivityList = ((System.Windows.Controls.ListBox)(target));
                break;
            case 213:
                this.StatusText = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 214:
                this.OnboardingOverlay = ((System.Windows.Controls.Canvas)(target));
                break;
            case 215:
                this.OnboardingSpotlight = ((System.Windows.Controls.Border)(target));
                break;
            case 216:
                this.OnboardingSpotlightSecondary = ((System.Windows.Controls.Border)(target));
                break;
            case 217:
                this.OnboardingPopup = ((System.Windows.Controls.Primitives.Popup)(target));
                break;
            case 218:
                this.OnboardingCard = ((System.Windows.Controls.Border)(target));
                break;
            case 219:
                this.OnboardingStepLabel = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 220:
                this.OnboardingTitle = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 221:
                this.OnboardingBody = ((System.Windows.Controls.TextBlock)(target));
                break;
            case 222:
                this.OnboardingDontShowAgainCheck = ((System.Windows.Controls.CheckBox)(target));
                break;
            case 223:
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnboardingSkip_Click);
                break;
            case 224:
                this.OnboardingNextButton = ((System.Windows.Controls.Button)(target));
                this.OnboardingNextButton.Click += new System.Windows.RoutedEventHandler(this.OnboardingNext_Click);
                break;
            case 225:
                this.OnboardingBackButton = ((System.Windows.Controls.Button)(target));
                this.OnboardingBackButton.Click += new System.Windows.RoutedEventHandler(this.OnboardingBack_Click);
                break;
            default:
                this._contentLoaded = true;
                break;
            }
        }
    }
}
