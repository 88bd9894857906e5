using System.Windows.Media;

namespace JalmeTra.App.Services;

/// <summary>
/// System font families installed on this machine (via <see cref="Fonts.SystemFontFamilies"/>).
/// Cached on first use because that enumeration is a WPF font-catalog scan we don't need to repeat
/// every time a picker opens. The list is alphabetised; callers can rely on a stable order.
/// </summary>
public static class InstalledFontNames
{
    /// <summary>
    /// Lazy uses its default thread-safe mode, so concurrent first callers trigger a single font
    /// scan.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> Cached = new(Load);

    public static IReadOnlyList<string> All => Cached.Value;

    private static IReadOnlyList<string> Load()
    {
        return Fonts.SystemFontFamilies
            .Select(family => family.Source)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
