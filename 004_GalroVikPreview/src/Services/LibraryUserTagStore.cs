using System.IO;
using System.Text.Json;

namespace GalroVik.Preview.Services;

/// <summary>
/// The user's own tags and the automatic tags hidden per file, for one library at a time, saved
/// beside the library's index after every change. File ids are normalized relative paths and,
/// like tags, compared without regard to case.
/// </summary>
internal sealed class LibraryUserTagStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private Dictionary<string, FileUserTags> _files = new(StringComparer.OrdinalIgnoreCase);
    private string? _path;

    public void Load(string libraryRoot)
    {
        _path = Path.ChangeExtension(LibraryIndexService.GetIndexDbPath(libraryRoot), ".user-tags.json");
        _files = new Dictionary<string, FileUserTags>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_path)
                && JsonSerializer.Deserialize<Dictionary<string, FileUserTags>>(File.ReadAllText(_path), JsonOptions) is { } stored)
            {
                foreach (var (fileId, tags) in stored)
                    _files[fileId] = tags;
            }
        }
        catch (JsonException)
        {
            // An unreadable file starts the library without user tags.
        }
    }

    public IReadOnlyList<string> GetTags(string relativePath) =>
        _files.TryGetValue(Key(relativePath), out var file) ? file.Tags.ToList() : Array.Empty<string>();

    public IReadOnlyList<string> GetSuppressedTags(string relativePath) =>
        _files.TryGetValue(Key(relativePath), out var file) ? file.Suppressed.ToList() : Array.Empty<string>();

    public bool IsUserTag(string relativePath, string tag) =>
        _files.TryGetValue(Key(relativePath), out var file) && Contains(file.Tags, tag);

    public bool IsKnownUserTag(string tag) => _files.Values.Any(file => Contains(file.Tags, tag));

    public bool IsSuppressedOnFile(string relativePath, string tag) =>
        _files.TryGetValue(Key(relativePath), out var file) && Contains(file.Suppressed, tag);

    public bool AddTag(string relativePath, string tag)
    {
        var added = AddCore(relativePath, tag);
        if (added)
            Save();
        return added;
    }

    public bool RemoveTag(string relativePath, string tag)
    {
        var removed = RemoveCore(relativePath, tag);
        if (removed)
            Save();
        return removed;
    }

    /// <summary>Hides an automatic tag on one file; the index keeps it.</summary>
    public void SuppressTagOnFile(string relativePath, string tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
            return;
        var file = GetOrAdd(relativePath);
        if (!Contains(file.Suppressed, tag))
        {
            file.Suppressed.Add(tag.Trim());
            Save();
        }
    }

    /// <summary>Removes the user tag from every file; returns the number of files that had it.</summary>
    public int DeleteTagEverywhere(string tag)
    {
        var removed = _files.Keys.ToList().Count(fileId => RemoveCore(fileId, tag));
        if (removed > 0)
            Save();
        return removed;
    }

    /// <summary>Renames the user tag on every file that has it; returns the number of those files.</summary>
    public int RenameTag(string oldTag, string newTag)
    {
        if (string.IsNullOrWhiteSpace(oldTag) || string.IsNullOrWhiteSpace(newTag))
            return 0;

        var affected = 0;
        foreach (var fileId in _files.Keys.ToList())
        {
            if (!RemoveCore(fileId, oldTag))
                continue;
            AddCore(fileId, newTag);
            affected++;
        }

        if (affected > 0)
            Save();
        return affected;
    }

    /// <summary>Returns the number of files that did not have the tag before.</summary>
    public int ApplyTagToMany(IEnumerable<string> relativePaths, string tag)
    {
        var added = relativePaths.ToList().Count(path => AddCore(path, tag));
        if (added > 0)
            Save();
        return added;
    }

    /// <summary>Returns the number of files the tag was removed from.</summary>
    public int RemoveTagFromMany(IEnumerable<string> relativePaths, string tag)
    {
        var removed = relativePaths.ToList().Count(path => RemoveCore(path, tag));
        if (removed > 0)
            Save();
        return removed;
    }

    /// <summary>Each user tag with its files, in tag order.</summary>
    public IEnumerable<(string Tag, int Count, IReadOnlyList<string> FileIds)> EnumerateTagPostings()
    {
        var postings = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (fileId, file) in _files)
        {
            foreach (var tag in file.Tags)
            {
                if (!postings.TryGetValue(tag, out var ids))
                    postings[tag] = ids = new List<string>();
                ids.Add(fileId);
            }
        }

        return postings.Select(p => (p.Key, p.Value.Count, (IReadOnlyList<string>)p.Value)).ToList();
    }

    private bool AddCore(string relativePath, string tag)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || string.IsNullOrWhiteSpace(tag))
            return false;
        var file = GetOrAdd(relativePath);
        // A tag the user adds is no longer hidden on that file.
        file.Suppressed.RemoveAll(t => string.Equals(t, tag.Trim(), StringComparison.OrdinalIgnoreCase));
        if (Contains(file.Tags, tag))
            return false;
        file.Tags.Add(tag.Trim());
        return true;
    }

    private bool RemoveCore(string relativePath, string tag) =>
        _files.TryGetValue(Key(relativePath), out var file)
        && file.Tags.RemoveAll(t => string.Equals(t, tag?.Trim(), StringComparison.OrdinalIgnoreCase)) > 0;

    private FileUserTags GetOrAdd(string relativePath)
    {
        var key = Key(relativePath);
        if (!_files.TryGetValue(key, out var file))
            _files[key] = file = new FileUserTags();
        return file;
    }

    private void Save()
    {
        if (_path == null)
            return;
        var kept = _files.Where(f => f.Value.Tags.Count > 0 || f.Value.Suppressed.Count > 0)
            .ToDictionary(f => f.Key, f => f.Value);
        File.WriteAllText(_path, JsonSerializer.Serialize(kept, JsonOptions));
    }

    private static bool Contains(List<string> tags, string tag) =>
        tags.Any(t => string.Equals(t, tag?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static string Key(string relativePath) => LibraryTagSeedResolver.NormalizeFileId(relativePath);

    private sealed class FileUserTags
    {
        public List<string> Tags { get; set; } = new();

        public List<string> Suppressed { get; set; } = new();
    }
}
