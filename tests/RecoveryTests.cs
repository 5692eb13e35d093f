/*
 * Covers recordings whose process stopped: the progress file kept in each session folder,
 * restoring each part's place on the clock, and finishing stale folders into HLS plus an upload
 * manifest. Staleness follows the progress file's last write time. The tests therefore age it with
 * File.SetLastWriteTimeUtc and renew it with Touch.
 */
using System.Text.Json;
using Xunit;

namespace BelneLio.Tests;

public class RecoveryTests
{
    private static readonly SummonerInfo Me = new("p-1", "Hide", "KR1");

    /// <summary>
    /// Only the video start varies between tests; the other time sits one second before it.
    /// </summary>
    private static RecordingProgress Progress(DateTime videoStarted) =>
        new(Me, "KR_1", videoStarted, videoStarted.AddSeconds(-1), true, ResumeKey: "k");

    [Fact]
    public async Task FinishesARecordingLeftByAStoppedProcess()
    {
        using var work = new TempDir();
        string stale = Path.Combine(work.Path, "stale");
        RecordingProgressFile.Write(stale, Progress(DateTime.UtcNow.AddMinutes(-10)));
        // Ten minutes without a write makes this folder stale. The fresh folder below keeps the
        // current time and must be left untouched.
        File.SetLastWriteTimeUtc(Path.Combine(stale, RecordingProgressFile.Name), DateTime.UtcNow.AddMinutes(-10));
        Media.Video(Path.Combine(stale, "capture.mp4"), "testsrc=size=320x240:rate=30:duration=3");
        Media.Video(Path.Combine(stale, "capture-2.mp4"), "testsrc=size=320x240:rate=30:duration=2");
        Media.Pcm(Path.Combine(stale, "audio.pcm"), "sine=frequency=440:duration=6");
        // Still being written by a running agent.
        string fresh = Path.Combine(work.Path, "fresh");
        RecordingProgressFile.Write(fresh, Progress(DateTime.UtcNow));
        Media.Video(Path.Combine(fresh, "capture.mp4"), "testsrc=size=320x240:rate=30:duration=1");

        await Program.FinishInterruptedRecordingsAsync(work.Path, "ffmpeg", 2, true, 30, 0, 7, 4, EnvConfig.Load());

        var upload = JsonSerializer.Deserialize<PendingUpload>(File.ReadAllText(Path.Combine(stale, "upload.json")))!;
        Assert.Equal("KR_1", upload.RiotMatchId);
        // The 3 s and 2 s parts add up to 5 s, and the 6 s of PCM is muxed in as AAC.
        Assert.Equal(5, upload.DurationSec);
        Assert.Equal(["index.m3u8", "index.ts"], upload.Files.Order());
        Assert.Contains("Audio: aac", Media.Ffmpeg("-i", Path.Combine(stale, "hls", "index.m3u8"), "-f", "null", "-"));
        // Finishing deletes the stale folder's progress file but leaves the fresh folder's in
        // place.
        Assert.Null(RecordingProgressFile.Read(stale));
        Assert.NotNull(RecordingProgressFile.Read(fresh));
        Assert.False(File.Exists(Path.Combine(fresh, "upload.json")));
    }

    [Fact]
    public async Task PlacesEachRestoredPartOnTheClock()
    {
        using var dir = new TempDir();
        string first = Path.Combine(dir.Path, "capture.mp4");
        string last = Media.Video(Path.Combine(dir.Path, "capture-2.mp4"), "testsrc=size=320x240:rate=30:duration=2");
        var started = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var active = started.AddMinutes(5);

        // The last part's length is read off the file when its log is gone.
        var parts = await Program.RestorePartsAsync("ffmpeg", [first, last], started, active);
        // The missing first part starts at the video start with -1 s recorded. The last part is
        // placed to end at the last active time, so it starts 5 min − 2 s after the start.
        Assert.Equal([started, active.AddSeconds(-2)], parts.Select(p => p.StartedUtc));
        Assert.Equal([-1, 2], parts.Select(p => p.RecordedSeconds));

        // Its ffmpeg log wins over the file, and a part that would start before the video is held at its start.
        File.WriteAllText(Path.Combine(dir.Path, "ffmpeg-capture-2.log"), "frame=1 time=00:00:01.00\rframe=2 time=00:10:00.00");
        // The log's lines are split on carriage returns and the last time= counts. 00:10:00 is 600
        // s, which would start the part 5 min before the video, so it is held at the video start.
        parts = await Program.RestorePartsAsync("ffmpeg", [first, last], started, active);
        Assert.Equal((started, 600.0), (parts[1].StartedUtc, parts[1].RecordedSeconds));

        // A start the progress file kept is used as it is.
        parts = await Program.RestorePartsAsync("ffmpeg", [first, last], started, active, started.AddMinutes(3));
        // A kept start, here 3 min in, overrides the placement worked out from the end.
        Assert.Equal(started.AddMinutes(3), parts[1].StartedUtc);
    }

    [Fact]
    public void ProgressFileListsPartsAndGoesStale()
    {
        using var dir = new TempDir();
        foreach (string name in new[] { "capture-2.mp4", "capture-3.mp4", "capture-5.mp4" })
            File.WriteAllText(Path.Combine(dir.Path, name), "x");

        // The first missing number ends the list; capture.mp4 itself may be gone.
        Assert.Equal(["capture-2.mp4", "capture-3.mp4"], RecordingProgressFile.PartsOnDisk(dir.Path).Select(Path.GetFileName));

        // With no progress file the folder is not stale. A freshly written file is not stale
        // either, but one aged 4 min is.
        Assert.False(RecordingProgressFile.IsStale(dir.Path));
        RecordingProgressFile.Write(dir.Path, Progress(DateTime.UtcNow));
        Assert.False(RecordingProgressFile.IsStale(dir.Path));
        File.SetLastWriteTimeUtc(Path.Combine(dir.Path, RecordingProgressFile.Name), DateTime.UtcNow.AddMinutes(-4));
        Assert.True(RecordingProgressFile.IsStale(dir.Path));
        RecordingProgressFile.Touch(dir.Path);
        Assert.False(RecordingProgressFile.IsStale(dir.Path));

        File.WriteAllText(Path.Combine(dir.Path, RecordingProgressFile.Name), "{\"Summoner\":");
        // Truncated JSON reads as null rather than throwing.
        Assert.Null(RecordingProgressFile.Read(dir.Path));
    }

    [Fact]
    public void KeepsTheTimeOfEmptyPartsAsAGap()
    {
        using var dir = new TempDir();
        var t0 = DateTime.UtcNow.AddMinutes(-1);
        string a = Path.Combine(dir.Path, "capture.mp4"), c = Path.Combine(dir.Path, "capture-3.mp4");
        File.WriteAllText(a, "x");
        File.WriteAllText(c, "x");
        var source = new CaptureSource("lavfi", "testsrc", null);

        // The first part runs 3 s from t0 and the last starts at t0 + 10 s. With capture-2.mp4
        // missing, the whole 10 − 3 = 7 s between them becomes the first part's gap, and the last
        // part has none.
        var recording = new RecordingSupervisor("ffmpeg", dir.Path, 30, source, 720, new EncoderChoice("libx264", []), 0,
            [new(a, t0, 3), new(Path.Combine(dir.Path, "capture-2.mp4"), t0.AddSeconds(5), 4), new(c, t0.AddSeconds(10), 2)]);

        // 2 s after the first part, and the 5 s of the part that left no file.
        Assert.Equal([(a, 7.0), (c, 0.0)], recording.Parts().Select(p => (p.Path, p.GapAfterSeconds)));
    }
}
