namespace BelneLio;

/// <summary>
/// One clip of a highlight: the event kind and time, the clip's start and end, and the
/// rank, kills and champions attached to it.
/// </summary>
public sealed record HighlightClip(string Kind, double At, double StartSeconds, double EndSeconds,
    int Rank, int Kills, IReadOnlyList<string> Champions);

/// <summary>
/// One event on a highlight's timeline: its type, time, multi count and the champions involved.
/// </summary>
public sealed record HighlightEvent(string Type, double At, int Multi,
    IReadOnlyList<string>? Champions = null);

/// <summary>
/// The clips and events a curated highlight video is built from.
/// </summary>
public sealed record HighlightPlan(IReadOnlyList<HighlightClip> Clips, IReadOnlyList<HighlightEvent> Events);

/// <summary>
/// One uploaded clip file within a HighlightPlan: Kind/Multi/At describe the event that
/// triggered it, StartSeconds/DurationSeconds are the file's own bounds, and
/// OffsetInHighlightSeconds is where this file begins in the highlight.
/// </summary>
public sealed record HighlightClipUpload(string FileName, string Kind, double At, int Multi,
    double StartSeconds, double DurationSeconds, double OffsetInHighlightSeconds,
    IReadOnlyList<string>? Champions = null);
