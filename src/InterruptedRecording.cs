/*
 * Bundles a session directory with its recording progress and list of parts.
 */
namespace BelneLio;

public sealed record InterruptedRecording(
    string SessionDir,
    RecordingProgress Progress,
    IReadOnlyList<string> Parts);
