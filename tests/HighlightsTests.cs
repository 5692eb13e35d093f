/*
 * Checks how highlight clips are planned from live-game events and cut from a recording, on a
 * fixed five-player roster where the player is "Hide#KR1" on Yasuo and Bot1, Bot2 and Bot3 play
 * Annie, Zed and Lux. Plan is checked on its clip bounds, ranks, kill counts, champions and event
 * feed. BuildHighlightsAsync is run on a generated 20 s test video and checked on the joined file
 * and its HLS playlist.
 */
using Xunit;

namespace BelneLio.Tests;

public class HighlightsTests
{
    private static readonly SummonerInfo Me = new("p-1", "Hide", "KR1");

    private static LiveEvent Kill(double at, string killer, string victim, params string[] assisters) =>
        new("ChampionKill", at, killer, victim, assisters);

    /// <summary>
    /// Only names and champions differ between players; the Champions assertions below match these
    /// by the event's victim or killer name, so Bot1 gives Annie.
    /// </summary>
    private static LiveGameSnapshot Game(string mode, params LiveEvent[] events)
    {
        var players = new (string Name, string Champion)[] { ("Hide#KR1", "Yasuo"), ("Ally", "Lee Sin"), ("Bot1", "Annie"), ("Bot2", "Zed"), ("Bot3", "Lux") }
            .Select(p => new LivePlayer(p.Name, p.Champion, "", "", false, 0, 0, 0, 0, new Dictionary<int, int>())).ToList();
        return new LiveGameSnapshot(mode, 0, players, events);
    }

    [Fact]
    public async Task CutsTheHighlightsOfARecording()
    {
        using var dir = new TempDir();
        string video = Media.Video(Path.Combine(dir.Path, "capture.mp4"), "testsrc=size=320x240:rate=30:duration=20");
        var epoch = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The video starts 100 s into the match's event clock.
        var live = new LiveCapture(Game("CLASSIC", Kill(104, "Hide", "Bot1"), Kill(114, "Bot2", "Hide#KR1")), epoch, 3, 0.5);

        // The kill at 104 falls 4 s into the video and the death at 114 at 14 s. The asserted
        // starts 2 and 12, offsets 0 and 4 and total 8 mean each clip runs 4 s, starting 2 s
        // before its event.
        var highlight = await Program.BuildHighlightsAsync("ffmpeg", video, dir.Path, live, epoch.AddSeconds(100), 20, Me, 0, 2, 2, 30);

        Assert.NotNull(highlight);
        Assert.Equal(["kill", "death"], highlight.Clips.Select(c => c.Kind));
        Assert.Equal([0, 4], highlight.Clips.Select(c => c.OffsetInHighlightSeconds));
        Assert.Equal([2, 12], highlight.Clips.Select(c => c.StartSeconds));
        Assert.Equal(8, highlight.DurationSec);
        Assert.Equal(Path.Combine(dir.Path, "highlight-cuts"), highlight.ClipsDir);
        // One joined file, each clip a byte range of it, back to back.
        string[] playlist = File.ReadAllLines(Path.Combine(highlight.ClipsDir!, "index.m3u8"));
        // Each tag reads length@offset, as HLS writes byte ranges, so after the split [0] is the
        // length and [1] the offset.
        var ranges = playlist.Where(l => l.StartsWith("#EXT-X-BYTERANGE:")).Select(l => l["#EXT-X-BYTERANGE:".Length..].Split('@')).ToList();
        Assert.Equal(2, ranges.Count);
        // The second range starts where the first ends, so the clips sit back to back.
        Assert.Equal(long.Parse(ranges[0][0]), long.Parse(ranges[1][1]));
        // The last range ends at the end of index.ts, so the file holds nothing past the clips.
        Assert.Equal(new FileInfo(Path.Combine(highlight.ClipsDir!, "index.ts")).Length, long.Parse(ranges[1][0]) + long.Parse(ranges[1][1]));
        Assert.Contains("#EXT-X-DISCONTINUITY", playlist);
        Assert.Equal("#EXT-X-ENDLIST", playlist[^1]);
        // No clip_* files are left beside the joined file.
        Assert.Empty(Directory.GetFiles(highlight.ClipsDir!, "clip_*"));

        // With no event seen between two polls, nothing can be placed in the video.
        Assert.Null(await Program.BuildHighlightsAsync("ffmpeg", video, dir.Path, live with { EpochSamples = 0 },
            epoch.AddSeconds(100), 20, Me, 0, 2, 2, 30));
    }

