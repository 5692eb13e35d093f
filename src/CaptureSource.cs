namespace BelneLio;

/// <summary>
/// What ffmpeg records from: its input format and input, a filter that runs ahead of the
/// recorder's own scaling, extra input options, and whether the frames arrive with red and blue
/// swapped.
/// </summary>
public sealed record CaptureSource(
    string FfmpegFormat,
    string FfmpegInput,
    string? VideoFilter,
    IReadOnlyList<string>? ExtraInputArgs = null,
    bool ReorderRedAndBlueChannels = false)
{
    /// <summary>The frames come in through ffmpeg's stdin, written by the agent itself.</summary>
    public bool StdinIsVideo => FfmpegInput == "-";
}
