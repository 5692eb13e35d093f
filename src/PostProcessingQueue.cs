namespace BelneLio;

/// <summary>
/// Runs post-recording work one pass at a time and keeps background status text from
/// overwriting the status of a recording in progress.
/// </summary>
public static class PostProcessingQueue
{
    /// <summary>
    /// One slot, so at most one pass runs at a time; later passes wait in WaitAsync.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Passes handed to RunAsync and not yet finished, counted from the call itself, so a pass
    /// still on its way to the slot counts too.
    /// </summary>
    private static int _pending;

    /// <summary>
    /// Fully settled when no pass is running or waiting.
    /// </summary>
    public static bool Idle => Volatile.Read(ref _pending) == 0;

    /// <summary>
    /// Set by a background pass, skipped while a recording is running: the tray status
    /// line belongs to the recording then.
    /// </summary>
    public static void SetStatus(string status)
    {
        if (!AgentState.Recording) AgentState.StatusText = status;
    }

    /// <summary>
    /// Start post-recording work, fire and forget: queued behind any pass already running
    /// (never parallel), and the caller doesn't wait for it.
    /// Parameters: the body of one pass.
    /// </summary>
    public static Task RunAsync(Func<Task> work)
    {
        Interlocked.Increment(ref _pending);
        return Task.Run(async () =>
        {
            await Gate.WaitAsync();
            // Cancellation ends a pass quietly and any other failure is logged, so neither faults the
            // returned task; Release in finally keeps the slot from staying taken.
            try { await work(); }
            catch (OperationCanceledException) { }
            catch (Exception e) { Logger.Log($"[post] background processing crashed: {e}"); }
            finally { Gate.Release(); Interlocked.Decrement(ref _pending); }
        });
    }

    /// <summary>Wait until no recording is running.</summary>
    public static async Task WaitForRecordingToStopAsync(CancellationToken token)
    {
        while (AgentState.Recording)
            await Task.Delay(TimeSpan.FromSeconds(1), token);
    }

    /// <summary>
    /// Wait until the queue is fully settled (<see cref="Idle"/> above), or <paramref
    /// name="limit"/> runs out.
    /// </summary>
    public static async Task WaitIdleAsync(TimeSpan limit)
    {
        // A zero or negative limit returns without waiting; with a limit the loop checks every 250
        // ms, so it may end up to one check late.
        var deadline = DateTime.UtcNow + limit;
        while (!Idle && DateTime.UtcNow < deadline)
            await Task.Delay(250);
    }
}
