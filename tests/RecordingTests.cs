/*
 * Drives a real RecordingSupervisor with a paced lavfi test source, calling TickAsync about every
 * 100 ms with whether the game is in front. One test records a single part. The other steps away
 * mid-recording and expects a second file, capture-2.mp4, with the time away kept as the first
 * part's gap.
 */
using Xunit;

namespace BelneLio.Tests;

public class RecordingTests
{
    [Fact]
    public async Task RecordsThePartWhileTheGameIsInFront()
    {
        using var dir = new TempDir();
        // -re paces the test source at its own rate, as a screen grab arrives.
        var source = new CaptureSource("lavfi", "testsrc=size=320x240:rate=30", null, ["-re"]);
        var encoder = Encoder.Resolve("ffmpeg", "", 1000, 30);
        // The last argument, 1 MiB, is the free disk space required before a part starts.
        var recording = new RecordingSupervisor("ffmpeg", dir.Path, 30, source, 720, encoder, 1024 * 1024);

        await TickAsync(recording, true, 4);
        await recording.StopAsync(TimeSpan.FromSeconds(10));

        var part = Assert.Single(recording.Parts());
        Assert.Equal(Path.Combine(dir.Path, "capture.mp4"), part.Path);
        // Both the supervisor's own count and the file's measured length must fall within the 4 s
        // that were ticked.
        Assert.InRange(part.RecordedSeconds, 1.5, 4);
        Assert.InRange(await Concatenator.ReadDurationSecondsAsync("ffmpeg", part.Path), 1.5, 4);
    }

    [Fact]
    public async Task PausesWhileTheGameIsAwayAndResumesInANewPart()
    {
        using var dir = new TempDir();
        var source = new CaptureSource("lavfi", "testsrc=size=320x240:rate=30", null, ["-re"]);
        var recording = new RecordingSupervisor("ffmpeg", dir.Path, 30, source, 720, new EncoderChoice("libx264", ["-preset", "ultrafast"]), 0);

        await TickAsync(recording, true, 2.5);
        await TickAsync(recording, false, 1.5);
        // While the game is away, no part is current.
        Assert.Null(recording.Current);
        await TickAsync(recording, true, 5);
        await recording.StopAsync(TimeSpan.FromSeconds(10));

        var parts = recording.Parts();
        Assert.Equal(["capture.mp4", "capture-2.mp4"], parts.Select(p => Path.GetFileName(p.Path)));
        // Away for 1.5 s, then 2 s for the game to settle before the new part starts.
        Assert.InRange(parts[0].GapAfterSeconds, 2.5, 6);
        Assert.Equal(0, parts[1].GapAfterSeconds);
    }

    private static async Task TickAsync(RecordingSupervisor recording, bool inFront, double seconds)
    {
        // The loop is bounded by the wall clock, so the number of ticks varies with how long each
        // tick takes.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            await recording.TickAsync(inFront);
            await Task.Delay(100);
        }
    }
}
