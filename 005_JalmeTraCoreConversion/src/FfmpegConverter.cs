/*
 * Runs ffmpeg and ffprobe for media conversion, speech-ready audio extraction and subtitle
 * handling. Every public method goes through RunAsync, which looks the tool up with FindTool on
 * each call and returns the exit code with either stderr or, for probing, stdout. A missing tool
 * reads as exit code -1 with a message, so it falls into each caller's normal failure path.
 * Subtitle work is two steps: ProbeSubtitleStreamsAsync lists the streams, then
 * ExtractSubtitleStreamAsync writes one chosen stream to a sidecar.
 */
using System.Text.Json;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Audio and video through ffmpeg / ffprobe: the copies bundled under ffmpeg\ next to the app, else
/// the first ones on PATH.
/// </summary>
public static class FfmpegConverter
{
    /// <summary>
    /// Targets that hold audio only; converting to any of these adds -vn so the video or cover
    /// picture is dropped.
    /// </summary>
    private static readonly OutputFormat[] AudioFormats =
        [OutputFormat.Mp3, OutputFormat.M4a, OutputFormat.Flac, OutputFormat.Wav, OutputFormat.Ogg];

    /// <summary>
    /// Candidates in order: ffmpeg\ and ffmpeg\bin\ under the app folder, the app folder itself,
    /// then each PATH entry with and without .exe. The first existing file wins, and the result is
    /// not cached.
    /// </summary>
    private static string? FindTool(string name)
    {
        var baseDir = AppContext.BaseDirectory;
        var candidates = new List<string>
        {
            Path.Combine(baseDir, "ffmpeg", name + ".exe"),
            Path.Combine(baseDir, "ffmpeg", "bin", name + ".exe"),
            Path.Combine(baseDir, name + ".exe"),
        };
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(dir))
                continue;
            candidates.Add(Path.Combine(dir, name + ".exe"));
            candidates.Add(Path.Combine(dir, name));
        }

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Converts a media file to <paramref name="format"/>, leaving the codecs to the target container.
    /// Audio targets drop the picture; subtitles go to sidecars (EmbeddedSubtitleCoordinator), not
    /// into the output.
    /// </summary>
    public static async Task<(bool Success, string? Error)> ConvertAsync(
        string inputPath, string outputPath, OutputFormat format, CancellationToken cancellationToken)
    {
        var outDir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(outDir))
            Directory.CreateDirectory(outDir);

        // -y overwrites an existing output, -nostdin keeps ffmpeg from reading the console, and
        // -sn leaves subtitle streams out.
        var args = new List<string> { "-hide_banner", "-nostdin", "-y", "-i", inputPath, "-sn" };
        if (AudioFormats.Contains(format))
            args.Add("-vn");
        args.Add(outputPath);

        var (exitCode, stderr) = await RunAsync("ffmpeg", args, cancellationToken).ConfigureAwait(false);
        // Success needs exit code 0 and a non-empty output file; otherwise the error carries the
        // last 400 characters of stderr.
        if (exitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
            return (true, null);
        return (false, $"ffmpeg exit {exitCode}: {Tail(stderr)}");
    }

    /// <summary>Decodes the media's audio to a temporary 16 kHz mono PCM WAV; null when ffmpeg fails.</summary>
    public static async Task<string?> ExtractWav16kMonoAsync(string mediaPath, CancellationToken cancellationToken)
    {
        // A GUID keeps concurrent extractions from sharing a file; on success the caller owns the
        // returned file and its deletion.
        var wav = Path.Combine(Path.GetTempPath(), "lfc-stt-" + Guid.NewGuid().ToString("N") + ".wav");
        var (exitCode, _) = await RunAsync("ffmpeg",
            ["-hide_banner", "-nostdin", "-y", "-i", mediaPath, "-vn", "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le", wav],
            cancellationToken).ConfigureAwait(false);
        if (exitCode == 0 && File.Exists(wav))
            return wav;
        // A failed run may leave a partial file, so it is removed; a failure to delete is ignored.
        try { File.Delete(wav); } catch { /* best effort */ }
        return null;
    }

    /// <summary>Lists the media's subtitle streams (ffprobe); empty when there are none or ffprobe fails.</summary>
    public static async Task<IReadOnlyList<SubtitleStreamInfo>> ProbeSubtitleStreamsAsync(
        string mediaPath, CancellationToken cancellationToken)
    {
        // ffprobe is limited to subtitle streams and prints JSON on stdout, hence readStdOut.
        var (exitCode, json) = await RunAsync("ffprobe",
            ["-v", "error", "-select_streams", "s", "-show_entries", "stream=index,codec_name:stream_tags=language",
             "-of", "json", mediaPath],
            cancellationToken, readStdOut: true).ConfigureAwait(false);
        if (exitCode != 0 || string.IsNullOrWhiteSpace(json))
            return Array.Empty<SubtitleStreamInfo>();

        var result = new List<SubtitleStreamInfo>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("streams", out var streams))
            return result;
        foreach (var stream in streams.EnumerateArray())
        {
            var codec = stream.TryGetProperty("codec_name", out var c) ? c.GetString() ?? "" : "";
            var language = stream.TryGetProperty("tags", out var tags) && tags.TryGetProperty("language", out var l)
                ? l.GetString() ?? ""
                : "";
            // result.Count numbers the streams among subtitle streams only, beside ffprobe's
            // container-wide index: streams at index 2 and 5 get positions 0 and 1.
            result.Add(new SubtitleStreamInfo(stream.GetProperty("index").GetInt32(), result.Count, codec,
                ClassifyCodec(codec), language));
        }

        return result;
    }

    /// <summary>Writes one subtitle stream to a text sidecar (.srt or .vtt, by the sidecar's extension).</summary>
    public static async Task<(bool Success, string StdErrTail)> ExtractSubtitleStreamAsync(
        string mediaPath, SubtitleStreamInfo stream, string sidecarPath, CancellationToken cancellationToken)
    {
        // A .vtt sidecar (any letter case) is encoded as WebVTT; every other extension gets
        // SubRip.
        var codec = Path.GetExtension(sidecarPath).Equals(".vtt", StringComparison.OrdinalIgnoreCase) ? "webvtt" : "srt";
        // 0:s:N picks the Nth subtitle stream of the input, counting subtitle streams only.
        var (exitCode, stderr) = await RunAsync("ffmpeg",
            ["-hide_banner", "-nostdin", "-y", "-i", mediaPath, "-map", $"0:s:{stream.SubtitleIndex}", "-c:s", codec, sidecarPath],
            cancellationToken).ConfigureAwait(false);
        // The stderr tail is returned whether or not the extraction worked.
        return (exitCode == 0 && File.Exists(sidecarPath), Tail(stderr));
    }

    /// <summary>
    /// Sorts ffprobe codec names into SRT, VTT, other text and bitmap kinds; unlisted names are
    /// Unknown.
    /// </summary>
    private static SubtitleCodecKind ClassifyCodec(string codec) => codec switch
    {
        "subrip" or "srt" => SubtitleCodecKind.TextSrt,
        "webvtt" => SubtitleCodecKind.TextVtt,
        "ass" or "ssa" or "mov_text" or "text" or "microdvd" or "subviewer" or "subviewer1" or "sami" or "realtext"
            or "jacosub" or "mpl2" or "pjs" or "vplayer" or "stl" or "eia_608" => SubtitleCodecKind.TextOther,
        "hdmv_pgs_subtitle" or "dvd_subtitle" or "dvb_subtitle" or "xsub" or "dvb_teletext" => SubtitleCodecKind.Bitmap,
        _ => SubtitleCodecKind.Unknown,
    };

    /// <summary>
    /// Keeps the end of the trimmed text, where the error usually is: a 1000-character log keeps
    /// characters 600 to 999.
    /// </summary>
    private static string Tail(string text)
    {
        text = text.Trim();
        return text.Length <= 400 ? text : text[^400..];
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(
        string tool, IEnumerable<string> arguments, CancellationToken cancellationToken, bool readStdOut = false)
    {
        var exe = FindTool(tool);
        if (exe is null)
            return (-1, $"{tool} was not found.");

        var (exitCode, stdout, stderr) = (await ToolProcess.RunAsync(exe, arguments, null, cancellationToken).ConfigureAwait(false))!.Value;
        // Probing needs stdout, where the JSON is. Every other call gets stderr, where ffmpeg
        // writes its diagnostics.
        return (exitCode, readStdOut ? stdout : stderr);
    }
}
