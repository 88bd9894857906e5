/*
 * Stores the font replacement rules as indented JSON in a per-product file under the local
 * application data folder. Load returns the saved rules or fresh copies of the WordPerfect
 * defaults. Save creates the folder, drops incomplete rules, trims names and overwrites the file.
 * ResetToDefaults goes through Save, so later loads read the defaults back from disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using JalmeTra.Core.Conversion;

namespace JalmeTra.Core.Services;

public static class FontMappingService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string GetMappingFilePath(ProductConfiguration product)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The folder is named by StorageBaseName, so each product keeps its own rules.
        return Path.Combine(localAppData, product.StorageBaseName, "font-mappings.json");
    }

    public static List<FontMappingEntry> Load(ProductConfiguration product)
    {
        var path = GetMappingFilePath(product);
        if (!File.Exists(path))
            return FontSubstitutionDefaults.WordPerfect.Select(Clone).ToList();

        try
        {
            var json = File.ReadAllText(path);
            var mappings = JsonSerializer.Deserialize<List<FontMappingEntry>>(json, JsonOptions);
            // A saved empty list also yields the defaults, so saving only blank rules brings the
            // defaults back on the next load.
            return mappings != null && mappings.Count > 0
                ? mappings
                : FontSubstitutionDefaults.WordPerfect.Select(Clone).ToList();
        }
        catch
        {
            // Any read or parse failure falls back to the defaults instead of reaching the caller.
            return FontSubstitutionDefaults.WordPerfect.Select(Clone).ToList();
        }
    }

    public static void Save(ProductConfiguration product, IEnumerable<FontMappingEntry> mappings)
    {
        var path = GetMappingFilePath(product);
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // New entries are built here, so the caller's objects keep their untrimmed names.
        var list = mappings
            .Where(m => !string.IsNullOrWhiteSpace(m.SourceFont) && !string.IsNullOrWhiteSpace(m.TargetFont))
            .Select(m => new FontMappingEntry
            {
                SourceFont = m.SourceFont.Trim(),
                TargetFont = m.TargetFont.Trim()
            })
            .ToList();

        File.WriteAllText(path, JsonSerializer.Serialize(list, JsonOptions));
    }

    public static void ResetToDefaults(ProductConfiguration product)
    {
        Save(product, FontSubstitutionDefaults.WordPerfect);
    }

    private static FontMappingEntry Clone(FontMappingEntry entry) => new()
    {
        SourceFont = entry.SourceFont,
        TargetFont = entry.TargetFont
    };
}
