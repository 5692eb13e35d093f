using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace BelneLio;

/// <summary>
/// One ffmpeg capture into a single fragmented MP4 (movflags: frag_keyframe +
/// empty_moov + default_base_moof), so a capture that ends abruptly still leaves
/// a playable file.
/// Stops cleanly: `q` on stdin (window sources) or EOF on the raw BGRA stdin pipe
/// (monitor source).
/// </summary>
public sealed class Recorder
{
    private readonly Process _process;
    private readonly Task _stderrDrain;
    private readonly bool _stdinIsVideo;

    private Recorder(Process process, string logPath, Task stderrDrain, bool stdinIsVideo)
    {
        _process = process;
        LogPath = logPath;
        _stderrDrain = stderrDrain;
        _stdinIsVideo = stdinIsVideo;
    }

    public string LogPath { get; }

    /// <summary>
    /// Raw-pipe sources (monitor feed) write their BGRA frames here. Closing this
    /// stream is what stops ffmpeg, so nothing else may close it.
    /// </summary>
    public Stream VideoInput => _process.StandardInput.BaseStream;

    public bool HasExited => _process.HasExited;

    /// <param name="outputPath">Fragmented MP4 that ffmpeg writes directly.</param>
    public static Recorder Start(string ffmpegBin, string outputPath, int framerate,
        CaptureSource source, int maxHeight, EncoderChoice encoder)
    {
        var logDir = Path.GetDirectoryName(outputPath)!;
        Directory.CreateDirectory(logDir);

        var psi = new ProcessStartInfo
        {
            FileName = ffmpegBin,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardErrorEncoding = Encoding.UTF8
        };

        psi.ArgumentList.Add("-y");
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add(source.FfmpegFormat);
        if (source.ExtraInputArgs is not null)
            foreach (var arg in source.ExtraInputArgs) psi.ArgumentList.Add(arg);
        // lavfi inputs take their rate from the filter, so -framerate is added only for other
        // formats.
        if (source.FfmpegFormat != "lavfi")
        {
            psi.ArgumentList.Add("-framerate");
            psi.ArgumentList.Add(framerate.ToString());
        }
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add(source.FfmpegInput);
        // One ffmpeg process holds a single filter graph, so a source's own
        // pre-filter rides this same chain rather than a second process.
        // Even-dimension crop and height cap: NVENC rejects odd sizes.
        var videoFilter = $"crop=trunc(iw/2)*2:trunc(ih/2)*2,scale=-2:min({maxHeight}\\,ih)";
        if (source.VideoFilter is not null)
            videoFilter = source.VideoFilter + "," + videoFilter;
        psi.ArgumentList.Add("-vf");
        psi.ArgumentList.Add(videoFilter);
        psi.ArgumentList.Add("-fps_mode");
        psi.ArgumentList.Add("cfr");
        psi.ArgumentList.Add("-c:v");
        psi.ArgumentList.Add(encoder.Codec);
        foreach (var arg in encoder.ExtraArgs) psi.ArgumentList.Add(arg);
        psi.ArgumentList.Add("-pix_fmt");
        psi.ArgumentList.Add("yuv420p");
        psi.ArgumentList.Add("-g");
        // A keyframe every 4 seconds; with frag_keyframe it also bounds each fragment, so an
        // abrupt end loses at most about 4 s.
        psi.ArgumentList.Add((framerate * 4).ToString());
        psi.ArgumentList.Add("-movflags");
        psi.ArgumentList.Add("+frag_keyframe+empty_moov+default_base_moof");
        psi.ArgumentList.Add(outputPath);

        var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start ffmpeg");
        YieldToGame(process);

        var logPath = Path.Combine(logDir,
            "ffmpeg-" + Path.GetFileNameWithoutExtension(outputPath) + ".log");
        // Drain stderr continuously or ffmpeg blocks once the pipe fills (10-30 min capture).
        var drain = DrainAsync(process.StandardError, logPath);

        return new Recorder(process, logPath, drain, source.StdinIsVideo);
    }

