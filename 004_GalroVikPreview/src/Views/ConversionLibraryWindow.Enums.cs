/*
 * Private enums nested in the partial window class name its sidebar modes, library grouping and
 * sort orders, onboarding steps and search-trial lock kinds, each numbered explicitly from zero.
 */
using System.Windows;

namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow : Window
{
    private enum LeftSidebarMode
    {
        Folder = 0,
        Search = 1,
        Nav = 2,
        Bookmarks = 3,
        Libraries = 4,
    }

    private enum LibraryGroupMode
    {
        Extension = 0,
        Folder = 1,
        DateModified = 2,
        NameFlat = 3,
        FileSize = 4,
    }

    private enum LibrarySortMode
    {
        Name = 0,
        NameDesc = 1,
        DateNewest = 2,
        DateOldest = 3,
        Size = 4,
    }

    private enum OnboardingFocus
    {
        Welcome = 0,
        Files = 1,
        Search = 2,
        Tags = 3,
        Bookmarks = 4,
        Properties = 5,
        GraphMap = 6,
        SearchTrial = 7,
    }

    /// <summary>
    /// Exhausted is zero, so a default value of this type reads as Exhausted.
    /// </summary>
    private enum SearchTrialLockKind
    {
        Exhausted = 0,
        Feature = 1,
    }
}
