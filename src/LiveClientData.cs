/*
 * Fetches one JSON document from the game client's local allgamedata endpoint and flattens it into
 * a LiveGameSnapshot of game mode, clock, per-player stats and the event list. Each field is read
 * defensively: a missing or mistyped property falls back to zero, an empty string or null. The
 * GetInt, GetDouble and GetNestedName helpers do the same for sub-objects that may be absent. Any
 * exception from the request or from parsing turns the whole call into null. The first event of
 * each name is also logged once per process, through a set that is shared and locked.
 */
using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json;

namespace BelneLio;

/// <summary>
/// Polls the game client's local Live Client Data API (https://127.0.0.1:2999/liveclientdata/
/// allgamedata, self-signed cert) while a match is running. It reports the game mode and
/// clock, the actual player list and the event feed.
/// </summary>
public static class LiveClientData
{
    /// <summary>
    /// The short timeout makes a poll with no client listening fail within about three seconds, so
    /// the method returns null instead of hanging.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (request, _, _, errors) =>
            errors == SslPolicyErrors.None || request.RequestUri is { IsLoopback: true },
    })
    { Timeout = TimeSpan.FromSeconds(3) };

    /// One shape dump per event name: the first event of each name gets its raw
    /// JSON logged once instead of per event.
    private static readonly HashSet<string> LoggedEventShapes = new();

    public static async Task<LiveGameSnapshot?> TryGetSnapshotAsync()
    {
        // Connection failures, timeouts and malformed JSON all land in the catch below. So do the
        // strict reads further down, such as id.GetInt32() on a non-integer or ib.GetBoolean() on
        // a non-boolean, and any one of these discards the entire snapshot.
        try
        {
            var doc = await Http.GetFromJsonAsync<JsonElement>(
                "https://127.0.0.1:2999/liveclientdata/allgamedata");

            // A missing gameData or gameMode yields "UNKNOWN"; gameData is then default, so the
            // next check on ValueKind keeps gameTime from being read off it.
            var mode = doc.TryGetProperty("gameData", out var gameData) &&
                       gameData.TryGetProperty("gameMode", out var m) ? m.GetString() ?? "UNKNOWN" : "UNKNOWN";
            var time = gameData.ValueKind == JsonValueKind.Object &&
                       gameData.TryGetProperty("gameTime", out var gt) && gt.TryGetDouble(out var g)
                ? g : 0.0;

            var players = new List<LivePlayer>();
            if (doc.TryGetProperty("allPlayers", out var ap) && ap.ValueKind == JsonValueKind.Array)
            {
                foreach (var player in ap.EnumerateArray())
                {
                    // items[] lists each equipped slot; slots 0-6 are kept.
                    var items = new Dictionary<int, int>();
                    // Slots outside 0–6 are dropped, and a repeated slot keeps its last entry: two
                    // items both with slot 3 leave only the second in the dictionary.
                    if (player.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
                        foreach (var it in itemsEl.EnumerateArray())
                            if (it.TryGetProperty("slot", out var slot) && it.TryGetProperty("itemID", out var id) &&
                                slot.TryGetInt32(out var s) && s is >= 0 and <= 6)
                                items[s] = id.GetInt32();
                    // A missing sub-object becomes default(JsonElement), whose ValueKind is
                    // Undefined. The helpers check that kind, so such a player gets zero stats and
                    // empty spell and rune names instead of an exception.
                    var scores = player.TryGetProperty("scores", out var scoresEl) ? scoresEl : default;
                    var spells = player.TryGetProperty("summonerSpells", out var spellsEl) ? spellsEl : default;
                    var runes = player.TryGetProperty("runes", out var runesEl) ? runesEl : default;
                    players.Add(new LivePlayer(
                        SummonerName: player.TryGetProperty("summonerName", out var sn) ? sn.GetString() ?? "" : "",
                        ChampionName: player.TryGetProperty("championName", out var cn) ? cn.GetString() ?? "" : "",
                        RawChampionName: player.TryGetProperty("rawChampionName", out var rcn) ? rcn.GetString() ?? "" : "",
                        Team: player.TryGetProperty("team", out var tm) ? tm.GetString() ?? "" : "",
                        IsBot: player.TryGetProperty("isBot", out var ib) && ib.GetBoolean(),
                        Kills: GetInt(scores, "kills"),
                        Deaths: GetInt(scores, "deaths"),
                        Assists: GetInt(scores, "assists"),
                        CreepScore: GetInt(scores, "creepScore"),
                        ItemsBySlot: items,
                        WardScore: GetDouble(scores, "wardScore"),
                        Level: player.TryGetProperty("level", out var lvl) && lvl.TryGetInt32(out var l) ? l : 0,
                        Position: player.TryGetProperty("position", out var pos) ? pos.GetString() ?? "" : "",
                        SummonerSpellOne: GetNestedName(spells, "summonerSpellOne"),
                        SummonerSpellTwo: GetNestedName(spells, "summonerSpellTwo"),
                        Keystone: GetNestedName(runes, "keystone")));
                }
            }

            var events = new List<LiveEvent>();
            if (doc.TryGetProperty("events", out var evs) &&
                evs.TryGetProperty("Events", out var evList) && evList.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in evList.EnumerateArray())
                {
                    // Called for every event on every poll; the shared set reduces this to one log
                    // line per event name for the life of the process.
                    LogEventShapeOnce(e);
                    var assisters = new List<string>();
                    // JSON null entries are skipped; a non-string entry makes GetString throw, and
                    // the snapshot becomes null.
                    if (e.TryGetProperty("Assisters", out var a) && a.ValueKind == JsonValueKind.Array)
                        foreach (var name in a.EnumerateArray())
                            if (name.GetString() is { } s) assisters.Add(s);
                    events.Add(new LiveEvent(
                        EventName: e.TryGetProperty("EventName", out var en) ? en.GetString() ?? "" : "",
                        EventTime: e.TryGetProperty("EventTime", out var et) && et.TryGetDouble(out var t) ? t : 0,
                        KillerName: e.TryGetProperty("KillerName", out var kn) ? kn.GetString() : null,
                        VictimName: e.TryGetProperty("VictimName", out var vn) ? vn.GetString() : null,
                        Assisters: assisters));
                }
            }

            // The level is 0 when activePlayer is missing, is not an object, or has no integer
            // level.
            var activePlayerLevel = doc.TryGetProperty("activePlayer", out var ply) && ply.ValueKind == JsonValueKind.Object &&
                                    ply.TryGetProperty("level", out var apl) && apl.TryGetInt32(out var aplv) ? aplv : 0;
            return new LiveGameSnapshot(mode, time, players, events, activePlayerLevel);
        }
        catch
        {
            return null; // not in game
        }
    }

    /// <summary>
    /// The ValueKind check comes first because TryGetProperty throws on anything that is not an
    /// object, including a default element.
    /// </summary>
    private static int GetInt(JsonElement obj, string prop) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(prop, out var el) && el.TryGetInt32(out var i) ? i : 0;

    private static double GetDouble(JsonElement obj, string prop) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(prop, out var el) && el.TryGetDouble(out var d) ? d : 0;

    /// <summary>
    /// Returns an empty string unless both the outer and the nested value are objects and
    /// displayName is present.
    /// </summary>
    private static string GetNestedName(JsonElement obj, string prop) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(prop, out var nested) && nested.ValueKind == JsonValueKind.Object &&
        nested.TryGetProperty("displayName", out var name) ? name.GetString() ?? "" : "";

    /// <summary>
    /// The lock guards the HashSet, because overlapping polls could call this at the same time; the
    /// log write happens outside the lock.
    /// </summary>
    private static void LogEventShapeOnce(JsonElement e)
    {
        var name = e.TryGetProperty("EventName", out var en) ? en.GetString() ?? "" : "";
        // Events with no name are never recorded, so they are not kept in the set either.
        if (name.Length == 0) return;
        lock (LoggedEventShapes)
            if (!LoggedEventShapes.Add(name)) return;
        try { Logger.Log($"[live] event shape {name}: {e.GetRawText()}"); } catch { }
    }
}
