/*
 * Keeps one running count per product as plain text in that product's per-user folder. Reads parse
 * the trimmed file as a long, and an add reads, sums and rewrites the total while holding one lock
 * shared by every product.
 */
using JalmeTra.Core.Conversion;

namespace JalmeTra.Core.Services;

/// <summary>The lifetime count of successful format jobs, kept in the product's per-user folder.</summary>
public static class ConversionLifetimeStats
{
    private static readonly object Gate = new();

    private static string FilePath(ProductConfiguration product) =>
        Path.Combine(UserDataFolder.For(product), "lifetime_format_jobs.txt");

    public static long GetSuccessfulFormatJobs(ProductConfiguration product)
    {
        lock (Gate)
        {
            try
            {
                var path = FilePath(product);
                // A missing file, or text that is not a whole number, counts as zero, as does any
                // read failure.
                return File.Exists(path) && long.TryParse(File.ReadAllText(path).Trim(), out var n) ? n : 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    public static void AddSuccessfulFormatJobs(ProductConfiguration product, int count)
    {
        lock (Gate)
        {
            // The same thread re-enters the lock here, so the read and the write form one step: 41
            // stored plus 3 writes 44.
            var total = GetSuccessfulFormatJobs(product) + count;
            var path = FilePath(product);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, total.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
