using System.Collections.Generic;

namespace BelneLio;

/// <summary>
/// One active recording session, persisted so the agent can recover it across a
/// crash or restart while the same match is still running. Only ever present while
/// a match is being recorded: it is written once the recorder is live and deleted
/// the moment the match ends or is abandoned, so no stale marker means no recording
/// in progress.
/// </summary>
public sealed record RecordingProgress(
    SummonerInfo Summoner,
    string RiotMatchId,
    // When the first video part starts. Every later part syncs to this instant so
    // all parts (and the audio/timeline stamps) share one clock across a crash
    // restart, instead of being re-anchored at each resume.
    DateTime VideoStartedAtUtc,
    DateTime AudioStartedAtUtc,
    bool AudioAvailable,
    // The scoreboard the first anchor part captured. A recovery part adopts
    // Snapshot.Scoreboard when REST comes back empty. Optional and last, so
    // marker files written before this field still read.
    LiveGameSnapshot? Snapshot = null,
    // Shared event clock from the final anchor part: every part's events are
    // written relative to it (positive inside a part), so a crash-restarted part
    // that re-anchors at the REST creationTime cannot shift anything after it.
    DateTime EventEpochUtc = default,
    int EpochSamples = 0,
    double EpochSlackSec = 0,
    // Stable across restarts of the forever loop. Restarting under a fresh key
    // would split one recording into two.
    string? ResumeKey = null,
    // Roster of a resumed match, so the exact same match can be found even when
    // the REST API reports no riotMatchId.
    string? MatchFingerprint = null,
    // Last time the part loop observed this match unresolved. A session idle past
    // the stale window must not capture on start.
    DateTime UpdatedAtUtc = default,
    // Seam persistence: when the current part began, and when each champion reached
    // each level, so a killed part knows how far along the recorded file already is.
    // Optional and last: marker files written before these fields still read.
    DateTime CurrentPartStartedAtUtc = default,
    IReadOnlyDictionary<int, DateTime>? LevelReachedUtc = null)
{
    /// <summary>
    /// The resolved match tracker's state, for the part engine after a restart.
    /// </summary>
    public LiveCapture ToLiveCapture() => new(Snapshot, EventEpochUtc, EpochSamples,
        EpochSlackSec, LevelReachedUtc);
}
