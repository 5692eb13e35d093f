namespace BelneLio;

// One prepared session whose Live Client API closed before the recorder could
// finish. A stopped process may have flushed, lost, or partially written its
// last chunk, so parts are ordinary files rather than transaction records.
public sealed record HeldRecording(
    string SessionDir,
    string RiotMatchId,
    IReadOnlyList<RestoredRecordingPart> Parts,
    DateTime UntilUtc,
    DateTime CeilingUtc,
    Func<Task> FinishAsync)
{
    /// <summary>
    /// A held recording waits exactly as long as a progress file takes to count as stale, so the
    /// two timeouts stay in step.
    /// </summary>
    public static readonly TimeSpan Wait = RecordingProgressFile.StaleAfter;

    // A missing or "None" phase gives no answer. Terminal and lobby phases mean
    // the match is over. Unknown phases stay present: a stale file or transient
    // poll failure is still better evidence of a close than ending a held recording.
    public static bool? MatchOn(string phase) => phase switch
    {
        null or "None" => null,
        "WaitingForStats" or "PreEndOfGame" or "EndOfGame" or
            "Lobby" or "Matchmaking" or "ChampSelect" or "ReadyCheck" => false,
        _ => true,
    };
}
