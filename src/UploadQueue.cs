namespace BelneLio;

public static class UploadQueue
{
    /// <summary>
    /// A single permit, so one upload holds the gate at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    // Uploads handed to RunAsync and not yet finished, counted from the call itself, so Idle
    // turns false before the queued task reaches the gate.
    private static int _pending;

    // True when no upload is in flight (nor queued).
    public static bool Idle => Volatile.Read(ref _pending) == 0;

    // Runs an upload, one at a time. Replay-game upload scans and matches against up to 365 days of
    // saves on disk; doing that for a full batch of replays made ReplayManager.exe take ~50% CPU and
    // pinned the disk for the whole sync. This serializes them and works through the batch in the
    // background instead, out of the way of the game and anything else the user is running.
    public static Task RunAsync(Func<Task> work)
    {
        Interlocked.Increment(ref _pending);
        return Task.Run(async () =>
        {
            await Gate.WaitAsync();
            try { await work(); }
            catch (Exception ex) { Logger.Log($"[upload] background upload crashed: {ex}"); }
            finally { Gate.Release(); Interlocked.Decrement(ref _pending); }
        });
    }

    // Waits for the queue to drain, up to `limit`. Called when the game closes so the agent shuts
    // down after its uploads instead of cutting them off.
    public static async Task WaitIdleAsync(TimeSpan limit)
    {
        DateTime deadline = DateTime.UtcNow + limit;
        // Polls every 250 ms, so it can return up to that late. A zero or negative limit returns
        // without waiting.
        while (!Idle && DateTime.UtcNow < deadline)
            await Task.Delay(250);
    }
}
