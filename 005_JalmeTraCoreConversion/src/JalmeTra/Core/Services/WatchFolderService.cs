using System.Collections.Concurrent;
using JalmeTra.Core.Conversion;

namespace JalmeTra.Core.Services;

/// <summary>
/// Watches a folder for new convertible files. Each file is reported once, after it has stopped
/// changing for a short quiet period, so files still being written are not handed on.
/// </summary>
public sealed class WatchFolderService : IDisposable
{
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(2);

    private readonly ProductConfiguration _product;
    private readonly ConcurrentDictionary<string, DateTime> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> _reported = new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcher? _watcher;
    private Timer? _timer;
    private bool _detectByContent;

    /// <summary>Watches for the product's input files; the WordPerfect converter's when none is given.</summary>
    public WatchFolderService(ProductConfiguration? product = null)
    {
        _product = product ?? ProductConfigurations.WordPerfect;
    }

    public bool IsWatching => _watcher != null;
    public string? WatchPath { get; private set; }

    public event EventHandler? StatusChanged;
    public event EventHandler<List<string>>? FilesDetected;

    public void Start(string path, bool includeSubfolders, bool detectByContent)
    {
        Stop();
        var watcher = new FileSystemWatcher(path)
        {
            IncludeSubdirectories = includeSubfolders,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
        };
        watcher.Created += (_, e) => Touch(e.FullPath);
        watcher.Changed += (_, e) => Touch(e.FullPath);
        watcher.Renamed += (_, e) => Touch(e.FullPath);
        watcher.EnableRaisingEvents = true;
        _detectByContent = detectByContent;
        _watcher = watcher;
        _timer = new Timer(_ => Flush(), null, QuietPeriod, QuietPeriod);
        WatchPath = path;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        if (_watcher == null)
            return;
        _watcher.Dispose();
        _watcher = null;
        _timer?.Dispose();
        _timer = null;
        _pending.Clear();
        WatchPath = null;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => Stop();

    private void Touch(string path)
    {
        if (!_reported.ContainsKey(path))
            _pending[path] = DateTime.UtcNow;
    }

    private void Flush()
    {
        var ready = new List<string>();
        foreach (var (path, lastChange) in _pending)
        {
            // A file still held open by its writer stays pending until the next tick.
            if (DateTime.UtcNow - lastChange < QuietPeriod || (File.Exists(path) && !IsFullyWritten(path)))
                continue;
            _pending.TryRemove(path, out _);
            if (File.Exists(path) && IsConvertible(path) && _reported.TryAdd(path, true))
                ready.Add(path);
        }

        if (ready.Count > 0 && _watcher != null)
            FilesDetected?.Invoke(this, ready);
    }

    private bool IsConvertible(string path) =>
        _product.HasInputExtension(path) || (_detectByContent && DirectoryScanner.IsWpdFileBySignature(path));

    /// <summary>A file another program still holds open for writing cannot be opened exclusively.</summary>
    private static bool IsFullyWritten(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
