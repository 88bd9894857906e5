/*
 * Stores presets as one indented JSON list. Every call reads the whole file afresh, and Save and
 * Delete rewrite the whole list; names compare ignoring case, so Save leaves one preset per name.
 */
using System.Text.Json;
using JalmeTra.Core.Conversion;
using JalmeTra.Core.Models;

namespace JalmeTra.Core.Services;

/// <summary>Saved presets, kept as one JSON file in the product's per-user folder. Names match case-insensitively.</summary>
public static class PresetManager
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(UserDataFolder.For(ProductConfigurations.WordPerfect), "presets.json");

    public static List<ConversionPreset> GetAll()
    {
        try
        {
            // A missing, unreadable or malformed file, or a JSON null, reads as an empty list, so
            // the next Save overwrites a broken file with just the new preset.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<ConversionPreset>>(File.ReadAllText(FilePath), JsonOptions) ?? []
                : [];
        }
        catch
        {
            return [];
        }
    }

    public static ConversionPreset? GetByName(string name) =>
        GetAll().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds the preset, or replaces the one saved under the same name.</summary>
    public static void Save(ConversionPreset preset)
    {
        var all = GetAll();
        // Removing before adding moves a replaced preset to the end: saving "Draft" again puts it
        // last.
        all.RemoveAll(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
        all.Add(preset);
        Write(all);
    }

    public static void Delete(string name)
    {
        var all = GetAll();
        // The file is rewritten only when something was removed, so deleting an unknown name
        // leaves it untouched.
        if (all.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) > 0)
            Write(all);
    }

    private static void Write(List<ConversionPreset> presets)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(presets, JsonOptions));
    }
}
