using System;
using System.Collections.Generic;

namespace BelneLio;

/// <summary>
/// One player row from a live poll: names, the original champion name, team, bot flag,
/// score line, slot-indexed item IDs and the optional extra details.
/// </summary>
public sealed record LivePlayer(
    string SummonerName,
    string ChampionName,
    string RawChampionName,
    string Team,
    bool IsBot,
    int Kills, int Deaths, int Assists, int CreepScore,
    IReadOnlyDictionary<int, int> ItemsBySlot,
    double WardScore = 0,
    int Level = 0,
    // Defaults keep callers that don't supply these details compiling unchanged.
    string Position = "",
    string SummonerSpellOne = "",
    string SummonerSpellTwo = "",
    string Keystone = "");

/// <summary>
/// Everything one poll yields: the player rows plus the match context — the mode,
/// the match clock and the event list.
/// </summary>
public sealed record LiveGameSnapshot(
    string GameMode,
    double GameTime,
    IReadOnlyList<LivePlayer> Players,
    IReadOnlyList<LiveEvent> Events,
    int ActiveLevel = 0);

/// <summary>One live poll, timestamped: the snapshot plus the event epoch, how many samples
/// it was derived from and its slack, the optional per-level first-sighting times, and whether
/// the match has ended.</summary>
public sealed record LiveCapture(
    LiveGameSnapshot Snapshot,
    DateTime EventEpochUtc,
    int EpochSamples,
    double EpochSlackSec,
    IReadOnlyDictionary<int, DateTime>? LevelReachedUtc = null,
    bool MatchEnded = false);
