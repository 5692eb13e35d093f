namespace BelneLio;

/// <summary>The ffmpeg video codec a recording uses and that codec's quality and rate options.</summary>
public sealed record EncoderChoice(string Codec, IReadOnlyList<string> ExtraArgs);
