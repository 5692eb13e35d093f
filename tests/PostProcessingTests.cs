/*
 * Tests the steps between raw capture and upload: joining parts with their gaps, spotting
 * all-black recordings, muxing raw audio, padding audio and cutting HLS. Each test makes its
 * inputs with Media's lavfi helpers in its own TempDir, calls the code with the plain ffmpeg
 * command, and reads the results back through ffmpeg or the file system. Most tests also pass a
 * missing file and expect null, false, -1 or no file rather than an exception.
 */
using Xunit;

namespace BelneLio.Tests;

public class PostProcessingTests
{
    [Fact]
    public async Task JoinsThePartsKeepingTheGapBetweenThem()
    {
        using var dir = new TempDir();
        string first = Media.Video(Path.Combine(dir.Path, "capture.mp4"), "testsrc=size=320x240:rate=30:duration=2");
        // A later part from another capture path can come in another size.
        string second = Media.Video(Path.Combine(dir.Path, "capture-2.mp4"), "testsrc=size=640x360:rate=30:duration=1");

        // The first part's 2 s, the 1.5 s gap after it and the second part's 1 s make 4.5 s, which
        // is checked to within ±0.1 s.
        string? joined = await Concatenator.JoinAsync("ffmpeg",
            [new RecordingPart(first, 1.5, 2), new RecordingPart(second, 0, 1)], Path.Combine(dir.Path, "joined.mp4"), 30);

        Assert.NotNull(joined);
        Assert.InRange(await Concatenator.ReadDurationSecondsAsync("ffmpeg", joined), 4.4, 4.6);
        // The stream info ffmpeg prints for the joined file must show the first part's 320x240,
        // even though the second part was 640x360.
        Assert.Contains("320x240", Media.Ffmpeg("-i", joined, "-f", "null", "-"));
    }

    [Fact]
    public async Task TellsABlackRecordingFromOneWithAPicture()
    {
        using var dir = new TempDir();
        string black = Media.Video(Path.Combine(dir.Path, "black.mp4"), "color=c=black:size=320x240:rate=30:duration=2");
        string black2 = Media.Video(Path.Combine(dir.Path, "black2.mp4"), "color=c=black:size=320x240:rate=30:duration=1");
        // Black for a second, then a picture.
        string late = Media.Video(Path.Combine(dir.Path, "late.mp4"),
            "testsrc=size=320x240:rate=30:duration=2,drawbox=color=black:t=fill:enable='lt(t,1)'");

        Assert.True(await Concatenator.IsEntirelyBlackAsync("ffmpeg", [new RecordingPart(black, 0, 2), new RecordingPart(black2, 0, 1)]));
        // A single part whose picture appears after its first black second is enough to make the
        // whole list count as not black.
        Assert.False(await Concatenator.IsEntirelyBlackAsync("ffmpeg", [new RecordingPart(black, 0, 2), new RecordingPart(late, 0, 2)]));
        Assert.False(await Concatenator.IsEntirelyBlackAsync("ffmpeg", [new RecordingPart(Path.Combine(dir.Path, "gone.mp4"), 0, 2)]));
        // A missing file makes the black check false, and reading its duration gives -1.
        Assert.Equal(-1, await Concatenator.ReadDurationSecondsAsync("ffmpeg", Path.Combine(dir.Path, "gone.mp4")));
    }

    [Fact]
    public async Task MuxesTheAudioAndTrimsWhatCameBeforeTheVideo()
    {
        using var dir = new TempDir();
        string video = Media.Video(Path.Combine(dir.Path, "capture.mp4"), "testsrc=size=320x240:rate=30:duration=3");
        // A tone for the first two seconds, then silence.
        string audio = Media.Pcm(Path.Combine(dir.Path, "audio.pcm"), "sine=frequency=440:duration=2,apad=whole_dur=5");

        string? whole = await Program.MuxAudioAsync("ffmpeg", video, audio, Path.Combine(dir.Path, "whole.mp4"));
        // Trimming 2.0 s removes exactly the tone, so this file opens on silence while the
        // untrimmed one opens on the tone.
        string? trimmed = await Program.MuxAudioAsync("ffmpeg", video, audio, Path.Combine(dir.Path, "trimmed.mp4"), 2.0);

        Assert.InRange(Media.OpeningVolume(whole!), -40, 0);
        Assert.True(Media.OpeningVolume(trimmed!) < -80);
        Assert.Null(await Program.MuxAudioAsync("ffmpeg", video, Path.Combine(dir.Path, "gone.pcm"), Path.Combine(dir.Path, "x.mp4")));
    }

    [Fact]
    public void PadsTheAudioWithSilenceInWholeFrames()
    {
        using var dir = new TempDir();
        string path = Path.Combine(dir.Path, "audio.pcm");
        File.WriteAllBytes(path, new byte[1000]);

        // At 48 kHz stereo s16le a frame is 4 bytes, so 2.5 s is 2.5 × 48000 × 4 = 480,000 bytes.
        ProcessAudioCapture.PadSilenceTo(path, TimeSpan.FromSeconds(2.5));
        Assert.Equal(480000, new FileInfo(path).Length);

        // A file already long enough only gets its last frame completed.
        File.WriteAllBytes(path, new byte[5]);
        // 5 bytes is 1.25 frames. The one-tick target asks for less than that, so nothing is cut
        // and the partial frame is filled out to 8 bytes.
        ProcessAudioCapture.PadSilenceTo(path, TimeSpan.FromTicks(1));
        Assert.Equal(8, new FileInfo(path).Length);

        ProcessAudioCapture.PadSilenceTo(Path.Combine(dir.Path, "gone.pcm"), TimeSpan.FromSeconds(1));
        Assert.False(File.Exists(Path.Combine(dir.Path, "gone.pcm")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CutsHls(bool singleFile)
    {
        using var dir = new TempDir();
        string video = Media.Video(Path.Combine(dir.Path, "capture.mp4"), "testsrc=size=320x240:rate=30:duration=6");
        string hls = Path.Combine(dir.Path, "hls");

        var files = await Segmenter.ToHlsAsync("ffmpeg", video, hls, 2, singleFile);

        Assert.NotNull(files);
        Assert.Contains("index.m3u8", files);
        // 6 s cut at 2 s targets gives three seg_*.ts files. The keyframe that Media.Video puts
        // every second lets each cut land on a boundary.
        if (singleFile) Assert.Equal(["index.m3u8", "index.ts"], files.Order());
        else Assert.Equal(3, files.Count(f => f.StartsWith("seg_") && f.EndsWith(".ts")));
        Assert.Equal(6, Program.MeasureHlsDurationSeconds(hls));
        Assert.Null(await Segmenter.ToHlsAsync("ffmpeg", Path.Combine(dir.Path, "gone.mp4"), Path.Combine(dir.Path, "none"), 2, singleFile));
    }
}
