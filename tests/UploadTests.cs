/*
 * Runs the uploader against the local upload server process, and the asserts read each video's
 * stored files and JSON from the server's data folder. It covers a full upload with highlight,
 * clips, minimap and champion path, retrying manifests left on disk, per-folder upload tokens,
 * deferred match stats and error reports. Session builds the shared fixture of a finished session
 * folder.
 */
using System.Security.Cryptography;
using Xunit;

namespace BelneLio.Tests;

/// <summary>
/// The server sets a process-wide environment variable for the function URL. These tests therefore
/// share an xUnit collection, which runs them one at a time rather than in parallel.
/// </summary>
[Collection(LocalServices.Name)]
public class UploadTests
{
    private static readonly SummonerInfo Me = new("p-1", "Hide", "KR1");

    /// <summary>A finished session folder: its HLS output, and a highlight with joined clips.</summary>
    private static (string HlsDir, HighlightUpload Highlight) Session(string sessionDir)
    {
        string hls = Path.Combine(sessionDir, "hls");
        string highlight = Path.Combine(sessionDir, "highlight");
        string clips = Path.Combine(sessionDir, "highlight-cuts");
        // Each file holds 3000 random bytes, so a stored copy matches only if it is byte-for-byte
        // the same.
        foreach (var (dir, name) in new[] { (hls, "index.m3u8"), (hls, "index.ts"), (highlight, "h.m3u8"), (clips, "index.ts"), (clips, "index.m3u8") })
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, name), RandomNumberGenerator.GetBytes(3000));
        }

        var clipUploads = new List<HighlightClipUpload>
        {
            new("index.m3u8", "kill", 20, 2, 13, 11, 0, ["Annie"]),
            new("index.m3u8", "death", 60, 1, 53, 11, 11, ["Zed"]),
        };
        // 22 is the highlight length that comes back as clipsDurationSec.
        return (hls, new HighlightUpload(highlight, ["h.m3u8"], 22,
            [new HighlightEvent("kill", 20, 2, ["Annie"]), new HighlightEvent("death", 60, 1)], clips, clipUploads, -3.5));
    }

    [Fact]
    public async Task UploadsAFinishedRecording()
    {
        using var server = new UploadServerProcess();
        using var session = new TempDir();
        var (hls, highlight) = Session(session.Path);
        var track = new ChampionTrack([new ChampionTrackPoint(0, 0.5, 0.4), new ChampionTrackPoint(0.5, null), new ChampionTrackPoint(1, 0.25, 0.5)]);

        // The track's middle point has no position, which shows up in the path bytes below.
        Assert.True(await Uploader.UploadHlsAsync(hls, ["index.m3u8", "index.ts"], Me, null, 95, null, highlight,
            EnvConfig.Load(), new MinimapRect(0.8, 0.7, 0.2, 0.3), track));

        string videoId = Assert.Single(server.VideoIds);
        // Each file must be stored under its kind (full, highlight or clips) with the same bytes.
        foreach (var (kind, dir, name) in new[] { ("full", hls, "index.ts"), ("full", hls, "index.m3u8"), ("highlight", highlight.Dir, "h.m3u8"), ("clips", highlight.ClipsDir, "index.ts") })
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, name)), File.ReadAllBytes(server.Stored(videoId, kind, name)));
        var video = server.Video(videoId);
        Assert.True(video["completed"]!.GetValue<bool>());
        // The session key is the name of the folder that holds hls, not of hls itself.
        Assert.Equal(Path.GetFileName(session.Path), video["sessionKey"]!.GetValue<string>());
        var complete = video["complete"]!;
        Assert.Equal(95, complete["durationSec"]!.GetValue<int>());
        Assert.True(complete["hasHighlight"]!.GetValue<bool>());
        Assert.Equal(22, complete["clipsDurationSec"]!.GetValue<int>());
        Assert.Equal(2, complete["clips"]!.AsArray().Count);
        Assert.Equal("Zed", complete["clips"]![1]!["champions"]![0]!.GetValue<string>());
        Assert.Equal(["kill", "death"], complete["events"]!.AsArray().Select(e => e!["type"]!.GetValue<string>()));
        Assert.Equal(0.3, complete["minimap"]!["h"]!.GetValue<double>());
        // Only whole seconds go into the plain track; the path keeps every sample.
        Assert.Equal(2, complete["championTrack"]!.AsArray().Count);
        // Path bytes scale fractions to 0..254: 0.5 becomes 127, 0.4 gives 101.6 and becomes 102,
        // and 0.25 gives 63.5 and becomes 64. The point without a position is written as 255, 255.
        Assert.Equal(Convert.ToBase64String([127, 102, 255, 255, 64, 127]), complete["championPath"]!["path"]!.GetValue<string>());

        // A video the server already holds complete is not sent again.
        Directory.Delete(Path.GetDirectoryName(server.Stored(videoId, "full", "index.ts"))!, true);
        // The stored full folder was deleted, so a resend would recreate it. The call still
        // succeeds, and the file stays absent.
        Assert.True(await Uploader.UploadHlsAsync(hls, ["index.m3u8", "index.ts"], Me, null, 95, null, highlight, EnvConfig.Load()));
        Assert.False(File.Exists(server.Stored(videoId, "full", "index.ts")));
    }

    [Fact]
    public async Task RetriesWhatWasLeftOnDisk()
    {
        using var server = new UploadServerProcess();
        using var work = new TempDir();
        string ready = Path.Combine(work.Path, "ready");
        var (_, highlight) = Session(ready);
        // Folder names in a manifest are relative to its session folder.
        PendingUploads.Write(ready, new PendingUpload("hls", ["index.m3u8", "index.ts"], Me, null, 95, null,
            "highlight", highlight.Files, 22, highlight.Events, "highlight-cuts", highlight.Clips, new MinimapRect(0.8, 0.7, 0.2, 0.3)));
        // Its HLS folder is gone, so this one fails and is kept for a later try.
        string broken = Path.Combine(work.Path, "broken");
        Session(broken);
        PendingUploads.Write(broken, new PendingUpload("gone", ["index.ts"], Me, null, 95, null, null, [], 0, []));
        // No manifest and untouched for over a week: given up on.
        string stale = Path.Combine(work.Path, "stale");
        Directory.CreateDirectory(stale);
        File.WriteAllText(Path.Combine(stale, "capture.mp4"), "x");
        File.SetLastWriteTimeUtc(Path.Combine(stale, "capture.mp4"), DateTime.UtcNow.AddDays(-8));

        await PendingUploads.RecoverAsync(work.Path, EnvConfig.Load(), CancellationToken.None);

        // Only the failed folder survives. The uploaded folder and the week-old folder without a
        // manifest are both deleted.
        Assert.Equal([broken], Directory.GetDirectories(work.Path));
        var complete = server.Video(Assert.Single(server.VideoIds))["complete"]!;
        Assert.Equal(2, complete["clips"]!.AsArray().Count);
        // The retried upload carries the manifest's clips and minimap to the server.
        Assert.Equal(0.8, complete["minimap"]!["x"]!.GetValue<double>());
    }

    [Fact]
    public async Task KeepsOneUploadTokenPerFolderAndRefusesAForeignOne()
    {
        using var server = new UploadServerProcess();
        using var first = new TempDir();
        using var second = new TempDir();

        var token = UploadAuthorization.LoadOrCreate(first.Path).Token;
        // 64 lowercase hex digits is 32 bytes. The token stays the same for one folder and differs
        // between folders.
        Assert.Matches("^[0-9a-f]{64}$", token);
        Assert.Equal(token, UploadAuthorization.LoadOrCreate(first.Path).Token);
        Assert.NotEqual(token, UploadAuthorization.LoadOrCreate(second.Path).Token);

        // A token file written by someone else can't be read, and nothing is sent without one.
        var (hls, _) = Session(second.Path);
        File.WriteAllBytes(Path.Combine(hls, "upload-authorization.bin"), [1, 2, 3]);
        Assert.Throws<CryptographicException>(() => UploadAuthorization.LoadOrCreate(hls));
        // Once LoadOrCreate throws on the unreadable file, the upload returns false and the server
        // receives no video.
        Assert.False(await Uploader.UploadHlsAsync(hls, ["index.m3u8", "index.ts"], Me, "KR_1", 95, null, null, EnvConfig.Load()));
        Assert.Empty(server.VideoIds);
    }

    [Fact]
    public async Task SendsMatchStatsOnceTheClientIsBack()
    {
        using var server = new UploadServerProcess();
        using var session = new TempDir();
        var (hls, _) = Session(session.Path);
        // The client is not running, so the upload leaves the stats for later.
        Assert.True(await Uploader.UploadHlsAsync(hls, ["index.m3u8", "index.ts"], Me, "KR_1234", 95, null, null, EnvConfig.Load()));
        string videoId = Assert.Single(server.VideoIds);
        Assert.True(PendingMatchStats.HasPending);

        await PendingMatchStats.ResendAsync(EnvConfig.Load(), CancellationToken.None);
        // Resending while the client is still absent keeps the stats pending.
        Assert.True(PendingMatchStats.HasPending);

        using (var client = LeagueClientStandIn.Start())
        {
            client.Serve("lcu/lol-match-history/v1/products/lol/current-summoner/matches",
                """{"games":{"games":[{"gameId":1234,"gameDuration":1800,"participants":[{"stats":{"win":true}}]}]}}""");
            // KR_1234 is matched to gameId 1234 in the served history. The game's win and
            // championId 157 become the stored stats.
            client.Serve("lcu/lol-match-history/v1/games/1234", """{"participants":[{"teamId":100,"championId":157,"stats":{"win":true}}]}""");
            await PendingMatchStats.ResendAsync(EnvConfig.Load(), CancellationToken.None);
        }

        // Once the stats are sent, nothing is left pending.
        Assert.False(PendingMatchStats.HasPending);
        var stats = server.Video(videoId)["matchStats"]!;
        Assert.Equal("win", stats["matchResult"]!.GetValue<string>());
        Assert.Equal(157, stats["finalStats"]![0]!["championId"]!.GetValue<int>());
    }

    [Fact]
    public async Task ReportsErrorsOnlyWithAVideoAndToken()
    {
        using var server = new UploadServerProcess();
        string videoId = await server.RequestVideoAsync("token-1", "s-1");

        // With the token the video was requested under, the error is attached to that video.
        await Uploader.ReportErrorAsync("segment", "segmentation produced no files", Me, "KR_1", videoId, EnvConfig.Load(), "token-1");
        await Uploader.ReportErrorAsync("agent", "no token", Me, "KR_1", videoId, EnvConfig.Load());

        var errors = server.Video(videoId)["errors"]!.AsArray();
        Assert.Equal("segmentation produced no files", Assert.Single(errors)!["message"]!.GetValue<string>());
        // The tokenless report leaves no trace: the video holds a single error and no server-wide
        // errors file is written.
        Assert.False(File.Exists(server.ErrorsPath));
    }
}
