using JalmeTra.Core.Conversion;

namespace JalmeTra.Core.Services;

/// <summary>The product's per-user folder, where its logs, font mappings and saved data live.</summary>
internal static class UserDataFolder
{
    public static string For(ProductConfiguration product) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product.StorageBaseName);
}