    /// <summary>
    /// BelowNormal priority so the capture tool stays off the game's frame pacing.
    /// </summary>
    public static void YieldToGame(Process process)
    {
        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Seconds ffmpeg has actually captured so far, read from the newest progress
    /// line in its log. -1 when nothing has been captured yet.
    /// </summary>
    public double RecordedSeconds() => RecordedSecondsFromLog(LogPath);

    public static double RecordedSecondsFromLog(string logPath)
    {
        try
        {
            if (!File.Exists(logPath)) return -1;
            // The whole log is reread each call, and the last time= match wins because ffmpeg
            // appends progress lines.
            var matches = Regex.Matches(ReadLog(logPath),
                @"time=(\d+):(\d{2}):(\d{2}(?:\.\d+)?)");
            if (matches.Count == 0) return -1;
            var m = matches[^1];
            // Example: time=01:02:03.50 gives 3600 + 120 + 3.5 = 3723.5 seconds; invariant culture
            // keeps the '.' decimal separator.
            return int.Parse(m.Groups[1].Value) * 3600
                + int.Parse(m.Groups[2].Value) * 60
                + double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { return -1; }
    }

    /// ffmpeg's own accounting: frames captured, duplicated and dropped. `drop`
    /// should stay 0 -- it means frames were thrown away, typically encode lag.
    public string? CaptureStats()
    {
        try
        {
            if (!File.Exists(LogPath)) return null;
            var text = ReadLog(LogPath);
            var frame = LastCapture(text, @"frame=\s*(\d+)");
            if (frame is null) return null;
            var dup = LastCapture(text, @"dup=\s*(\d+)") ?? "0";
            var drop = LastCapture(text, @"drop=\s*(\d+)") ?? "0";
            // Either marker in the log means the desktop-duplication handle was lost during
            // capture.
            var lost = text.Contains("AcquireNextFrame failed") || text.Contains("887a0026");
            return $"frames={frame} dup={dup} drop={drop}" + (lost ? " capture-handle-lost" : "");
        }
        catch { return null; }
    }

    /// <summary>
    /// The stderr drain keeps the log open for writing while ffmpeg runs, so it is opened with
    /// write sharing rather than File.ReadAllText (which fails on the sharing violation).
    /// </summary>
    private static string ReadLog(string logPath)
    {
        using var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(fs);
        return reader.ReadToEnd();
    }

    private static string? LastCapture(string text, string pattern)
    {
        var matches = Regex.Matches(text, pattern);
        return matches.Count == 0 ? null : matches[^1].Groups[1].Value;
    }

    private static async Task DrainAsync(StreamReader stderr, string logPath)
    {
        try
        {
            // append false: each Recorder starts with a fresh log, so stale progress lines from an
            // earlier run never count.
            await using var writer = new StreamWriter(logPath, append: false);
            var buffer = new char[4096];
            int read;
            while ((read = await stderr.ReadAsync(buffer, 0, buffer.Length)) > 0)
                await writer.WriteAsync(buffer.AsMemory(0, read));
        }
        catch
        {
            // Log capture is best effort; never let it take the recorder down.
        }
    }

    /// <summary>
    /// Asks ffmpeg to finish cleanly (`q` on stdin, or EOF for raw-pipe sources),
    /// waits for exit, then lets the stderr drain complete. Kills as a last resort.
    /// </summary>
    public async Task StopAsync(TimeSpan timeout)
    {
        if (!_process.HasExited)
        {
            try
            {
                if (_stdinIsVideo)
                {
                    // Flush the last frame into the pipe, then EOF: ffmpeg drains
                    // what is buffered and finalises the file.
                    _process.StandardInput.BaseStream.Flush();
                    // Closing stdin is the EOF that stops raw-pipe sources; a `q` written here
                    // would be read as frame bytes.
                    _process.StandardInput.Close();
                }
                else
                {
                    await _process.StandardInput.WriteAsync("q");
                    await _process.StandardInput.FlushAsync();
                }
            }
            catch
            {
                // stdin may already be closed; fall through to wait/kill.
            }

            using var timeoutCts = new CancellationTokenSource(timeout);
            try
            {
                await _process.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill only after the timeout; a killed capture still leaves playable fragments
                // written up to its last keyframe.
                _process.Kill(entireProcessTree: true);
            }
        }

        try
        {
            // Waits at most 3 s so that the final progress lines reach the log before
            // RecordedSeconds or CaptureStats reads it.
            await _stderrDrain.WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch
        {
            // Drain already swallows its own failures.
        }
        // Nothing reads the process or its pipes after the stop, so their handles are released.
        _process.StandardInput.Dispose();
        _process.StandardError.Dispose();
        _process.Dispose();
    }
}
