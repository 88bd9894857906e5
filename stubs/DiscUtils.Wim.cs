// Stand-in for DiscUtils.Wim (WimFile, WimFileSystem), a package no source here serves: only the
// members ArchiveExtractor calls. The work is handed on to wimlib's `wimlib-imagex` (Debian's
// wimtools): `info` counts the images and `apply` extracts one image to a temporary folder, whose
// files the WimFileSystem then lists and opens. Paths are "/"-separated from the image root.
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace DiscUtils
{
    public sealed class DiscDirectoryInfo(string fullName)
    {
        public string FullName { get; } = fullName;
    }
}

namespace DiscUtils.Wim
{
    public sealed class WimFile
    {
        private readonly string _path;

        public WimFile(Stream stream)
        {
            if (stream is FileStream file)
            {
                _path = file.Name;
            }
            else
            {
                _path = Path.Combine(Path.GetTempPath(), "wim-" + Guid.NewGuid().ToString("N") + ".wim");
                using var copy = File.Create(_path);
                stream.CopyTo(copy);
            }

            var info = WimlibImagex.Run("info", _path);
            var count = Regex.Match(info, @"Image Count:\s*(\d+)");
            if (!count.Success)
                throw new InvalidDataException("Not a WIM file: " + info.Trim());
            ImageCount = int.Parse(count.Groups[1].Value);
        }

        public int ImageCount { get; }

        /// <summary>Opens image <paramref name="index"/> (0-based).</summary>
        public WimFileSystem GetImage(int index)
        {
            var dir = Path.Combine(Path.GetTempPath(), "wim-image-" + Guid.NewGuid().ToString("N"));
            // The whole image is extracted to disk before any file is listed, whereas DiscUtils
            // reads files from the archive on demand.
            WimlibImagex.Run("apply", _path, (index + 1).ToString(), dir, "--no-acls");
            return new WimFileSystem(dir);
        }
    }

    public sealed class WimFileSystem : IDisposable
    {
        private readonly string _dir;

        internal WimFileSystem(string dir) => _dir = dir;

        public DiscDirectoryInfo Root { get; } = new("/");

        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption) =>
            Directory.GetFiles(Local(path), searchPattern, searchOption)
                .Select(f => "/" + Path.GetRelativePath(_dir, f).Replace(Path.DirectorySeparatorChar, '/'))
                .ToArray();

        public long GetFileLength(string path) => new FileInfo(Local(path)).Length;

        public Stream OpenFile(string path, FileMode mode, FileAccess access) => new FileStream(Local(path), mode, access);

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch { /* best effort */ }
        }

        private string Local(string path) => Path.Combine(_dir, path.Replace('\\', '/').TrimStart('/'));
    }

    internal static class WimlibImagex
    {
        public static string Run(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("wimlib-imagex")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo)!;
            var stderr = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new IOException($"wimlib-imagex {arguments[0]} failed: {stderr.Result.Trim()}");
            return stdout;
        }
    }
}
