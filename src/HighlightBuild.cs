using System.Collections.Generic;

namespace BelneLio;

// Result of collecting a highlight directory: the HLS segment files and the
// per-clip playlists found under the clips folder.
public sealed record HighlightBuild(
  IReadOnlyList<string> HlsFiles,
  string ClipsDir,
  IReadOnlyList<HighlightClipUpload> Clips
);
