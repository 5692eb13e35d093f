using System.Text.Json;

namespace BelneLio;

/// <summary>
/// A finished match's final stats that could not be sent while the match client wasn't
/// reachable. <see cref="PendingMatchStats"/> keeps them until the agent runs again and the
/// match client answers.
/// </summary>
public sealed record PendingMatchStat(string RiotMatchId, string VideoId, string Token, DateTime AddedUtc);

/// <summary>
/// Entries live in one JSON file under local application data and are read and rewritten whole on
/// every call.
/// </summary>
public static class PendingMatchStats
{
    // a late answer stays useful for a while after the match, but not forever: entries older
    // than this are dropped on the next pass rather than kept hoping for a client that never opens.
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(7);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string FilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelneLio", "pending-match-stats.json");

    /// <summary>
    /// True whenever the file exists, because Write deletes it rather than leaving an empty list.
    /// </summary>
    public static bool HasPending => File.Exists(FilePath());

    /// <summary>
    /// Remember one finished match's final stats for a later attempt.
    /// Parameters: the match id, the video id and the sign-in token the stats would have been
    /// sent with, one entry per video id.
    /// </summary>
    public static void Add(string riotMatchId, string videoId, string token)
    {
        var pending = Read();
        // Duplicates are keyed on the video id only, so a second call for the same video keeps the
        // first token and time.
        if (pending.Any(p => p.VideoId == videoId))
            return;
        pending.Add(new PendingMatchStat(riotMatchId, videoId, token, DateTime.UtcNow));
        Write(pending);
        Logger.Log($"[result] {riotMatchId}: match history unread, will send it once the client is back");
    }

    /// <summary>
    /// One pass over the pending entries, only touches the client when something is actually
    /// pending. Sends each entry whose result or final stats can now be read, drops an entry
    /// the server answered and one that is too old, keeps the rest for the next pass.
    /// </summary>
    public static async Task ResendAsync(EnvConfig config, CancellationToken token)
    {
        var pending = Read();
        if (pending.Count == 0)
            return;
        var keep = new List<PendingMatchStat>();
        foreach (var item in pending)
        {
            if (DateTime.UtcNow - item.AddedUtc > KeepFor)
            {
                Logger.Log($"[result] {item.RiotMatchId}: giving up on the match history after {KeepFor.TotalDays:N0} days");
                continue;
            }
            // Once cancelled or with no client connection, the remaining entries are still checked
            // for age but kept untouched, so a pass never loses one it didn't try.
            if (token.IsCancellationRequested || LcuClient.TryGetConnection() is null)
            {
                keep.Add(item);
                continue;
            }
            var (result, durationSec) = await LcuClient.TryGetMatchAsync(item.RiotMatchId, token);
            var finalStats = await LcuClient.TryGetFinalStatsAsync(item.RiotMatchId, token);
            // Either part alone is enough to send; only when both are unreadable does the entry
            // wait for the next pass.
            if (result is null && finalStats is null)
            {
                keep.Add(item);
                continue;
            }
            var sent = await Uploader.SendMatchStatsAsync(item.VideoId, item.Token, result, durationSec, finalStats, config);
            // A null answer means the send didn't get through, so the entry is retried; true or
            // false both mean the server answered and the entry is dropped.
            if (sent is null)
            {
                keep.Add(item);
                continue;
            }
            Logger.Log(sent.Value
                ? $"[result] {item.RiotMatchId}: match history sent late ({result ?? "result from the game record"})"
                : $"[result] {item.RiotMatchId}: the server refused the late match history, dropping it");
        }
        // Writing only the kept list removes every entry that was sent, refused or too old, and an
        // empty list deletes the file, so HasPending turns false.
        Write(keep);
    }

    private static List<PendingMatchStat> Read()
    {
        try
        {
            var path = FilePath();
            if (!File.Exists(path)) return new List<PendingMatchStat>();
            // A file holding JSON null reads as an empty list; any read or parse failure is logged
            // and also treated as empty, so the next Write replaces it.
            return JsonSerializer.Deserialize<List<PendingMatchStat>>(File.ReadAllText(path)) ?? new List<PendingMatchStat>();
        }
        catch (Exception e)
        {
            Logger.Log($"[result] could not read the unsent match histories: {e.Message}");
            return new List<PendingMatchStat>();
        }
    }

    private static void Write(List<PendingMatchStat> pending)
    {
        try
        {
            var path = FilePath();
            if (pending.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(pending, Json));
        }
        catch (Exception e)
        {
            Logger.Log($"[result] could not write the unsent match histories: {e.Message}");
        }
    }
}
