/*
 * Builds and caches a map from file extension to the preview engine DLL that handles it. The map
 * is filled in two passes: first a fixed list of formats whose shared DLL exists, then the
 * product.json manifests of products whose install folder is recorded under a fixed list of 64-bit
 * registry keys. TryFind rebuilds the map under a lock when it is missing or more than a minute
 * old, then looks up the extension in the map it just read. Each Discover call creates a new
 * dictionary, and TryAdd keeps the earliest entry for an extension.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace GalroVik.Preview.Services;

/// <summary>A sibling product's library engine for one document extension.</summary>
public sealed record PreviewEngine(string FormatId, string FormatName, string DllPath);

/// <summary>
/// Finds document-format engines across installed sibling products, without compiling against them.
/// <para>
/// Shared formats are looked up through their shared DLL path; installed products are found via
/// their registry install folder and the formats listed in their product.json. The first engine
/// found for an extension wins. Results are cached for a short time.
/// </para>
/// </summary>
public static class ExplorerPreviewEngines
{
    /// <summary>
    /// A discovery result is reused for one minute. The first TryFind after that rescans the
    /// registry and disk, so changes to installed products appear within that time.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(1);

    /// <summary>(FormatId, friendly name, extensions) for formats served by a shared DLL.</summary>
    private static readonly (string, string, string[])[] SharedFormats =
    {
        ("WPD", "WordPerfect Document", new[] { ".wpd", ".wp", ".wp5", ".wp6", ".wp7", ".wpt" }),
    };

    /// <summary>
    /// Products are read in this order, so an earlier product keeps any extension that a later one
    /// also lists.
    /// </summary>
    private static readonly string[] ProductStorageNames =
    {
        "ExplorerThumbnailsPreview",
        "PsdExplorerPreview",
        "SvgExplorerPreview",
        "HeicExplorerPreview",
        "WPDExplorerPreview",
    };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Gate guards _engines and _discoveredUtc together, so a rebuilt map and its timestamp always
    /// change as a pair.
    /// </summary>
    private static readonly object Gate = new();
    private static Dictionary<string, PreviewEngine>? _engines;
    private static DateTime _discoveredUtc;

    public static bool TryFind(string extension, out PreviewEngine? engine)
    {
        // Only the leading dot is added here; letter case is handled by the map's case-insensitive
        // comparer.
        string ext = extension.StartsWith('.') ? extension : "." + extension;

        Dictionary<string, PreviewEngine>? snapshot;
        lock (Gate)
        {
            if (_engines == null || DateTime.UtcNow - _discoveredUtc > Lifetime)
            {
                // Discover runs inside the lock, so callers arriving at the same time wait for one
                // scan instead of each starting their own.
                _engines = Discover();
                _discoveredUtc = DateTime.UtcNow;
            }

            snapshot = _engines;
        }

        // The lookup runs outside the lock on the local reference. A rebuild assigns a new
        // dictionary and does not change this one.
        return snapshot.TryGetValue(ext, out engine);
    }

    private static Dictionary<string, PreviewEngine> Discover()
    {
        // Only 64-bit engines are looked up.
        var map = new Dictionary<string, PreviewEngine>(StringComparer.OrdinalIgnoreCase);

        // In a 32-bit process the map stays empty, so every TryFind returns false.
        if (!Environment.Is64BitProcess)
            return map;

        // Shared formats live at their shared DLL path.
        foreach ((string id, string name, string[] extensions) in SharedFormats)
        {
            // A shared format is registered only if its DLL exists on disk; otherwise its
            // extensions remain free for products to claim.
            string dll = ShellPreviewOptions.SharedDllPath(id);
            if (!File.Exists(dll))
                continue;

            foreach (string ext in extensions)
                map.TryAdd(ext, new PreviewEngine(id, name, dll));
        }

        // Format-products keep their own shell DLLs + optional per-format engine.
        string commonFiles = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);

        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        foreach (string storage in ProductStorageNames)
        {
            using RegistryKey? key = hklm.OpenSubKey(@"SOFTWARE\" + storage);
            // Products without a non-blank InstallFolder string value are skipped.
            if (key?.GetValue("InstallFolder") is not string productDir || string.IsNullOrWhiteSpace(productDir))
                continue;

            ProductManifest? manifest = ReadManifest(Path.Combine(productDir, "product.json"));
            if (manifest?.Formats == null)
                continue;

            string fallbackDll = Path.Combine(productDir, "ExplorerPreviewShell.dll");

            foreach (ManifestFormat format in manifest.Formats)
            {
                if (string.IsNullOrEmpty(format.Id))
                    continue;

                // A sharedDll entry is a path relative to Common Program Files. Without one, the
                // product's own ExplorerPreviewShell.dll in its install folder is used.
                string dll = string.IsNullOrEmpty(format.SharedDll)
                    ? fallbackDll
                    : Path.Combine(commonFiles, format.SharedDll);

                if (!File.Exists(dll))
                    continue;

                // The display name is chosen in order: FriendlyName, then DisplayName, then Id.
                string name = !string.IsNullOrEmpty(format.FriendlyName)
                    ? format.FriendlyName!
                    : format.DisplayName ?? format.Id;

                // Manifest extensions are used exactly as written. TryFind always looks up a
                // dotted key, so an entry must include its leading dot to be found.
                foreach (string ext in format.Extensions ?? Array.Empty<string>())
                    map.TryAdd(ext, new PreviewEngine(format.Id, name, dll));
            }
        }

        return map;
    }

    private static ProductManifest? ReadManifest(string path)
    {
        try
        {
            // A missing manifest, or one that fails with an I/O, access or JSON error, gives null
            // and its product is skipped. Any other exception propagates out of TryFind.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ProductManifest>(File.ReadAllText(path), JsonOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private sealed class ProductManifest
    {
        [JsonPropertyName("formats")]
        public ManifestFormat[]? Formats { get; init; }
    }

    private sealed class ManifestFormat
    {
        [JsonPropertyName("id")]
        public string Id { get; init; } = "";

        [JsonPropertyName("displayName")]
        public string? DisplayName { get; init; }

        [JsonPropertyName("friendlyName")]
        public string? FriendlyName { get; init; }

        [JsonPropertyName("extensions")]
        public string[]? Extensions { get; init; }

        [JsonPropertyName("sharedDll")]
        public string? SharedDll { get; init; }
    }
}
