/*
 * Uploads a recorded game's HLS segments, plus optional highlight and clip files, to an HTTP
 * function endpoint, then marks the video finished. UploadHlsAsync drives the flow. It loads an
 * upload token and fetches the match result and final stats, then posts request-video to get a
 * video id. UploadFilesAsync signs file URLs in batches, falling back to one file at a time, and
 * PutFileAsync streams each file to its signed URL, throttled while a game is recording. Function
 * POSTs and storage PUTs go through SendWithRetryAsync, and failures go to ReportErrorAsync. Two
 * static fields, the batch-signing flag and the throttle rate, are shared by all calls.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneLio;

/// <summary>
/// Uploads each game's finished HLS output through the upload Edge Function (Supabase).
/// Flow: request-video creates/finds the videos row and either confirms it is already
/// complete or lets the agent sign and PUT each recording file itself (retried, throttled
/// while a game is being recorded), then a separate complete call marks the video finished
/// and attaches the highlight.
/// </summary>
public static class Uploader
{
    /// <summary>
    /// Used when SUPABASE_FUNCTION_URL is not set; a configured empty value turns uploading off and
    /// keeps error reports local.
    /// </summary>
    const string DefaultFunctionUrl = "https://functions.example/functions/v1/agent-upload";
    // A recording this much shorter than the match's own duration never started with the game.
    const int ShortRecordingSlackSec = 60;
    // Default upload throttle while a game is being recorded (kbps, decimal ×1000). 0 disables throttling.
    const int DefaultInGameKbps = 2000;
    // A configured throttle below this is raised to it.
    const int MinInGameKbps = 500;
    /// <summary>
    /// Total tries per request, including the first, so up to three retries that wait 2, 4 and 8
    /// seconds.
    /// </summary>
    const int MaxAttempts = 4;
    // Signing is asked for in one round trip per this many files rather than one per file.
    const int SignBatchSize = 50;
    // Set once batched signing fails; files are then signed one by one for the rest of this upload.
    static bool _signBatchUnavailable;
    /// <summary>
    /// The throttle callback reads this on each stream read during a PUT, while UploadHlsAsync
    /// writes it at the start of each upload; 0 means unthrottled.
    /// </summary>
    static volatile int _inGameKbps = DefaultInGameKbps;
    // Per-request bound for status POSTs; a PUT gets this plus the time its throttle needs.
    static readonly TimeSpan ActionTimeout = TimeSpan.FromSeconds(100);

    // Requests are bounded by their own cancellation tokens, not by the client.
    static readonly HttpClient StorageHttp = new() { Timeout = Timeout.InfiniteTimeSpan };

    sealed record SignResponse(
        [property: JsonPropertyName("uploadUrl")] string UploadUrl);

    /// <summary>
    /// Completed defaults to false when the reply omits it, so a reply carrying only videoId leads
    /// to a full file upload.
    /// </summary>
    sealed record RequestVideoResponse(
        [property: JsonPropertyName("videoId")] string VideoId,
        [property: JsonPropertyName("completed")] bool Completed = false);

    /// <summary>
    /// One entry of a sign-batch reply; a requested file with no entry here is signed on its own by
    /// UploadFilesAsync.
    /// </summary>
    sealed record SignBatchUrl(
        [property: JsonPropertyName("fileName")] string FileName,
        [property: JsonPropertyName("uploadUrl")] string UploadUrl);

    sealed record SignBatchResponse(
        [property: JsonPropertyName("urls")] List<SignBatchUrl> Urls);

    // reportFailures is false on a re-upload attempt: the first attempt already reported this
    // game's failures, so a retry only logs them.
    public static async Task<bool> UploadHlsAsync(string hlsDir, IReadOnlyList<string> files,
        SummonerInfo summoner, string? riotMatchId, int durationSec,
        LiveGameSnapshot? liveSnapshot, HighlightUpload? highlight, EnvConfig config,
        MinimapRect? minimap = null, ChampionTrack? championTrack = null,
        bool reportFailures = true)
    {
        // Stays null until request-video succeeds, and ReportErrorAsync only logs locally while
        // videoId is null, so earlier failures never reach the server.
        string? videoId = null;
        UploadAuthorization authorization;

        // Every failure inside the upload is routed through here, so a retried upload does not
        // report the same game twice.
        async Task ReportFailure(string stage, string message)
        {
            if (!reportFailures)
            {
                Logger.Log($"[upload] {stage}: {message} — 재시도라 서버에는 다시 보고하지 않음");
                return;
            }
            await ReportErrorAsync(stage, message, summoner, riotMatchId, videoId, config, authorization.Token);
        }

        // Reset per upload so a sign-batch failure in an earlier game does not force per-file
        // signing in this one.
        _signBatchUnavailable = false;
        string functionUrl = config.Get("SUPABASE_FUNCTION_URL", DefaultFunctionUrl);
        if (functionUrl.Length == 0)
        {
            Logger.Log("[upload] SUPABASE_FUNCTION_URL not configured, skipping upload");
            return false;
        }

        // Carries the upload token header on every function call of this upload; each request is
        // bounded by its own token in PostActionAsync.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        try
        {
            // The token lives in or is created in hlsDir; without it no call can be authorised, so
            // the upload stops here.
            authorization = UploadAuthorization.LoadOrCreate(hlsDir);
        }
        catch (Exception e)
        {
            Logger.Log("[upload] could not read or create the upload token (" + e.GetType().Name
                + "); skipping upload");
            return false;
        }
        http.DefaultRequestHeaders.Add("x-upload-token", authorization.Token);
        int configuredKbps = config.GetInt("UPLOAD_IN_GAME_KBPS", DefaultInGameKbps);
        // Worked values: a configured 0 or -5 gives 0 (no throttle), 300 is raised to 500, and
        // 3000 stays 3000.
        _inGameKbps = configuredKbps <= 0 ? 0 : Math.Max(configuredKbps, MinInGameKbps);

        // Fetched before request-video so they can ride along in localStats; the result, the
        // duration and the final stats may each come back null.
        var (matchResult, matchDurationSec) = await LcuClient.TryGetMatchAsync(riotMatchId, CancellationToken.None);
        if (matchResult != null)
        {
            Logger.Log("[result] " + riotMatchId + " = " + matchResult
                + (matchDurationSec.HasValue ? $", {matchDurationSec}s" : ""));
        }
        IReadOnlyList<FinalPlayerStats>? finalStats =
            await LcuClient.TryGetFinalStatsAsync(riotMatchId, CancellationToken.None);

        try
        {
            // Sums the sizes of every uploaded file (full, highlight and clips) through the
            // countBytes callbacks, and is sent as sizeMb.
            long totalBytes = 0;
            using var resp = await PostActionAsync(http, functionUrl, new
            {
                action = "request-video",
                playerPuuid = summoner.Puuid,
                playerGameName = summoner.GameName,
                playerTagLine = summoner.TagLine,
                agentVersion = Updater.CurrentVersion,
                matchId = riotMatchId,
                sessionKey = SessionKeyFor(hlsDir),
                localStats = ToLocalStatsPayload(liveSnapshot, matchResult, matchDurationSec, finalStats),
            }, "request-video");
            if (resp == null)
            {
                await ReportFailure("upload", "request-video failed after retries");
                return false;
            }

            var info = await resp.Content.ReadFromJsonAsync<RequestVideoResponse>();
            if (info?.VideoId == null)
            {
                Logger.Log("[upload] request-video returned no videoId");
                await ReportFailure("upload", "request-video returned no videoId");
                return false;
            }
            videoId = info.VideoId;
            // With a known match but a missing result or missing final stats, the video is queued
            // so the stats can be sent later through SendMatchStatsAsync.
            if (riotMatchId != null && (matchResult == null || finalStats == null))
            {
                PendingMatchStats.Add(riotMatchId, videoId, authorization.Token);
            }
            // The server already holds the finished video, so nothing is uploaded, no complete
            // call is made, and the upload counts as a success.
            if (info.Completed)
            {
                return true;
            }

            int uploaded = await UploadFilesAsync(http, functionUrl, videoId, hlsDir, files, "full",
                b => totalBytes += b);
            // The full video must upload every file; on a partial upload the method returns before
            // the complete call, leaving the video unfinished.
            if (uploaded < files.Count)
            {
                await ReportFailure("upload", $"full video upload stopped at {uploaded}/{files.Count} files");
                return false;
            }

            bool highlightUploaded = false;
            // The highlight is optional: an incomplete highlight only sets hasHighlight false, and
            // the video is still completed.
            if (highlight?.Files is { Count: > 0 })
            {
                int highlightCount = await UploadFilesAsync(http, functionUrl, videoId, highlight.Dir,
                    highlight.Files, "highlight", b => totalBytes += b);
                highlightUploaded = highlightCount == highlight.Files.Count;
                if (!highlightUploaded)
                {
                    Logger.Log("[upload] highlight upload incomplete, completing without it");
                }
            }

            IReadOnlyList<HighlightClipUpload> clips = Array.Empty<HighlightClipUpload>();
            if (highlight?.Clips is { Count: > 0 } && highlight.ClipsDir != null)
            {
                // If a joined index.ts exists, the clips are sent as that stream plus its
                // playlist; otherwise each clip file is uploaded by name.
                bool joinedClips = File.Exists(Path.Combine(highlight.ClipsDir, "index.ts"));
                List<string> clipFiles = joinedClips
                    ? new List<string> { "index.ts", "index.m3u8" }
                    : highlight.Clips.Select(c => c.FileName).ToList();
                int clipsUploaded = await UploadFilesAsync(http, functionUrl, videoId, highlight.ClipsDir,
                    clipFiles, "clips", b => totalBytes += b);
                if (clipsUploaded < clipFiles.Count)
                {
                    Logger.Log($"[upload] {clipsUploaded} of {clipFiles.Count} clip files uploaded");
                }
                // Uploading stops at the first failure, so the first clipsUploaded clips are
                // exactly those on the server. For example, if 5 clips fail at the third, 2 are
                // reported. Joined clips are all or nothing.
                if (!joinedClips)
                {
                    clips = highlight.Clips.Take(clipsUploaded).ToList();
                }
                else if (clipsUploaded != clipFiles.Count)
                {
                    clips = Array.Empty<HighlightClipUpload>();
                }
                else
                {
                    clips = highlight.Clips;
                }
            }

            // For example, 157286400 bytes gives sizeMb 150. Clip durations 4.4 and 5.3 give
            // clipsDurationSec 10. Track points at 12.0 are kept and points at 12.5 are dropped,
            // since only whole-second points are sent.
            using var completeResp = await PostActionAsync(http, functionUrl, new
            {
                action = "complete",
                videoId,
                durationSec,
                sizeMb = Math.Round(totalBytes / 1024d / 1024d, 2),
                hasHighlight = highlightUploaded,
                clipsDurationSec = (int)Math.Round(clips.Sum(c => c.DurationSeconds)),
                minimap = minimap == null ? null : new { x = minimap.X, y = minimap.Y, w = minimap.W, h = minimap.H },
                championTrack = championTrack?.Points
                    .Where(p => p.At == Math.Floor(p.At))
                    .Select(p => new { at = (int)p.At, p.X }),
                championPath = ChampionHealthBarProbe.EncodePath(championTrack),
                gameClockAtStart = highlight?.GameClockAtStart,
                events = highlight?.Events.Select(e => new { e.Type, e.At, e.Multi, e.Champions }),
                clips = clips.Count == 0
                    ? null
                    : clips.Select(c => new
                    {
                        c.FileName, c.Kind, c.At, c.Multi, c.StartSeconds, c.DurationSeconds,
                        c.OffsetInHighlightSeconds, c.Champions,
                    }),
            }, "complete");
            if (completeResp == null)
            {
                await ReportFailure("upload", "complete failed after retries");
                return false;
            }

            Logger.Log($"[upload] done, videoId={videoId}, files={files.Count}, " +
                       $"highlight={(highlightUploaded ? $"{highlight!.Files.Count} files" : "none")}, " +
                       $"clips={clips.Count}");
            // Example: a match of 1800 s with a 1700 s recording gives 1700 < 1740, so a "short"
            // report of 100 s is sent. It is sent even on a re-upload, because it bypasses
            // ReportFailure.
            if (matchDurationSec is int matchSec && durationSec < matchSec - ShortRecordingSlackSec)
            {
                Logger.Log($"[record] the recording is {matchSec - durationSec}s shorter than the match ({durationSec}s of {matchSec}s) — reporting it");
                await ReportErrorAsync("short",
                    $"recording is {matchSec - durationSec}s shorter than the match ({durationSec}s of {matchSec}s)",
                    summoner, riotMatchId, videoId, config, authorization.Token);
            }
            return true;
        }
        catch (Exception e)
        {
            Logger.Log("[upload] error: " + e.Message);
            await ReportFailure("upload", e.ToString());
            return false;
        }
    }

    /// <summary>
    /// Posts one report-error carrying the last 24 KB of the log, without retries and with a
    /// 20-second client. Any exception is logged and swallowed, so reporting never fails the
    /// caller.
    /// </summary>
    public static async Task ReportErrorAsync(string stage, string message, SummonerInfo? summoner, string? riotMatchId,
        string? videoId, EnvConfig config, string? uploadToken = null)
    {
        string functionUrl = config.Get("SUPABASE_FUNCTION_URL", DefaultFunctionUrl);
        // A video id and token are required because the endpoint authorises reports by upload
        // token; without them the report is only logged.
        if (functionUrl.Length == 0 || videoId is null || uploadToken is null)
        {
            Logger.Log($"[report] {stage}: {message} (local only; no upload authorization)");
            return;
        }

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.Add("x-upload-token", uploadToken);
            string tail = Logger.Tail(24 * 1024);
            using HttpResponseMessage resp = await http.PostAsJsonAsync(functionUrl, new
            {
                action = "report-error",
                stage,
                message,
                videoId,
                playerPuuid = summoner?.Puuid,
                playerGameName = summoner?.GameName,
                playerTagLine = summoner?.TagLine,
                matchId = riotMatchId,
                agentVersion = Updater.CurrentVersion,
                log = tail
            });
            Logger.Log(resp.IsSuccessStatusCode
                ? $"[report] {stage} failure reported to the server"
                : $"[report] {stage} failure report rejected: {resp.StatusCode}");
        }
        catch (Exception e)
        {
            Logger.Log($"[report] {stage} failure report failed: {e.Message}");
        }
    }

    // A network error or timeout is retried, as are 408, 429 and 5xx replies — transient
    // server-side states.
    static bool IsTransient(HttpStatusCode code)
    {
        // Example: 503 and 429 are retried, while 404 or 400 fail at once.
        return (int)code >= 500 || code == HttpStatusCode.RequestTimeout || code == HttpStatusCode.TooManyRequests;
    }

    /// <summary>
    /// Calls send afresh on each attempt so each try builds its own content and timeout. A
    /// successful response is returned undisposed and belongs to the caller. Exceptions other than
    /// request failures and cancellations propagate.
    /// </summary>
    static async Task<HttpResponseMessage?> SendWithRetryAsync(Func<Task<HttpResponseMessage>> send, string what)
    {
        for (int attempt = 1; ; attempt++)
        {
            string reason;
            try
            {
                var resp = await send();
                if (resp.IsSuccessStatusCode)
                {
                    return resp;
                }
                // A permanent error, or a transient one on the last attempt, logs the reply body
                // and returns null instead of throwing.
                if (!IsTransient(resp.StatusCode) || attempt >= MaxAttempts)
                {
                    string body = await resp.Content.ReadAsStringAsync();
                    Logger.Log($"[upload] {what} failed: {resp.StatusCode} {body}");
                    resp.Dispose();
                    return null;
                }
                reason = resp.StatusCode.ToString();
                resp.Dispose();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                if (attempt >= MaxAttempts)
                {
                    Logger.Log("[upload] " + what + " failed: " + e.Message);
                    return null;
                }
                reason = e.Message;
            }
            // Backoff doubles per attempt: 2 s after the first, 4 s after the second and 8 s after
            // the third.
            var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
            Logger.Log($"[upload] {what}: {reason} — retrying in {delay.TotalSeconds:N0}s ({attempt}/{MaxAttempts - 1})");
            await Task.Delay(delay);
        }
    }

    /// <summary>
    /// The token source is created inside the lambda so each retry gets the full ActionTimeout.
    /// PostAsJsonAsync buffers the reply body before returning, so disposing the source afterwards
    /// does not cut off reading.
    /// </summary>
    static Task<HttpResponseMessage?> PostActionAsync(HttpClient http, string functionUrl, object payload, string what)
    {
        return SendWithRetryAsync(async () =>
        {
            using var cts = new CancellationTokenSource(ActionTimeout);
            return await http.PostAsJsonAsync<object>(functionUrl, payload, cts.Token);
        }, what);
    }

    /// <summary>
    /// Per-file signing is the fallback when the batch reply lacks a URL; it returns null when the
    /// request fails or the reply has no uploadUrl.
    /// </summary>
    static async Task<string?> SignAsync(HttpClient http, string functionUrl, string videoId, string fileName,
        string kind, long fileSize)
    {
        using var resp = await PostActionAsync(http, functionUrl, new
        {
            action = "sign",
            videoId,
            fileName,
            kind,
            fileSize,
        }, "sign " + fileName);
        if (resp == null)
        {
            return null;
        }
        var sign = await resp.Content.ReadFromJsonAsync<SignResponse>();
        if (sign?.UploadUrl == null)
        {
            Logger.Log("[upload] sign returned no uploadUrl for " + fileName);
            return null;
        }
        return sign.UploadUrl;
    }

    /// <summary>
    /// Uploads files in order and returns how many succeeded, stopping at the first failure, so the
    /// count is always a prefix of the list. Example: 120 files are signed in chunks of 50, 50 and
    /// 20. A missing file makes FileInfo.Length throw, and that exception propagates to the caller.
    /// </summary>
    static async Task<int> UploadFilesAsync(HttpClient http, string functionUrl, string videoId, string dir,
        IReadOnlyList<string> files, string kind, Action<long> countBytes)
    {
        int uploaded = 0;
        for (int offset = 0; offset < files.Count; offset += SignBatchSize)
        {
            List<string> chunk = files.Skip(offset).Take(SignBatchSize).ToList();
            // Sizes are read once per chunk, and the same values are sent for signing and counted
            // into totalBytes.
            Dictionary<string, long> sizes = chunk.ToDictionary(f => f,
                f => new FileInfo(Path.Combine(dir, f)).Length);
            var urls = await SignBatchAsync(http, functionUrl, videoId, kind, chunk, sizes);
            foreach (string fileName in chunk)
            {
                // A name missing from the batch reply, or a null batch result, falls back to
                // signing that one file.
                string? uploadUrl = urls != null && urls.TryGetValue(fileName, out var batchUrl)
                    ? batchUrl
                    : await SignAsync(http, functionUrl, videoId, fileName, kind, sizes[fileName]);
                if (uploadUrl == null ||
                    !await PutFileAsync(uploadUrl, Path.Combine(dir, fileName), ContentTypeFor(fileName)))
                {
                    Logger.Log("[upload] " + kind + " upload failed at " + fileName);
                    return uploaded;
                }
                countBytes(sizes[fileName]);
                uploaded++;
            }
        }
        return uploaded;
    }

    /// <summary>
    /// Returns null when batching is already off or there is nothing to sign. Once a batch request
    /// fails, its reply is empty or it cannot be parsed, the flag stays set for the rest of the
    /// upload.
    /// </summary>
    static async Task<Dictionary<string, string>?> SignBatchAsync(HttpClient http, string functionUrl,
        string videoId, string kind, IReadOnlyList<string> files, IReadOnlyDictionary<string, long> sizes)
    {
        if (_signBatchUnavailable || files.Count == 0)
        {
            return null;
        }
        using var resp = await PostActionAsync(http, functionUrl, new
        {
            action = "sign-batch",
            videoId,
            kind,
            files = files.Select(f => new { fileName = f, fileSize = sizes[f] }),
        }, $"sign-batch x{files.Count}");
        if (resp == null)
        {
            _signBatchUnavailable = true;
            Logger.Log("[upload] sign-batch unavailable, signing files individually for this upload");
            return null;
        }
        try
        {
            var urls = (await resp.Content.ReadFromJsonAsync<SignBatchResponse>())?.Urls;
            if (urls == null || urls.Count == 0)
            {
                _signBatchUnavailable = true;
                return null;
            }
            // Entries without a name or URL are dropped; a duplicate file name makes ToDictionary
            // throw, which the catch below turns into disabling batching.
            return urls.Where(u => u.FileName != null && u.UploadUrl != null)
                .ToDictionary(u => u.FileName, u => u.UploadUrl);
        }
        catch (Exception e)
        {
            _signBatchUnavailable = true;
            Logger.Log("[upload] could not read the sign-batch reply: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Opens a new file stream on every attempt, because a stream read by a failed try cannot be
    /// sent again. The throttle callback checks AgentState.Recording on each read, so throttling
    /// can start or stop mid-file.
    /// </summary>
    static async Task<bool> PutFileAsync(string uploadUrl, string filePath, string contentType)
    {
        using var resp = await SendWithRetryAsync(async () =>
        {
            var fileInfo = new FileInfo(filePath);
            var content = new StreamContent(new ThrottledReadStream(File.OpenRead(filePath),
                () => AgentState.Recording ? _inGameKbps : 0));
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            content.Headers.ContentLength = fileInfo.Length;
            using var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = content };
            request.Headers.Add("x-amz-acl", "private");
            // Extra time the transfer may need at the throttle rate, added whether or not
            // recording is active. Example: 10,000,000 bytes at 2000 kbps takes 80,000,000 /
            // 2,000,000 = 40 s, so the timeout becomes 140 s.
            double throttleSec = _inGameKbps > 0 ? fileInfo.Length * 8d / (_inGameKbps * 1000d) : 0d;
            using var cts = new CancellationTokenSource(ActionTimeout + TimeSpan.FromSeconds(throttleSec));
            return await StorageHttp.SendAsync(request, cts.Token);
        }, "PUT " + Path.GetFileName(filePath));
        return resp != null;
    }

    /// <summary>
    /// Returns null when no live snapshot was captured; otherwise it bundles the snapshot's players
    /// and events with the fetched result, duration and final stats.
    /// </summary>
    static object? ToLocalStatsPayload(LiveGameSnapshot? snapshot, string? matchResult, int? matchDurationSec,
        IReadOnlyList<FinalPlayerStats>? finalStats)
    {
        if (snapshot == null)
        {
            return null;
        }
        return new
        {
            snapshot.GameMode,
            matchResult,
            matchDurationSec,
            finalStats = FinalStatsPayload(finalStats),
            players = snapshot.Players.Select(p => new
            {
                p.SummonerName,
                p.ChampionName,
                p.RawChampionName,
                p.Team,
                p.IsBot,
                p.Kills,
                p.Deaths,
                p.Assists,
                p.CreepScore,
                items = p.ItemsBySlot.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
                p.WardScore,
                p.Level,
                p.Position,
                p.SummonerSpellOne,
                p.SummonerSpellTwo,
                p.Keystone,
            }),
            events = snapshot.Events.Select(e => new
            {
                e.EventName,
                e.EventTime,
                e.KillerName,
                e.VictimName,
                e.Assisters,
            }),
        };
    }

    /// <summary>
    /// Null passes through so the payload carries finalStats as null rather than an empty list.
    /// </summary>
    static object? FinalStatsPayload(IReadOnlyList<FinalPlayerStats>? finalStats)
    {
        if (finalStats == null)
        {
            return null;
        }
        return finalStats.Select(p => new
        {
            p.TeamId,
            p.ChampionId,
            p.Win,
            p.DamageDealt,
            p.GoldEarned,
            p.VisionScore,
            p.Items,
            p.Augments,
        });
    }

    // null means the stats could not be delivered yet and are worth sending again later.
    public static async Task<bool?> SendMatchStatsAsync(string videoId, string uploadToken, string? matchResult,
        int? matchDurationSec, IReadOnlyList<FinalPlayerStats>? finalStats, EnvConfig config)
    {
        string functionUrl = config.Get("SUPABASE_FUNCTION_URL", DefaultFunctionUrl);
        if (functionUrl.Length == 0)
        {
            return null;
        }
        try
        {
            using var http = new HttpClient { Timeout = ActionTimeout };
            http.DefaultRequestHeaders.Add("x-upload-token", uploadToken);
            using var resp = await http.PostAsJsonAsync(functionUrl, new
            {
                action = "match-stats",
                videoId,
                stats = new
                {
                    matchResult,
                    matchDurationSec,
                    finalStats = FinalStatsPayload(finalStats),
                },
            });
            if (resp.IsSuccessStatusCode)
            {
                return true;
            }
            string body = await resp.Content.ReadAsStringAsync();
            Logger.Log($"[result] match-stats failed: {resp.StatusCode} {body}");
            return IsTransient(resp.StatusCode) ? null : false;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Logger.Log("[result] match-stats failed: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Example: an hlsDir of rec/game42/hls gives the session key game42; a directory with no
    /// parent gives an empty key.
    /// </summary>
    static string SessionKeyFor(string hlsDir)
    {
        // The session is named after the folder that holds the game's HLS directory.
        return Path.GetFileName(Path.GetDirectoryName(hlsDir)) ?? "";
    }

    /// <summary>
    /// Suffixes are matched case-sensitively, so a file ending in .TS is sent as
    /// application/octet-stream.
    /// </summary>
    static string ContentTypeFor(string fileName)
    {
        if (fileName.EndsWith(".m3u8"))
        {
            return "application/vnd.apple.mpegurl";
        }
        if (fileName.EndsWith(".ts"))
        {
            return "video/mp2t";
        }
        if (fileName.EndsWith(".mp4"))
        {
            return "video/mp4";
        }
        return "application/octet-stream";
    }
}
