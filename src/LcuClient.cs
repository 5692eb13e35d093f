using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;

namespace BelneLio;

/// <summary>
/// Pulls match metadata off the League client's local API. When the
/// League client (LeagueClientUx.exe) is running it writes a "lockfile"
/// in its install directory with the port and a basic-auth password for
/// that API, and serves the current summoner and current game over plain
/// HTTPS on 127.0.0.1 — which is exactly the match id the recorder names
/// the replay dump with, and is available the instant the loading screen
/// comes up. That makes it a far more reliable source for match id + PUUID
/// than reading the replay's own header attributes, which aren't always
/// there (solo queue). It's also a good enough signal that a game is live
/// to start a recording off it instead of a bare process check.
/// </summary>
public static class LcuClient
{
    /// <summary>
    /// The summoner/game facts the LCU reported, or null if the client
    /// isn't running or isn't cooperating.
    /// </summary>
    public static async Task<GameContext?> TryGetGameContextAsync(string platform)
    {
        // No lockfile or no running client means nothing to ask, so the caller gets null rather
        // than an empty context.
        var connection = TryGetConnection();
        if (connection is null)
            return null;

        var (port, password, protocol) = connection.Value;

        // The client's self-signed cert won't validate against anything,
        // and the API is loopback-only, so just accept it.
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"riot:{password}")));

        var summoner = await GetCurrentSummonerAsync(http, protocol, port);
        if (summoner is null)
            return null;

        var (gameId, gameMode) = await GetCurrentGameAsync(http, protocol, port);

        // Both a missing game and a non-positive id leave the match id null, while the summoner is
        // still returned. Platform "EUW1" with game 1234 gives "EUW1_1234".
        var matchId = gameId is > 0
            ? $"{platform}_{gameId}"
            : null;
        return new GameContext(summoner, matchId, gameMode);
    }

    /// <summary>
    /// Looks the finished match up in the local player's recent match
    /// history and reports the result as seen by that player — "win" or
    /// "loss" — together with the game duration. The match can take a while
    /// to show up after the game ends, so the history is polled a few times
    /// before giving up. Nulls when the client isn't open or the match never
    /// appears.
    /// </summary>
    public static async Task<(string? Result, int? DurationSeconds)> TryGetMatchAsync(string riotMatchId, CancellationToken token)
    {
        if (string.IsNullOrEmpty(riotMatchId))
            return (null, null);
        // The game id is whatever follows the last underscore, so "EUW1_1234" gives 1234. A bare
        // "1234" also parses, since Split then returns the whole string.
        if (!long.TryParse(riotMatchId.Split('_').LastOrDefault(), out var gameId))
            return (null, null);

        var connection = TryGetConnection();
        if (connection is null)
            return (null, null);

        var (port, password, protocol) = connection.Value;
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"riot:{password}")));

        var url = $"{protocol}://127.0.0.1:{port}"
            + "/lol-match-history/v1/products/lol/current-summoner/matches?begIndex=0&endIndex=19";
        // Six reads spaced three seconds apart give the history about fifteen seconds to list the
        // match before the method gives up.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            if (attempt > 0)
            {
                try
                {
                    // Cancellation only ends the method during the wait. A cancelled request lands
                    // in the catch below and the loop carries on.
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                }
                catch (OperationCanceledException)
                {
                    return (null, null);
                }
            }
            try
            {
                using var doc = JsonDocument.Parse(await http.GetStringAsync(url, token));
                // The list is nested as games.games. Any other shape counts as "not there yet" and
                // is retried, not treated as a failure.
                if (!doc.RootElement.TryGetProperty("games", out var outer)
                    || !outer.TryGetProperty("games", out var games)
                    || games.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (var game in games.EnumerateArray())
                {
                    if (!game.TryGetProperty("gameId", out var gid)
                        || !gid.TryGetInt64(out var id)
                        || id != gameId)
                        continue;

                    // A zero or missing duration is reported as null, so the caller never records
                    // a zero-length game.
                    int? duration = game.TryGetProperty("gameDuration", out var dur)
                        && dur.TryGetInt32(out var seconds) && seconds > 0
                            ? seconds
                            : null;
                    // Only the first participant is read. This relies on the current-summoner
                    // history listing just the local player, which the win/loss is meant to
                    // describe.
                    if (!game.TryGetProperty("participants", out var participants)
                        || participants.ValueKind != JsonValueKind.Array
                        || participants.GetArrayLength() == 0)
                        return (null, duration);
                    if (!participants[0].TryGetProperty("stats", out var stats)
                        || !stats.TryGetProperty("win", out var win))
                        return (null, duration);
                    // A win value that is neither true nor false leaves the result null but keeps
                    // the duration.
                    return (win.ValueKind switch
                    {
                        JsonValueKind.True => "win",
                        JsonValueKind.False => "loss",
                        _ => null,
                    }, duration);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the next attempt still runs, so one bad response does not
                // end the polling.
                Logger.Log("[result] match history read failed: " + ex.Message);
            }
        }
        Logger.Log("[result] " + riotMatchId + " never showed up in match history — leaving win/loss unset");
        return (null, null);
    }

    /// <summary>
    /// Full scoreboard for a finished match, read from the client's match
    /// history. Null when there's no connection or the game can't be read.
    /// </summary>
    public static async Task<IReadOnlyList<FinalPlayerStats>?> TryGetFinalStatsAsync(string riotMatchId, CancellationToken token)
    {
        if (string.IsNullOrEmpty(riotMatchId))
            return null;
        if (!long.TryParse(riotMatchId.Split('_').LastOrDefault(), out var gameId))
            return null;

        var connection = TryGetConnection();
        if (connection is null)
            return null;

        var (port, password, protocol) = connection.Value;
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"riot:{password}")));

        try
        {
            using var doc = JsonDocument.Parse(await http.GetStringAsync(
                $"{protocol}://127.0.0.1:{port}/lol-match-history/v1/games/{gameId}", token));
            // An empty list here means the game had no participants array, which is not the same
            // as a failed read, which returns null.
            var stats = ParseFinalStats(doc.RootElement);
            Logger.Log($"[result] {riotMatchId} final stats: {stats.Count} players, " +
                       $"{stats.Count(p => p.DamageDealt is not null)} with damage, " +
                       $"{stats.Count(p => p.Augments.Count > 0)} with augments");
            return stats;
        }
        catch (Exception ex)
        {
            Logger.Log("[result] final stats read failed: " + ex.Message);
            return null;
        }
    }

    // Parses the game's participants into one FinalPlayerStats per player.
    internal static List<FinalPlayerStats> ParseFinalStats(JsonElement game)
    {
        var players = new List<FinalPlayerStats>();
        if (!game.TryGetProperty("participants", out var participants)
            || participants.ValueKind != JsonValueKind.Array)
            return players;

        foreach (var participant in participants.EnumerateArray())
        {
            if (!participant.TryGetProperty("stats", out var stats)
                || stats.ValueKind != JsonValueKind.Object)
                continue;

            // playerAugment1..n, keyed by their number so they come out in order.
            var augments = new SortedDictionary<int, int>();
            // Slots are parsed from the property names. Non-numeric suffixes and zero or
            // non-integer values are dropped, so the list holds only filled augment slots.
            foreach (var prop in stats.EnumerateObject())
                if (prop.Name.StartsWith("playerAugment", StringComparison.Ordinal)
                    && int.TryParse(prop.Name.AsSpan("playerAugment".Length), out var slot)
                    && NullableInt(prop.Value) is int augment
                    && augment > 0)
                    augments[slot] = augment;

            // There are always seven slots, item0 to item6, so positions stay fixed even when some
            // are empty.
            var items = Enumerable.Range(0, 7)
                .Select(slot => NullableInt(stats, $"item{slot}"))
                .ToList();

            var hasWin = stats.TryGetProperty("win", out var win)
                && win.ValueKind is JsonValueKind.True or JsonValueKind.False;

            players.Add(new FinalPlayerStats(
                NullableInt(participant, "teamId") ?? 0,
                NullableInt(participant, "championId") ?? 0,
                hasWin ? win.GetBoolean() : null,
                NullableInt(stats, "totalDamageDealtToChampions"),
                NullableInt(stats, "goldEarned"),
                NullableInt(stats, "visionScore"),
                items.All(id => id is null)
                    ? null
                    : items.Select(id => id ?? 0).ToList(),
                augments.Values.ToList()));
        }
        return players;
    }

    internal static (string Port, string Password, string Protocol)? TryGetConnection()
    {
        // Reading MainModule opens native handles, released with the Process when the lookup ends.
        using var proc = Process.GetProcessesByName("LeagueClientUx").FirstOrDefault();
        if (proc is null)
            return null;

        string? dir;
        // Reading MainModule on another process can throw, for example across bitness or
        // privilege, so that is logged and treated as no client.
        try { dir = Path.GetDirectoryName(proc.MainModule?.FileName); }
        catch (Exception ex) { Logger.Log("[lcu] could not read client install path: " + ex.Message); return null; }
        if (dir is null)
            return null;

        var lockFile = Path.Combine(dir, "lockfile");
        if (!File.Exists(lockFile))
            return null;

        string text;
        try
        {
            // The client holds its own lock on the file while it's running,
            // so open it with sharing rather than File.ReadAllText (which
            // would throw on the sharing violation and look like "no
            // client").
            using var fs = new FileStream(lockFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            text = reader.ReadToEnd();
        }
        catch (Exception ex) { Logger.Log("[lcu] could not read lockfile: " + ex.Message); return null; }

        // Layout: LeagueClientUx:5896:58590:<password>:https
        var parts = text.Split(':');
        // Only fields 2 to 4 are used: port, password and protocol. Field 1 is skipped. Fewer than
        // five fields means a partly written or unexpected file.
        return parts.Length >= 5 ? (parts[2], parts[3], parts[4]) : null;
    }

    private static async Task<SummonerInfo?> GetCurrentSummonerAsync(
        HttpClient http, string protocol, string port)
    {
        try
        {
            var json = await http.GetFromJsonAsync<JsonElement>(
                $"{protocol}://127.0.0.1:{port}/lol-summoner/v1/current-summoner");
            // GetProperty throws when puuid is absent, and the catch turns that into null. An
            // empty puuid is also null, because callers key everything on it.
            var puuid = json.GetProperty("puuid").GetString() ?? "";
            // gameName is tried first, with displayName as the fallback when it is absent.
            var name = json.TryGetProperty("gameName", out var gn)
                ? gn.GetString() ?? ""
                : json.TryGetProperty("displayName", out var dn)
                    ? dn.GetString() ?? ""
                    : "";
            var tag = json.TryGetProperty("tagLine", out var tg)
                ? tg.GetString() ?? ""
                : "";
            return puuid.Length == 0 ? null : new SummonerInfo(puuid, name, tag);
        }
        catch (Exception ex)
        {
            Logger.Log("[lcu] failed to query current summoner: " + ex.Message);
            return null;
        }
    }

    /// <returns>The match id and queue/game mode of the game the
    /// local player is currently in, or nulls if there's no game in
    /// progress.</returns>
    private static async Task<(long? GameId, string? GameMode)> GetCurrentGameAsync(
        HttpClient http, string protocol, string port)
    {
        try
        {
            var session = await http.GetFromJsonAsync<JsonElement>(
                $"{protocol}://127.0.0.1:{port}/lol-gameflow/v1/session");
            if (!session.TryGetProperty("gameData", out var gameData))
                return (null, null);

            // Zero or negative ids count as no game, matching the > 0 check in the caller.
            long? gameId = gameData.TryGetProperty("gameId", out var gid) && gid.TryGetInt64(out var v) && v > 0
                ? v
                : null;

            string? gameMode = null;
            if (gameData.TryGetProperty("queue", out var queue)
                && queue.TryGetProperty("gameMode", out var modeProp))
                gameMode = modeProp.GetString();
            // The map's mode is used only when the queue gives none or an empty one.
            if (string.IsNullOrEmpty(gameMode)
                && session.TryGetProperty("map", out var map)
                && map.TryGetProperty("gameMode", out var mapModeProp))
                gameMode = mapModeProp.GetString();

            return (gameId, gameMode);
        }
        catch (Exception ex)
        {
            Logger.Log("[lcu] could not read the current game: " + ex.Message);
            return (null, null);
        }
    }

    // Reads an integer by property name off an element — or the element
    // itself when name is null — null rather than a guess on anything else.
    internal static int? NullableInt(JsonElement value, string? name = null) =>
        name is not null && !value.TryGetProperty(name, out value) ? null
        : value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var v) ? v
        : null;
}
