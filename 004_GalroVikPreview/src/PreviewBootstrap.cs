namespace GalroVik.Preview;

/// <summary>
/// Holds the host's options. The host calls <see cref="Configure(PreviewHostOptions)"/> once at
/// startup, before any library window, store or index is used.
/// </summary>
public static class PreviewBootstrap
{
    private static PreviewHostOptions? _options;

    public static bool IsConfigured => _options != null;

    public static PreviewHostOptions Options =>
        _options ?? throw new InvalidOperationException(
            "Call PreviewBootstrap.Configure once during app startup before using the preview library.");

    public static void Configure(PreviewHostOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (Interlocked.CompareExchange(ref _options, options, null) != null)
        {
            throw new InvalidOperationException("PreviewBootstrap.Configure may be called only once per process.");
        }
    }
}
