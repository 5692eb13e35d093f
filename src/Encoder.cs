using System.Diagnostics;

namespace BelneLio;

/// <summary>
/// Picks the video encoder: the configured one as given, else the first hardware H.264 encoder
/// that this ffmpeg and this machine can really run, else libx264.
/// </summary>
public static class Encoder
{
    // NVIDIA, AMD, then Intel: a hardware encoder keeps the CPU free for the game.
    private static readonly string[] HardwareCodecs = { "h264_nvenc", "h264_amf", "h264_qsv" };

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(15);

    public static EncoderChoice Resolve(string ffmpegBin, string configured, int maxBitrateKbps, int cq)
    {
        if (configured.Length > 0)
            return For(configured, maxBitrateKbps, cq);

        foreach (string codec in HardwareCodecs)
        {
            // A codec listed by ffmpeg may still fail without its GPU or driver, so only a test
            // encode that really finishes counts.
            if (CanEncode(ffmpegBin, codec))
                return For(codec, maxBitrateKbps, cq);
            Logger.Log($"[encoder] {codec} is not usable here");
        }

        return For("libx264", maxBitrateKbps, cq);
    }

    /// <summary>The codec with its family's quality target and the bitrate ceiling.</summary>
    private static EncoderChoice For(string codec, int maxBitrateKbps, int cq)
    {
        string q = cq.ToString();
        var args = codec.Contains("nvenc", StringComparison.Ordinal)
            // -b:v 0 leaves the rate to -cq under the ceiling instead of nvenc's default average.
            ? new List<string> { "-rc", "vbr", "-cq", q, "-b:v", "0" }
            : codec.Contains("amf", StringComparison.Ordinal)
                ? new List<string> { "-rc", "qvbr", "-qvbr_quality_level", q }
                : codec.Contains("qsv", StringComparison.Ordinal)
                    ? new List<string> { "-global_quality", q }
                    // libx264's default preset is too slow to run beside a game.
                    : new List<string> { "-preset", "veryfast", "-crf", q };
        // The buffer holds two seconds at the ceiling, so short peaks are allowed.
        args.AddRange(["-maxrate", maxBitrateKbps + "k", "-bufsize", maxBitrateKbps * 2 + "k"]);
        return new EncoderChoice(codec, args);
    }

    private static bool CanEncode(string ffmpegBin, string codec)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegBin,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string arg in new[]
        {
            "-hide_banner", "-v", "error", "-f", "lavfi", "-i", "color=c=black:s=256x256:r=30:d=0.5",
            "-c:v", codec, "-pix_fmt", "yuv420p", "-f", "null", "-",
        })
            psi.ArgumentList.Add(arg);

        try
        {
            using var process = Process.Start(psi);
            if (process == null) return false;
            var stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(ProbeTimeout))
            {
                process.Kill(entireProcessTree: true);
                return false;
            }

            stderr.Wait(ProbeTimeout);
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Logger.Log($"[encoder] could not run ffmpeg to test {codec}: {ex.Message}");
            return false;
        }
    }
}
