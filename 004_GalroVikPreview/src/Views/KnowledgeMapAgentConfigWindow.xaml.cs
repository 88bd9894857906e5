/*
 * A settings window shows the library folder, index health and a welcome-tour toggle, and can
 * start onboarding. The caller supplies data and callbacks through the public properties, and the
 * Loaded handler reads them once to fill the controls. A refresh runs the caller's async delegate,
 * guarded by a busy flag, then re-reads health to report counts.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

public partial class KnowledgeMapAgentConfigWindow : Window
{
    /// <summary>
    /// Stays true while a refresh runs, so repeated clicks return early and the refresh button
    /// stays disabled.
    /// </summary>
    private bool _refreshBusy;
    /// <summary>
    /// Set while the code sets the checkbox itself, so the change handler does not write that value
    /// back to the stored setting.
    /// </summary>
    private bool _suppressWelcomeTourCheck;

    public string LibraryFolderPath { get; set; }

    public LibraryIndexHealthInfo IndexHealth { get; set; }

    public Func<Task> RefreshIndexAsync { get; set; }

    public Func<LibraryIndexHealthInfo> GetIndexHealth { get; set; }

    public Action StartOnboarding { get; set; }

    public KnowledgeMapAgentConfigWindow()
    {
        InitializeComponent();
        // The UI is filled on Loaded rather than here, so properties assigned after construction
        // are already in place when they are read.
        Loaded += (_, _) =>
        {
            UpdateLibraryFolderHint();
            UpdateIndexHealthUi();
            LoadWelcomeTourCheck();
        };
    }

    private void UpdateLibraryFolderHint()
    {
        if (LibraryFolderHint is null)
            return;

        // The folder must exist on disk. A blank or deleted path disables refresh.
        if (string.IsNullOrWhiteSpace(LibraryFolderPath) || !Directory.Exists(LibraryFolderPath))
        {
            LibraryFolderHint.Text = LibraryStrings.Agent_OpenFolderFirst;
            RefreshIndexButton.IsEnabled = false;
            return;
        }

        LibraryFolderHint.Text = LibraryStrings.Format(LibraryStrings.Agent_FolderHint, LibraryFolderPath);
        RefreshIndexButton.IsEnabled = RefreshIndexAsync != null && !_refreshBusy;
    }

    private void UpdateIndexHealthUi()
    {
        if (IndexHealthSummary is null || IndexHealthDetail is null)
            return;

        // The live getter wins over the IndexHealth snapshot when both are set.
        var health = GetIndexHealth?.Invoke() ?? IndexHealth;
        if (health is null || !health.HasFolder)
        {
            IndexHealthSummary.Text = LibraryStrings.Agent_IndexHealthNoFolder;
            IndexHealthDetail.Text = "";
            return;
        }

        IndexHealthSummary.Text = LibraryStrings.Format(LibraryStrings.Agent_IndexHealthSummary, health.DocumentCount, health.IndexedCount);

        // The UTC time is converted to local time and formatted as a short date and time in the
        // current culture.
        string lastSync = health.LastSyncedUtc.HasValue
            ? health.LastSyncedUtc.Value.ToLocalTime().ToString("g")
            : LibraryStrings.Agent_HealthNotYet;
        string detail = LibraryStrings.Format(LibraryStrings.Agent_HealthLastSync, lastSync);
        // A segment is added only when its count is above zero. For example, pruned 3 and
        // backfilled 0 give the last-sync text plus one pruned segment.
        if (health.LastPrunedCount > 0)
            detail = detail + " · " + LibraryStrings.Format(LibraryStrings.Agent_HealthPruned, health.LastPrunedCount);
        if (health.LastBackfilledCount > 0)
            detail = detail + " · " + LibraryStrings.Format(LibraryStrings.Agent_HealthBackfilled, health.LastBackfilledCount);
        IndexHealthDetail.Text = detail;
    }

    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;
        // DragMove throws InvalidOperationException when the left button is no longer pressed.
        // That case is ignored.
        try
        {
            DragMove();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private async void RefreshIndex_Click(object sender, RoutedEventArgs e)
    {
        if (RefreshIndexAsync == null || _refreshBusy)
            return;

        _refreshBusy = true;
        RefreshIndexButton.IsEnabled = false;
        RefreshIndexStatus.Text = LibraryStrings.Agent_Refreshing;
        try
        {
            // Resuming on the UI thread lets the status text and controls be updated after the
            // await.
            await RefreshIndexAsync().ConfigureAwait(true);
            UpdateIndexHealthUi();
            var health = GetIndexHealth?.Invoke() ?? IndexHealth;
            RefreshIndexStatus.Text = health is null
                ? LibraryStrings.Agent_RefreshDoneNoHealth
                : health.LastPrunedCount > 0
                    ? LibraryStrings.Format(LibraryStrings.Agent_RefreshDonePruned, health.IndexedCount, health.LastPrunedCount)
                    : LibraryStrings.Format(LibraryStrings.Agent_RefreshDone, health.IndexedCount);
        }
        catch (Exception ex)
        {
            RefreshIndexStatus.Text = LibraryStrings.Format(LibraryStrings.Agent_RefreshFailed, ex.Message);
        }
        finally
        {
            // The flag is cleared before UpdateLibraryFolderHint re-enables the button, which also
            // checks again that the folder still exists.
            _refreshBusy = false;
            UpdateLibraryFolderHint();
        }
    }

    private void LoadWelcomeTourCheck()
    {
        if (ShowWelcomeTourCheck is null)
            return;

        _suppressWelcomeTourCheck = true;
        // The box is ticked when the tour has not been dismissed.
        ShowWelcomeTourCheck.IsChecked = !LibraryWelcomeTour.IsDismissed;
        _suppressWelcomeTourCheck = false;
    }

    private void ShowWelcomeTour_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressWelcomeTourCheck || ShowWelcomeTourCheck is null)
            return;

        LibraryWelcomeTour.IsDismissed = ShowWelcomeTourCheck.IsChecked != true;
    }

    private void StartOnboarding_Click(object sender, RoutedEventArgs e)
    {
        if (StartOnboarding == null)
            return;

        // The window is closed before the callback runs.
        DialogResult = false;
        Close();
        StartOnboarding();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
