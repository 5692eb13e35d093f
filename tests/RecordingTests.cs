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
        var recording = new RecordingSupervisor("ffmpeg", dir.Path, 30, source, 720, encoder, 1024 * 1024);

        var until = DateTime.UtcNow.AddSeconds(4);
        while (DateTime.UtcNow < until)
        {
            await recording.TickAsync(gameInForeground: true);
            await Task.Delay(100);
        }

        await recording.StopAsync(TimeSpan.FromSeconds(10));

        var part = Assert.Single(recording.Parts());
        Assert.Equal(Path.Combine(dir.Path, "capture.mp4"), part.Path);
        Assert.InRange(part.RecordedSeconds, 1.5, 4);
        Assert.InRange(await Concatenator.ReadDurationSecondsAsync("ffmpeg", part.Path), 1.5, 4);
    }
}