    [Fact]
    public void PlansClustersChainsDeathsAssistsAndTheFeed()
    {
        var game = Game("KIWI",
            Kill(150, "Hide", "Bot1"), Kill(158, "Hide#KR1", "Bot2"), Kill(167, "hide", "Bot3"),
            // 18 s later: a new cluster, chained into the first because it starts within 10 s of its end.
            Kill(185, "Hide", "Bot1", "Ally"),
            new LiveEvent("DragonKill", 200, "Ally", "Dragon", []),
            Kill(250, "Bot2", "Hide"),
            Kill(260, "Ally", "Bot3", "Hide"),
            // Before and after the video.
            Kill(50, "Hide", "Bot1"), Kill(500, "Bot1", "Hide"));

        // Against the video start of 100, the kills fall at 50, 58, 67 and 85 s; the asserted
        // bounds 45 and 89 are 5 s before the first and 4 s after the last. The death at 250 and
        // the assist at 260 give 145–154 and 155–164 the same way. "Hide", "Hide#KR1" and "hide"
        // all count as the player. The level-up at 130 shows at 30, while the level at 600 and the
        // kills at 50 and 500 are left out.
        var plan = Highlights.Plan(game, "Hide", "KR1", 100, 300, 0, 5, 4, new Dictionary<int, double> { [7] = 130, [11] = 600 });

        // The chained clip ranks 3 and counts 3 kills though four kills lie in it; the death ranks
        // 0 with no kills, and the assist ranks -1 with one kill.
        Assert.Equal(
            [("kill", 45.0, 89.0, 3, 3), ("death", 145, 154, 0, 0), ("assist", 155, 164, -1, 1)],
            plan.Clips.Select(c => (c.Kind, c.StartSeconds, c.EndSeconds, c.Rank, c.Kills)));
        // Champions lists each victim in order, the chained kill's Bot1 adding Annie again; for
        // the death it is the killer Bot2's Zed.
        Assert.Equal(["Annie", "Zed", "Lux", "Annie"], plan.Clips[0].Champions);
        Assert.Equal(["Zed"], plan.Clips[1].Champions);
        // Multi is 3 for each kill of the triple and 1 for the later kill, the dragon, the death
        // and the assist.
        Assert.Equal(
            [("level", 30.0, 7), ("kill", 50, 3), ("kill", 58, 3), ("kill", 67, 3), ("kill", 85, 1), ("dragon", 100, 1), ("death", 150, 1), ("assist", 160, 1)],
            plan.Events.Select(e => (e.Type, e.At, e.Multi)));
        Assert.Equal("트리플킬", Highlights.Describe(plan.Clips[0]));
    }

    [Fact]
    public void CapsByRankAndMergesOverlapsWithinATrack()
    {
        var game = Game("CLASSIC",
            Kill(150, "Hide", "Bot1"), Kill(155, "Hide", "Bot2"),
            Kill(200, "Hide", "Bot3"), Kill(203, "Bot2", "Hide"),
            Kill(240, "Ally", "Bot1", "Hide"));

        // Highest ranks first: the double kill, then the solo kill; the assist is cut.
        var capped = Highlights.Plan(game, "Hide", "KR1", 100, 300, 2, 5, 4);
        // The 2 in the cap position keeps two clips; with 0 below, all three clips stay.
        Assert.Equal([("kill", 2), ("kill", 1)], capped.Clips.Select(c => (c.Kind, c.Rank)));

        // A death overlapping a kill joins its clip without adding kills; assists stay apart.
        var plan = Highlights.Plan(game, "Hide", "KR1", 100, 300, 0, 5, 4);
        // The kill at 200 and the death at 203 sit at 100 and 103 s, giving 95–104 and 98–107;
        // they overlap and merge to 95–107 with one kill, while the assist at 140 keeps its own
        // 135–144.
        Assert.Equal([("kill", 95.0, 107.0, 1), ("assist", 135, 144, 1)],
            plan.Clips.Skip(1).Select(c => (c.Kind, c.StartSeconds, c.EndSeconds, c.Kills)));
        // The merged clip names only the kill's victim, Lux, not the death's killer.
        Assert.Equal(["Lux"], plan.Clips[1].Champions);
        // A missing game gives an empty plan rather than an error.
        Assert.Empty(Highlights.Plan(null, "Hide", "KR1", 100, 300, 0, 5, 4).Clips);
    }
}
