namespace BelneLio;

/// <summary>
/// One recorded video file, the time between its end and the next part's start, and how long it
/// actually recorded (<c>-1</c> when unknown).
/// </summary>
public sealed record RecordingPart(string Path, double GapAfterSeconds, double RecordedSeconds);

/// <summary>A part recorded by an earlier process, carried into the next process's supervisor.</summary>
public sealed record RestoredRecordingPart(string Path, DateTime StartedUtc, double RecordedSeconds);
