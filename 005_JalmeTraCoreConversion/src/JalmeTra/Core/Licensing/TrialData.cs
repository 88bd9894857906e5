using System.Text.Json;
using JalmeTra.Core.Conversion;

namespace JalmeTra.Core.Licensing;

/// <summary>
/// The trial's file count, kept per product in a per-user JSON file beside the product's other
/// per-user data.
/// </summary>
public sealed class TrialData
{
    public int FilesConverted { get; set; }
    public DateTime TrialStartDate { get; set; }

    private string _path = "";

    private static string GetPath(ProductConfiguration product) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product.StorageBaseName, "trial.json");

    /// <summary>
    /// The stored trial, or null when none is stored. A file that is there but cannot be read
    /// counts as a trial used up.
    /// </summary>
    public static TrialData? Load(ProductConfiguration product)
    {
        var path = GetPath(product);
        try
        {
            if (!File.Exists(path))
                return null;
            var data = JsonSerializer.Deserialize<TrialData>(File.ReadAllText(path)) ?? throw new JsonException();
            data._path = path;
            return data;
        }
        catch
        {
            // More than any trial allows, with room left to count on without overflowing.
            return new TrialData { FilesConverted = int.MaxValue / 2, _path = path };
        }
    }

    public static TrialData CreateNew(ProductConfiguration product) =>
        new() { TrialStartDate = DateTime.UtcNow, _path = GetPath(product) };

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(this));
    }

    public void IncrementFileCount(int count)
    {
        FilesConverted += count;
        Save();
    }

    public void SetFileCount(int count)
    {
        FilesConverted = count;
        Save();
    }
}
