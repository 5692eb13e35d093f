/*
 * Checks the frame probes on synthetic footage. The minimap finder runs on a grey 1280x720 frame
 * with and without a white-bordered square. The health-bar follower runs on a moving green bar
 * with a blue bar under it. The last test covers the byte encoding of a champion track.
 */
using Xunit;

namespace BelneLio.Tests;

public class ProbeTests
{
    [Fact]
    public async Task FindsTheBorderedMinimap()
    {
        using var dir = new TempDir();
        // Terrain-like noise, and a bordered square flush with the bottom-right corner.
        string video = Media.Video(Path.Combine(dir.Path, "game.mp4"),
            "color=c=0x303030:size=1280x720:rate=1:duration=150,drawbox=x=1000:y=440:w=280:h=280:color=white:t=3", rate: 1);

        // The box spans x 1000 to 1280 and y 440 to 720 with a 3 px border. The ±0.005 tolerance,
        // about 6 px across and 3.6 px down, lets the measured edges differ slightly from the
        // drawn ones.
        var minimap = await MinimapProbe.MeasureAsync("ffmpeg", video, 150);

        Assert.NotNull(minimap);
        Assert.Equal(999 / 1280.0, minimap.X, 0.005);
        Assert.Equal(439 / 720.0, minimap.Y, 0.005);
        Assert.Equal(281 / 1280.0, minimap.W, 0.005);
        Assert.Equal(278 / 720.0, minimap.H, 0.005);
    }

    [Fact]
    public async Task SeesNoMinimapWithoutItsBorder()
    {
        using var dir = new TempDir();
        string video = Media.Video(Path.Combine(dir.Path, "game.mp4"), "color=c=0x303030:size=1280x720:rate=1:duration=150", rate: 1);

        Assert.Null(await MinimapProbe.MeasureAsync("ffmpeg", video, 150));
    }

    [Fact]
    public async Task FollowsTheChampionsHealthBar()
    {
        using var dir = new TempDir();
        // A green health bar, 40x4, with a mana bar under it in a dark frame, moving right 40 px a second.
        string video = Media.Video(Path.Combine(dir.Path, "game.mp4"),
            "color=c=black:size=640x360:rate=10:duration=8[bg];" +
            "color=c=black:size=40x8:rate=10,drawbox=0:0:40:4:0x28C828:fill,drawbox=0:6:40:2:0x2850C8:fill[bar];" +
            "[bg][bar]overlay=x='260+40*floor(t)':y=150:shortest=1[out0]", rate: 10);

        var track = await ChampionHealthBarProbe.MeasureAsync("ffmpeg", video, 8, null);

        Assert.NotNull(track);
        // The track has 16 points over 8 s. Each X is the bar's centre, 260 + 40·floor(t) + 20
        // over 640, so at t = 3.5 it is 400/640 = 0.625. Y is 151.5/360, the middle of green rows
        // 150 to 153.
        Assert.Equal(16, track.Points.Count);
        foreach (var point in track.Points)
        {
            Assert.Equal((260 + 40 * Math.Floor(point.At) + 20) / 640, point.X!.Value, 0.01);
            Assert.Equal(151.5 / 360, point.Y!.Value, 0.01);
            Assert.Null(point.Enemies);
        }
    }

    [Fact]
    public void EncodesTheTrackAsBytePairsAndEnemyBoxes()
    {
        var track = new ChampionTrack([
            new ChampionTrackPoint(0, 0.5, 1.5, new EnemyCluster(0.25, 0.5, 0, 1)),
            new ChampionTrackPoint(0.5, 0.5),
        ]);

        var encoded = System.Text.Json.JsonSerializer.SerializeToElement(ChampionHealthBarProbe.EncodePath(track));

        Assert.Equal(2, encoded.GetProperty("version").GetInt32());
        // Out-of-range fractions are clamped; 255 marks "not found".
        Assert.Equal([127, 254, 255, 255], Convert.FromBase64String(encoded.GetProperty("path").GetString()!));
        // Fractions map onto 0..254: 0.5 becomes 127, 1.5 is clamped to 1 and becomes 254, and
        // 0.25 gives 63.5, which rounds to 64. The second point lacks Y, so both its path bytes
        // are 255 although X is set. Having no cluster, it also gets four 255s.
        Assert.Equal([64, 127, 0, 254, 255, 255, 255, 255], Convert.FromBase64String(encoded.GetProperty("enemies").GetString()!));
        // A track of one point, or no track at all, encodes to null.
        Assert.Null(ChampionHealthBarProbe.EncodePath(new ChampionTrack([new ChampionTrackPoint(0, 0.5)])));
        Assert.Null(ChampionHealthBarProbe.EncodePath(null));
    }
}
