namespace GalroVik.Preview.Services;

/// <summary>
/// Picks the Command Palette rows for a query: only commands whose availability the shell state
/// meets, matched on title, subtitle and aliases (every word must match), best matches first.
/// An empty query lists the available commands by their EmptyQueryRank.
/// </summary>
internal static class CommandPaletteFilter
{
    public static IReadOnlyList<CommandPaletteCommand> Filter(
        IReadOnlyList<CommandPaletteCommand> commands, string? query, CommandPaletteFilterContext context)
    {
        var available = commands.Where(c => IsAvailable(c.Availability, context));
        var q = query?.Trim() ?? "";
        if (q.Length == 0)
            return available.OrderBy(c => c.EmptyQueryRank).ToList();

        var words = q.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return available
            .Select(c => (Command: c, Score: Score(c, q, words)))
            .Where(x => x.Score >= 0)
            .OrderBy(x => x.Score)
            .Select(x => x.Command)
            .ToList();
    }

    internal static bool IsAvailable(CommandPaletteAvailability a, CommandPaletteFilterContext ctx) =>
        (!a.HasFlag(CommandPaletteAvailability.RequiresAi) || ctx.AiAssistantEnabled)
        && (!a.HasFlag(CommandPaletteAvailability.RequiresSavedLibraries) || ctx.HasSavedLibraries)
        && (!a.HasFlag(CommandPaletteAvailability.WhenRailExpanded) || ctx.RailExpanded)
        && (!a.HasFlag(CommandPaletteAvailability.WhenRailCollapsed) || !ctx.RailExpanded)
        && (!a.HasFlag(CommandPaletteAvailability.WhenPropertiesVisible) || ctx.PropertiesVisible)
        && (!a.HasFlag(CommandPaletteAvailability.WhenPropertiesHidden) || !ctx.PropertiesVisible)
        && (!a.HasFlag(CommandPaletteAvailability.WhenVerticalGatherOn) || ctx.VerticalGatherEnabled)
        && (!a.HasFlag(CommandPaletteAvailability.WhenVerticalGatherOff) || !ctx.VerticalGatherEnabled);

    /// <summary>-1 when some word matches nothing; lower is better: exact, prefix, contains, subtitle only.</summary>
    private static int Score(CommandPaletteCommand c, string query, string[] words)
    {
        var names = c.Aliases.Prepend(c.Title).ToList();
        foreach (var word in words)
        {
            if (!names.Any(n => n.Contains(word, StringComparison.OrdinalIgnoreCase))
                && !c.Subtitle.Contains(word, StringComparison.OrdinalIgnoreCase))
                return -1;
        }
        if (names.Any(n => n.Equals(query, StringComparison.OrdinalIgnoreCase))) return 0;
        if (names.Any(n => n.StartsWith(query, StringComparison.OrdinalIgnoreCase))) return 1;
        if (names.Any(n => n.Contains(query, StringComparison.OrdinalIgnoreCase))) return 2;
        return 3;
    }
}
