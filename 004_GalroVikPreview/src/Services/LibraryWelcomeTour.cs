namespace GalroVik.Preview.Services;

/// <summary>
/// Whether the library's guided tour was dismissed; kept in the host's settings store
/// (LibraryOnboardingCompleted) so it holds across launches.
/// </summary>
internal static class LibraryWelcomeTour
{
    public static bool IsDismissed
    {
        get => PreviewBootstrap.Options.SettingsStore.LibraryOnboardingCompleted;
        set
        {
            var settings = PreviewBootstrap.Options.SettingsStore;
            settings.LibraryOnboardingCompleted = value;
            settings.Save();
        }
    }
}
