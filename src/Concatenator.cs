using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BelneLio;

/// <summary>
/// Joins a recording's parts into one video with ffmpeg, keeps the time between parts on the
/// timeline, and reads back what the parts hold.
/// </summary>
public static class Concatenator
{
    // A black run that starts or ends this close to the part's own ends still covers the part:
    // blackdetect reports the last frame's start, not the part's end.
    private const double BlackEdgeSeconds = 0.1;

    /// <summary>
    /// Joins the parts in order into one MP4. Each part's GapAfterSeconds is kept by holding its last
    /// frame that long, so video time stays wall-clock time from the first part's start and the
    /// continuous audio and the event times still line up. Parts of another size are fitted into
    /// the first part's frame. Null on failure.
    /// </summary>
    public static async Task<string?> JoinAsync(string ffmpegBin, IReadOnlyList<RecordingPart> parts,
        string outputPath, int framerate)
    {
        if (parts.Count == 0) return null;
        var (_, probe) = await RunAsync(ffmpegBin, ["-hide_banner", "-i", parts[0].Path]);
        Match size = Regex.Match(probe ?? "", @"Video:.*?, (\d{2,5})x(\d{2,5})");
        if (!size.Success)
        {
            Logger.Log("[join] could not read the size of " + Path.GetFileName(parts[0].Path));
            return null;
        }

        string width = size.Groups[1].Value, height = size.Groups[2].Value;
        var args = new List<string> { "-hide_banner", "-y" };
        var graph = new List<string>();
        for (int i = 0; i < parts.Count; i++)
        {
            args.AddRange(["-i", parts[i].Path]);
            // The filter needs a constant rate before tpad, so the held frame repeats at the
            // recording's own rate.
            string chain = $"[{i}:v:0]scale={width}:{height}:force_original_aspect_ratio=decrease," +
                           $"pad={width}:{height}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps={framerate}";
            if (parts[i].GapAfterSeconds > 0)
                chain += ",tpad=stop_mode=clone:stop_duration=" +
                         parts[i].GapAfterSeconds.ToString("F3", CultureInfo.InvariantCulture);
            graph.Add(chain + $"[v{i}]");
        }

        graph.Add(string.Concat(Enumerable.Range(0, parts.Count).Select(i => $"[v{i}]")) +
                  $"concat=n={parts.Count}:v=1:a=0[out]");
        // The parts' own codec settings differ between capture sources, so the joined file is
        // encoded once more; a keyframe every 4 seconds as in the parts keeps HLS cuts close.
        args.AddRange(["-filter_complex", string.Join(';', graph), "-map", "[out]",
            "-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p",
            "-g", (framerate * 4).ToString(CultureInfo.InvariantCulture), outputPath]);

        var (exitCode, log) = await RunAsync(ffmpegBin, args);
        if (exitCode != 0 || !File.Exists(outputPath))
        {
            Logger.Log("[join] ffmpeg failed: " + Tail(log));
            return null;
        }

        return outputPath;
    }

    /// <summary>
    /// True only when every part is black from start to end. False on any doubt or error, so a
    /// recording is never thrown away on a guess.
    /// </summary>
    public static async Task<bool> IsEntirelyBlackAsync(string ffmpegBin, IReadOnlyList<RecordingPart> parts)
    {
        if (parts.Count == 0) return false;
        foreach (var part in parts)
        {
            var (exitCode, log) = await RunAsync(ffmpegBin,
                ["-hide_banner", "-nostdin", "-i", part.Path, "-map", "0:v:0", "-vf", "blackdetect=d=0", "-f", "null", "-"]);
            double duration = LastTime(log);
            if (exitCode != 0 || duration <= 0) return false;
            bool coversPart = Regex.Matches(log!, @"black_start:\s*([\d.]+)\s+black_end:\s*([\d.]+)")
                .Any(m => Seconds(m.Groups[1].Value) <= BlackEdgeSeconds &&
                          Seconds(m.Groups[2].Value) >= duration - BlackEdgeSeconds);
            if (!coversPart) return false;
        }

        return true;
    }

    /// <summary>
    /// The file's length in seconds, read by decoding it: a part cut off mid-write has no length
    /// in its header. -1 when unknown.
    /// </summary>
    public static async Task<double> ReadDurationSecondsAsync(string ffmpegBin, string path)
    {
        var (_, log) = await RunAsync(ffmpegBin,
            ["-hide_banner", "-nostdin", "-i", path, "-map", "0:v:0", "-f", "null", "-"]);
        double seconds = LastTime(log);
        return seconds > 0 ? seconds : -1;
    }

    /// <summary>The last progress time ffmpeg printed; 0 when it printed none.</summary>
    private static double LastTime(string? log)
    {
        var matches = Regex.Matches(log ?? "", @"time=(\d+):(\d{2}):(\d{2}(?:\.\d+)?)");
        if (matches.Count == 0) return 0;
        var m = matches[^1];
        return int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60 + Seconds(m.Groups[3].Value);
    }

    private static double Seconds(string value) => double.Parse(value, CultureInfo.InvariantCulture);

    private static string Tail(string? log)
    {
        string text = log ?? "";
        return (text.Length <= 400 ? text : text[^400..]).ReplaceLineEndings(" ");
    }

    /// <summary>Runs ffmpeg and returns its exit code and stderr; null stderr when it did not start.</summary>
    private static async Task<(int ExitCode, string? Log)> RunAsync(string ffmpegBin, IReadOnlyList<string> args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegBin,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start ffmpeg");
            Recorder.YieldToGame(process);
            var stderr = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return (process.ExitCode, await stderr);
        }
        catch (Exception ex)
        {
            Logger.Log("[join] could not run ffmpeg: " + ex.Message);
            return (-1, null);
        }
    }
}
