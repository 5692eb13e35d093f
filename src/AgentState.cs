/*
 * Holds state shared across threads: a recording flag, one pending balloon message, status text
 * and a shutdown signal.
 */
namespace BelneLio;

public static class AgentState
{
    public static volatile bool Recording;

    private static string? _balloon;

    public static void RequestBalloon(string text)
    {
        Interlocked.Exchange(ref _balloon, text);
    }

    public static string? TakeBalloon()
    {
        // Swapping in null atomically returns each message at most once; a newer request
        // overwrites an untaken one.
        return Interlocked.Exchange(ref _balloon, null);
    }

    public static string StatusText { get; set; } = "시작 중...";

    public static readonly ManualResetEvent ShutdownComplete = new(false);
}
