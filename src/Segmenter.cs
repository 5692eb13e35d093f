/*
 * Runs ffmpeg once to remux a recording into an HLS video-on-demand playlist, copying the streams
 * without re-encoding. Success is judged afterwards by scanning the output directory for at least
 * one .m3u8 and one .ts file, so a non-zero exit code is only logged and does not by itself return
 * null, and any matching files already in the directory are counted and returned too.
 */
using System.Diagnostics;

namespace BelneLio;

/// <summary>
/// Converts a recording (capture.mp4) into an HLS playlist directory for preview: with
/// <c>singleFile</c>, one index.ts addressed by byte ranges; otherwise numbered seg_NNNNN.ts files of
/// about <c>segmentSeconds</c> each. Returns the playlist and segment file names, or <c>null</c> when
/// no usable output was produced.
/// </summary>
public static class Segmenter
{
    public static async Task<IReadOnlyList<string>?> ToHlsAsync(string ffmpegBin, string inputMp4, string outputDir,
        int segmentSeconds, bool singleFile)
    {
        Directory.CreateDirectory(outputDir);
        // The working directory is outputDir, so the relative playlist and segment names below are
        // written inside it.
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegBin,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = outputDir,
        };
        psi.ArgumentList.Add("-y");
        psi.ArgumentList.Add("-i"); psi.ArgumentList.Add(inputMp4);
        psi.ArgumentList.Add("-c"); psi.ArgumentList.Add("copy");
        psi.ArgumentList.Add("-f"); psi.ArgumentList.Add("hls");
        psi.ArgumentList.Add("-hls_time"); psi.ArgumentList.Add(segmentSeconds.ToString());
        psi.ArgumentList.Add("-hls_playlist_type"); psi.ArgumentList.Add("vod");
        if (singleFile)
        {
            psi.ArgumentList.Add("-hls_flags"); psi.ArgumentList.Add("single_file");
        }
        // Without single_file, segments get a five-digit zero-padded number in their names.
        psi.ArgumentList.Add("-hls_segment_filename"); psi.ArgumentList.Add(singleFile ? "index.ts" : "seg_%05d.ts");
        psi.ArgumentList.Add("index.m3u8");

        try
        {
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start ffmpeg");
            Recorder.YieldToGame(p);
            // Reading starts before waiting, because a full stderr pipe could stall ffmpeg and
            // leave WaitForExitAsync waiting forever.
            var stderrTask = p.StandardError.ReadToEndAsync();   // drain so it can't block
            await p.WaitForExitAsync();
            string stderr = await stderrTask;
            if (p.ExitCode != 0)
            {
                // Only the last 400 characters are kept: a 1,000-character stderr logs characters
                // 600 to 999.
                string tail = stderr.Length > 400 ? stderr.Substring(stderr.Length - 400) : stderr;
                Logger.Log($"[segment] ffmpeg exited with {p.ExitCode}; stderr tail: {tail.ReplaceLineEndings(" ")}");
            }
        }
        catch (Exception e) { Logger.Log("[segment] error: " + e.Message); return null; }

        // Only names ending in .m3u8 or .ts are kept.
        var produced = Directory.GetFiles(outputDir).Select(Path.GetFileName).Where(n => n != null && (n.EndsWith(".m3u8") || n.EndsWith(".ts"))).Select(n => n!).ToList();
        bool hasPlaylist = produced.Any(n => n.EndsWith(".m3u8")), hasSegment = produced.Any(n => n.EndsWith(".ts"));
        if (!hasPlaylist || !hasSegment) { Logger.Log("[segment] no usable HLS output produced"); return null; }
        return produced;
    }
}
