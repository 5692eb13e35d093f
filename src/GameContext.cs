/*
 * Immutable records describing the player, the current match and a player's final stats; only the
 * player record maps JSON field names.
 */
using System.Text.Json.Serialization;

namespace BelneLio;

public sealed record SummonerInfo(
    [property: JsonPropertyName("puuid")] string Puuid,
    [property: JsonPropertyName("gameName")] string GameName,
    [property: JsonPropertyName("tagLine")] string TagLine);

public sealed record GameContext(
    SummonerInfo Summoner,
    string RiotMatchId,
    string GameMode)
{
    /// <summary>
    /// Ordinal, case-insensitive, so "tft" also matches; a null mode gives false.
    /// </summary>
    public bool IsTeamfightTactics => string.Equals(
        GameMode,
        "TFT",
        StringComparison.OrdinalIgnoreCase);
}

public sealed record FinalPlayerStats(
    int TeamId,
    int ChampionId,
    bool? Win,
    int? DamageDealt,
    int? GoldEarned,
    int? VisionScore,
    IReadOnlyList<int> Items,
    IReadOnlyList<int> Augments);
