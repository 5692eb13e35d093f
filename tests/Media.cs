using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace BelneLio.Tests;

/// <summary>Short test videos and audio made with ffmpeg's lavfi sources, and what ffmpeg reads back.</summary>
public static class Media
{
    /// <summary>Runs ffmpeg to the end and returns its stderr; a failure fails the test.</summary>
    public static string Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (string arg in new[] { "-hide_banner", "-nostdin", "-y" }.Concat(args)) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        string log = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, log);
        return log;
    }

    /// <summary>An H.264 MP4 of a lavfi source, a keyframe every second as the recorder's are regular.</summary>
    public static string Video(string path, string source, int rate = 30)
    {
        Ffmpeg("-f", "lavfi", "-i", source, "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p",
            "-g", rate.ToString(), path);
        return path;
    }

    /// <summary>Raw s16le 48 kHz stereo, as the audio capture writes it.</summary>
    public static string Pcm(string path, string source)
    {
        Ffmpeg("-f", "lavfi", "-i", source, "-f", "s16le", "-ar", "48000", "-ac", "2", path);
        return path;
    }

    /// <summary>The mean loudness of the first half second of a file's audio, in dB.</summary>
    public static double OpeningVolume(string path)
    {
        string log = Ffmpeg("-i", path, "-t", "0.5", "-map", "0:a:0", "-af", "volumedetect", "-f", "null", "-");
        return double.Parse(Regex.Match(log, @"mean_volume: (-?[\d.]+) dB").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
    }
}
