namespace JalmeTra.Core.Conversion;

/// <summary>
/// A fixed set of LibreOffice user profiles and job directories, one per worker, so concurrent
/// soffice runs never share a profile.
/// </summary>
public sealed class LibreOfficeProfilePool : IDisposable
{
    private readonly string _root;
    private readonly IReadOnlyList<FontMappingEntry>? _fontMappings;
    private readonly bool _embedStandardFonts;
    private readonly SemaphoreSlim _available;
    private readonly Stack<int> _freeWorkers;
    private readonly object _lock = new();

    public LibreOfficeProfilePool(int size, IReadOnlyList<FontMappingEntry>? fontMappings, bool embedStandardFonts)
    {
        _root = Path.Combine(Path.GetTempPath(), "JalmeTra-lo", Guid.NewGuid().ToString("N"));
        _fontMappings = fontMappings;
        _embedStandardFonts = embedStandardFonts;
        _available = new SemaphoreSlim(size, size);
        _freeWorkers = new Stack<int>(Enumerable.Range(0, size).Reverse());
    }

    public async Task<LibreOfficeProfileLease> RentAsync(CancellationToken cancellationToken)
    {
        await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
        int workerId;
        lock (_lock) workerId = _freeWorkers.Pop();
        var profile = Path.Combine(_root, "profile" + workerId);
        var work = Path.Combine(_root, "job" + workerId);
        if (!Directory.Exists(profile))
            LibreOfficeProfileWriter.WriteProfile(profile, _fontMappings, _embedStandardFonts);
        TryDelete(work);
        Directory.CreateDirectory(work);
        return new LibreOfficeProfileLease(this, workerId, work, profile);
    }

    internal void Return(LibreOfficeProfileLease lease)
    {
        TryDelete(lease.WorkDir);
        // A reset profile is written fresh on its next rent.
        if (lease.ResetRequested)
            TryDelete(lease.ProfilePath);
        lock (_lock) _freeWorkers.Push(lease.WorkerId);
        _available.Release();
    }

    public void Dispose() => TryDelete(_root);

    private static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch { }
    }
}

/// <summary>One worker's profile and job directory, held for one soffice run.</summary>
public sealed class LibreOfficeProfileLease : IDisposable
{
    private readonly LibreOfficeProfilePool _pool;
    private bool _returned;

    internal LibreOfficeProfileLease(LibreOfficeProfilePool pool, int workerId, string workDir, string profilePath)
    {
        _pool = pool;
        WorkerId = workerId;
        WorkDir = workDir;
        ProfilePath = profilePath;
    }

    public int WorkerId { get; }
    public string WorkDir { get; }
    public string ProfilePath { get; }
    internal bool ResetRequested { get; private set; }

    /// <summary>The profile may be left in a bad state; it is rebuilt before reuse.</summary>
    public void RequestReset() => ResetRequested = true;

    public void Dispose()
    {
        if (_returned) return;
        _returned = true;
        _pool.Return(this);
    }
}
