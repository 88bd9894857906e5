/*
 * Runs a step-by-step guided tour over the library window. A step list is built, then an overlay
 * and a tip popup are shown, and each step switches the left sidebar, may open the right sidebar
 * and draws up to two highlight borders around controls. State lives in _onboardingSteps,
 * _onboardingStep and _onboardingActive. StartLibraryOnboarding must run first; after that, Next,
 * Back, Skip and window resizes all lead into ApplyOnboardingStep or RepositionOnboardingChrome.
 * Deferred dispatcher callbacks check that the tour is still running, and still on the same step,
 * before touching the UI. FinishOnboarding tears everything down and records the dismissed flag
 * from the checkbox.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class ConversionLibraryWindow
{
    /// <summary>
    /// The search-trial step comes right after Welcome only while the trial is active; otherwise
    /// the regular Search step follows Files. Either way the array holds seven steps, for example
    /// Welcome, SearchTrial, Files, Tags, Bookmarks, Properties, GraphMap while the trial runs.
    /// Only Welcome and Properties ask for the right sidebar; the rest pass null and leave it as it
    /// is.
    /// </summary>
    private static OnboardingStep[] BuildOnboardingSteps()
    {
        var steps = new List<OnboardingStep>
        {
            new("Onboarding_WelcomeTitle", "Onboarding_WelcomeBody", LeftSidebarMode.Folder, true, OnboardingFocus.Welcome)
        };

        if (IsSearchTrialActive())
        {
            steps.Add(new OnboardingStep(
                "Onboarding_SearchTrialTitle",
                "Onboarding_SearchTrialBody",
                LeftSidebarMode.Search,
                null,
                OnboardingFocus.SearchTrial));
        }

        steps.Add(new OnboardingStep("Onboarding_FilesTitle", "Onboarding_FilesBody", LeftSidebarMode.Folder, null, OnboardingFocus.Files));
        if (!IsSearchTrialActive())
        {
            steps.Add(new OnboardingStep("Onboarding_SearchTitle", "Onboarding_SearchBody", LeftSidebarMode.Search, null, OnboardingFocus.Search));
        }

        steps.Add(new OnboardingStep("Onboarding_TagsTitle", "Onboarding_TagsBody", LeftSidebarMode.Nav, null, OnboardingFocus.Tags));
        steps.Add(new OnboardingStep("Onboarding_BookmarksTitle", "Onboarding_BookmarksBody", LeftSidebarMode.Bookmarks, null, OnboardingFocus.Bookmarks));
        steps.Add(new OnboardingStep("Onboarding_PropertiesTitle", "Onboarding_PropertiesBody", LeftSidebarMode.Folder, true, OnboardingFocus.Properties));
        steps.Add(new OnboardingStep("Onboarding_GraphMapTitle", "Onboarding_GraphMapBody", LeftSidebarMode.Folder, null, OnboardingFocus.GraphMap));
        return steps.ToArray();
    }

    /// <summary>Starts (or restarts) the guided UI tour. When <paramref name="markIncomplete"/> is true, clears the dismissed flag so re-runs always show it.</summary>
    public void StartLibraryOnboarding(bool markIncomplete = false)
    {
        if (markIncomplete)
        {
            LibraryWelcomeTour.IsDismissed = false;
        }

        // The box is reset to checked on each start, and FinishOnboarding turns a checked box into
        // IsDismissed = true.
        if (OnboardingDontShowAgainCheck is not null)
        {
            OnboardingDontShowAgainCheck.IsChecked = true;
        }

        // Steps are rebuilt on every start, so whether the trial step appears follows the trial
        // state at that moment.
        _onboardingSteps = BuildOnboardingSteps();
        _onboardingStep = 0;
        _onboardingActive = true;
        if (OnboardingOverlay is not null)
        {
            OnboardingOverlay.Visibility = Visibility.Visible;
        }

        HookOnboardingLayout();
        UpdateSearchTrialBanner();
        OpenOnboardingPopup();
        ApplyOnboardingStep();
        // Focus is deferred to Input priority so it runs after the popup has opened; the flag
        // check skips it if the tour ended in the meantime.
        Dispatcher.BeginInvoke(() => { if (_onboardingActive) { OnboardingNextButton?.Focus(); } }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Returns true only when it actually started the tour: it must not be dismissed, must not
    /// already be running, and a library root must be set.
    /// </summary>
    private bool MaybeStartLibraryOnboarding()
    {
        if (LibraryWelcomeTour.IsDismissed || _onboardingActive)
        {
            return false;
        }

        if (string.IsNullOrEmpty(_libraryRoot))
        {
            return false;
        }

        StartLibraryOnboarding();
        return true;
    }

    /// <summary>
    /// The flag stops the handlers from subscribing twice across restarts, which would reposition
    /// everything twice per resize.
    /// </summary>
    private void HookOnboardingLayout()
    {
        if (_onboardingLayoutHooked)
        {
            return;
        }

        SizeChanged += OnboardingWindow_LayoutChanged;
        StateChanged += OnboardingWindow_LayoutChanged;
        _onboardingLayoutHooked = true;
    }

    private void UnhookOnboardingLayout()
    {
        if (!_onboardingLayoutHooked)
        {
            return;
        }

        SizeChanged -= OnboardingWindow_LayoutChanged;
        StateChanged -= OnboardingWindow_LayoutChanged;
        _onboardingLayoutHooked = false;
    }

    /// <summary>
    /// The work is deferred to Loaded priority so layout has produced the new sizes before
    /// spotlights are measured; the check is repeated inside because the tour may have finished by
    /// then.
    /// </summary>
    private void OnboardingWindow_LayoutChanged(object? sender, EventArgs e)
    {
        if (!_onboardingActive)
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            if (!_onboardingActive)
            {
                return;
            }

            RepositionOnboardingChrome();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void RepositionOnboardingChrome()
    {
        if (!_onboardingActive)
        {
            return;
        }

        if (OnboardingPopup is not null)
        {
            // Closing and reopening the popup makes WPF call the custom placement callback again
            // against the new window size.
            OnboardingPopup.IsOpen = false;
            OpenOnboardingPopup();
        }

        if (_onboardingStep >= 0 && _onboardingStep < _onboardingSteps.Length)
        {
            PlaceOnboardingSpotlights(_onboardingSteps[_onboardingStep].Focus);
        }
    }

    private void OpenOnboardingPopup()
    {
        if (OnboardingPopup is null)
        {
            return;
        }

        OnboardingPopup.PlacementTarget = this;
        OnboardingPopup.Placement = PlacementMode.Custom;
        OnboardingPopup.CustomPopupPlacementCallback = PlaceOnboardingTip;
        OnboardingPopup.HorizontalOffset = 0;
        OnboardingPopup.VerticalOffset = 0;
        OnboardingPopup.IsOpen = true;
    }

    /// <summary>
    /// Positions the tip relative to the window. The trial step goes to the right edge, vertically
    /// centred; other steps are centred horizontally, 48 above the bottom, with 24 as the floor for
    /// each coordinate. For a 1200x800 window and a 400x200 tip, a normal step gives x = 400 and y
    /// = 800-200-48 = 552, while the trial step gives x = 1200-400-24 = 776 and y = 300.
    /// </summary>
    private CustomPopupPlacement[] PlaceOnboardingTip(Size popupSize, Size targetSize, Point offset)
    {
        const double widgetMargin = 24;
        double x;
        double y;
        if (IsCurrentOnboardingSearchTrial())
        {
            x = Math.Max(widgetMargin, targetSize.Width - popupSize.Width - widgetMargin);
            y = Math.Max(widgetMargin, (targetSize.Height - popupSize.Height) / 2);
        }
        else
        {
            x = Math.Max(widgetMargin, (targetSize.Width - popupSize.Width) / 2);
            y = Math.Max(widgetMargin, targetSize.Height - popupSize.Height - 48);
        }

        // Sizes that are not yet valid can produce NaN or infinity; falling back to the margin
        // keeps the popup on screen.
        if (double.IsNaN(x) || double.IsInfinity(x))
        {
            x = widgetMargin;
        }

        if (double.IsNaN(y) || double.IsInfinity(y))
        {
            y = widgetMargin;
        }

        return
        [
            new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.Horizontal)
        ];
    }

    private void ApplyOnboardingStep()
    {
        if (!_onboardingActive)
        {
            return;
        }

        // The clamp keeps the index usable if it ever arrives negative.
        if (_onboardingStep < 0)
        {
            _onboardingStep = 0;
        }

        // Stepping past the last step ends the tour; this is how the Done button finishes.
        if (_onboardingStep >= _onboardingSteps.Length)
        {
            FinishOnboarding();
            return;
        }

        var step = _onboardingSteps[_onboardingStep];
        OnboardingStepLabel.Text = LibraryStrings.Format(
            LibraryStrings.Onboarding_StepFormat,
            _onboardingStep + 1,
            _onboardingSteps.Length);
        // The count is 0 when bootstrap is not configured; only the search-trial title and body
        // take it as a format argument.
        var trialCount = PreviewBootstrap.IsConfigured ? PreviewBootstrap.Options.SearchTrialLimit : 0;
        OnboardingTitle.Text = step.Focus == OnboardingFocus.SearchTrial
            ? LibraryStrings.Format(LibraryStrings.Get(step.TitleKey), trialCount)
            : LibraryStrings.Get(step.TitleKey);
        OnboardingBody.Text = step.Focus == OnboardingFocus.SearchTrial
            ? LibraryStrings.Format(LibraryStrings.Get(step.BodyKey), trialCount)
            : LibraryStrings.Get(step.BodyKey);
        OnboardingBackButton.Visibility = _onboardingStep > 0 ? Visibility.Visible : Visibility.Collapsed;
        OnboardingNextButton.Content = _onboardingStep == _onboardingSteps.Length - 1
            ? LibraryStrings.Common_Done
            : LibraryStrings.Onboarding_Next;

        if (step.ShowRightSidebar == true && ToggleRightSidebarButton is not null)
        {
            ToggleRightSidebarButton.IsChecked = true;
        }

        if (step.Mode is { } mode)
        {
            SetLeftSidebarMode(mode);
        }

        // Graph and map modes are switched off on every step, including GraphMap, where they are
        // only highlighted and never turned on.
        if (ModeGraphButton is not null)
        {
            ModeGraphButton.IsChecked = false;
        }

        if (ModeMapButton is not null)
        {
            ModeMapButton.IsChecked = false;
        }

        if (OnboardingPopup is not null)
        {
            OnboardingPopup.IsOpen = false;
            OpenOnboardingPopup();
        }

        var focus = step.Focus;
        // Spotlights and focus wait for Input priority so the sidebar mode switch has been laid
        // out first. IsOnboardingFocus drops the callback if the user has already moved to another
        // step, so a stale step never draws.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsOnboardingFocus(focus))
            {
                return;
            }

            PlaceOnboardingSpotlights(focus);
            FocusOnboardingField(focus);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private bool IsOnboardingFocus(OnboardingFocus focus)
    {
        return _onboardingActive
            && _onboardingStep >= 0
            && _onboardingStep < _onboardingSteps.Length
            && _onboardingSteps[_onboardingStep].Focus == focus;
    }

    /// <summary>
    /// Only SearchTrial and Tags move keyboard focus into a text box and select its contents; the
    /// other known steps do nothing, and an unknown value throws.
    /// </summary>
    private void FocusOnboardingField(OnboardingFocus focus)
    {
        switch (focus)
        {
            case OnboardingFocus.SearchTrial:
                if (SearchBox is null)
                {
                    return;
                }

                SearchBox.Focus();
                SearchBox.SelectAll();
                break;
            case OnboardingFocus.Tags:
                if (NavAddTagBox is null)
                {
                    return;
                }

                NavAddTagBox.Focus();
                NavAddTagBox.SelectAll();
                break;
            case OnboardingFocus.Welcome:
            case OnboardingFocus.Files:
            case OnboardingFocus.Search:
            case OnboardingFocus.Bookmarks:
            case OnboardingFocus.Properties:
            case OnboardingFocus.GraphMap:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(focus), focus, null);
        }
    }

    private bool IsCurrentOnboardingSearchTrial()
    {
        if (!_onboardingActive || _onboardingStep < 0 || _onboardingStep >= _onboardingSteps.Length)
        {
            return false;
        }

        return _onboardingSteps[_onboardingStep].Focus == OnboardingFocus.SearchTrial;
    }

    private void PlaceOnboardingSpotlights(OnboardingFocus focus)
    {
        // Spotlights are placed in overlay coordinates, so nothing is drawn unless the overlay is
        // visible.
        if (OnboardingOverlay is null || OnboardingOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        // The primary spotlight marks the main control and the secondary one marks a related
        // control. Steps with a single target collapse the secondary spotlight so it does not
        // linger from the previous step.
        switch (focus)
        {
            case OnboardingFocus.Welcome:
                PositionSpotlight(OnboardingSpotlight, OpenFolderButton, new CornerRadius(8));
                PositionSpotlight(OnboardingSpotlightSecondary, ModeFolderButton, new CornerRadius(10));
                break;
            case OnboardingFocus.Files:
                PositionSpotlight(OnboardingSpotlight, ModeFolderButton, new CornerRadius(10));
                HideSpotlight(OnboardingSpotlightSecondary);
                break;
            case OnboardingFocus.Search:
                PositionSpotlight(OnboardingSpotlight, SearchBox, new CornerRadius(8));
                PositionSpotlight(OnboardingSpotlightSecondary, ModeSearchButton, new CornerRadius(10));
                break;
            case OnboardingFocus.Tags:
                PositionSpotlightUnion(OnboardingSpotlight, NavAddTagBox, NavAddTagButton, tabJoin: false);
                PositionSpotlight(OnboardingSpotlightSecondary, ModeNavButton, new CornerRadius(10));
                break;
            case OnboardingFocus.Bookmarks:
                PositionSpotlight(OnboardingSpotlight, ModeBookmarksButton, new CornerRadius(10));
                HideSpotlight(OnboardingSpotlightSecondary);
                break;
            case OnboardingFocus.Properties:
                PositionSpotlightUnion(OnboardingSpotlight, PropAddTagBox, PropAddTagButton, tabJoin: false);
                PositionSpotlight(OnboardingSpotlightSecondary, ToggleRightSidebarButton, new CornerRadius(8));
                break;
            case OnboardingFocus.GraphMap:
                PositionSpotlightUnion(OnboardingSpotlight, ModeGraphButton, ModeMapButton, tabJoin: false);
                HideSpotlight(OnboardingSpotlightSecondary);
                break;
            case OnboardingFocus.SearchTrial:
                PositionSpotlight(OnboardingSpotlight, SearchBox, new CornerRadius(8));
                PositionSpotlight(OnboardingSpotlightSecondary, ModeSearchButton, new CornerRadius(10));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(focus), focus, null);
        }
    }

    private void HideSpotlight(Border? spotlight)
    {
        if (spotlight is not null)
        {
            spotlight.Visibility = Visibility.Collapsed;
        }
    }

    private void PositionSpotlight(Border? spotlight, FrameworkElement? target, CornerRadius? cornerRadius = null)
    {
        if (spotlight is null || OnboardingOverlay is null)
        {
            return;
        }

        // A target that is hidden, not actually visible, or under 4 px in either dimension
        // collapses the spotlight instead of outlining nothing.
        if (target is null || target.Visibility != Visibility.Visible || !target.IsVisible || target.ActualWidth < 4 || target.ActualHeight < 4)
        {
            spotlight.Visibility = Visibility.Collapsed;
            return;
        }

        if (!TryGetOverlayRect(target, out var rect))
        {
            spotlight.Visibility = Visibility.Collapsed;
            return;
        }

        ApplySpotlightRect(spotlight, rect, cornerRadius ?? new CornerRadius(10));
    }

    /// <summary>
    /// Outlines both controls as one rectangle when both are measurable, only one when the other is
    /// missing, and collapses the spotlight when neither is. Only the width is checked against 4 px
    /// here. For example, A at (10,10,100,20) and B at (115,10,30,20) give the union
    /// (10,10,135,20). tabJoin rounds the left corners only.
    /// </summary>
    private void PositionSpotlightUnion(Border? spotlight, FrameworkElement? a, FrameworkElement? b, bool tabJoin)
    {
        if (spotlight is null || OnboardingOverlay is null)
        {
            return;
        }

        Rect rectA = default;
        Rect rectB = default;
        var hasA = a is not null && a.IsVisible && a.ActualWidth >= 4 && TryGetOverlayRect(a, out rectA);
        var hasB = b is not null && b.IsVisible && b.ActualWidth >= 4 && TryGetOverlayRect(b, out rectB);
        if (!hasA && !hasB)
        {
            spotlight.Visibility = Visibility.Collapsed;
            return;
        }

        var rect = hasA && hasB ? Rect.Union(rectA, rectB) : (hasA ? rectA : rectB);
        var radius = tabJoin
            ? new CornerRadius(12, 0, 0, 12)
            : new CornerRadius(10);
        ApplySpotlightRect(spotlight, rect, radius);
    }

    private bool TryGetOverlayRect(FrameworkElement target, out Rect rect)
    {
        rect = default;
        if (OnboardingOverlay is null)
        {
            return false;
        }

        // TransformToVisual throws when the target and the overlay share no visual ancestor. Any
        // failure reports false, so the caller collapses the spotlight.
        try
        {
            var topLeft = target.TransformToVisual(OnboardingOverlay).Transform(new Point(0, 0));
            rect = new Rect(topLeft.X, topLeft.Y, target.ActualWidth, target.ActualHeight);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Grows the rectangle by 4 on every side through Canvas attached positions. For example,
    /// (10,10,135,20) becomes Left 6, Top 6, Width 143, Height 28.
    /// </summary>
    private static void ApplySpotlightRect(Border spotlight, Rect rect, CornerRadius cornerRadius)
    {
        const double pad = 4;
        Canvas.SetLeft(spotlight, rect.X - pad);
        Canvas.SetTop(spotlight, rect.Y - pad);
        spotlight.Width = Math.Max(0, rect.Width + pad * 2);
        spotlight.Height = Math.Max(0, rect.Height + pad * 2);
        spotlight.CornerRadius = cornerRadius;
        spotlight.Visibility = Visibility.Visible;
    }

    private void ClearOnboardingSpotlights()
    {
        if (OnboardingSpotlight is not null)
        {
            OnboardingSpotlight.Visibility = Visibility.Collapsed;
        }

        if (OnboardingSpotlightSecondary is not null)
        {
            OnboardingSpotlightSecondary.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Drops the search-trial step while the tour is running and keeps the user on the same logical
    /// step. With [Welcome, Trial, Files, ...], a user on Files at index 2 moves to index 1, which
    /// is still Files. A user on Trial stays at index 1, which now shows Files. The index is
    /// clamped only if it has fallen off the end.
    /// </summary>
    private void RemoveSearchTrialOnboardingStep()
    {
        if (!_onboardingActive || _onboardingSteps.Length == 0)
        {
            return;
        }

        var trialIndex = -1;
        for (var i = 0; i < _onboardingSteps.Length; i++)
        {
            if (_onboardingSteps[i].Focus == OnboardingFocus.SearchTrial)
            {
                trialIndex = i;
                break;
            }
        }

        if (trialIndex < 0)
        {
            return;
        }

        // Exactly one step is removed, hence the capacity; BuildOnboardingSteps adds at most one
        // trial step.
        var filtered = new List<OnboardingStep>(_onboardingSteps.Length - 1);
        for (var i = 0; i < _onboardingSteps.Length; i++)
        {
            if (i != trialIndex)
            {
                filtered.Add(_onboardingSteps[i]);
            }
        }

        _onboardingSteps = filtered.ToArray();
        if (_onboardingStep > trialIndex)
        {
            _onboardingStep--;
        }
        else if (_onboardingStep == trialIndex && _onboardingStep >= _onboardingSteps.Length)
        {
            _onboardingStep = Math.Max(0, _onboardingSteps.Length - 1);
        }

        ApplyOnboardingStep();
    }

    private void OnboardingNext_Click(object sender, RoutedEventArgs e)
    {
        // There is no upper bound here; ApplyOnboardingStep finishes the tour once the index
        // passes the last step.
        _onboardingStep++;
        ApplyOnboardingStep();
    }

    private void OnboardingBack_Click(object sender, RoutedEventArgs e)
    {
        if (_onboardingStep > 0)
        {
            _onboardingStep--;
        }

        ApplyOnboardingStep();
    }

    private void OnboardingSkip_Click(object sender, RoutedEventArgs e)
    {
        FinishOnboarding();
    }

    /// <summary>Dismisses the onboarding overlay when it is running (e.g. before showing a blocking dialog).</summary>
    internal void FinishOnboardingIfActive()
    {
        if (_onboardingActive)
        {
            FinishOnboarding();
        }
    }

    private void FinishOnboarding()
    {
        // A checked box or a missing box counts as true, and only an explicit uncheck gives false.
        // The value is written to IsDismissed below, so true stops MaybeStartLibraryOnboarding
        // from starting the tour again.
        var showTourNextTime = OnboardingDontShowAgainCheck?.IsChecked != false;
        // The flag is cleared first so pending dispatcher callbacks from steps and resizes return
        // without acting.
        _onboardingActive = false;
        UnhookOnboardingLayout();
        ClearOnboardingSpotlights();
        if (OnboardingOverlay is not null)
        {
            OnboardingOverlay.Visibility = Visibility.Collapsed;
        }

        if (OnboardingPopup is not null)
        {
            OnboardingPopup.IsOpen = false;
            // The callback is detached here; OpenOnboardingPopup assigns it again on the next
            // start.
            OnboardingPopup.CustomPopupPlacementCallback = null;
        }
        LibraryWelcomeTour.IsDismissed = showTourNextTime;

        if (ModeGraphButton is not null)
        {
            ModeGraphButton.IsChecked = false;
        }

        if (ModeMapButton is not null)
        {
            ModeMapButton.IsChecked = false;
        }

        // The tour always leaves the window in Folder mode with something shown: the first file
        // when none is selected, or a placeholder when the library has no files.
        SetLeftSidebarMode(LeftSidebarMode.Folder);
        if (_selectedLibraryFile is null && _libraryFiles.Count > 0)
        {
            SelectLibraryFile(_libraryFiles[0]);
        }
        else if (_libraryFiles.Count == 0 && _selectedLibraryFile is null)
        {
            ShowPlaceholder(LibraryStrings.Library_NoSupportedFiles);
        }
    }
}
