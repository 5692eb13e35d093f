using System.Collections.Generic;

namespace BelneLio;

// Everything needed to upload one highlight pass: its directory, segment files,
// duration, run events, clip playlists and the game clock captured at pass start.
public sealed record HighlightUpload(
  string Dir,
  IReadOnlyList<string> Files,
  int DurationSec,
  IReadOnlyList<HighlightEvent> Events,
  string ClipsDir,
  IReadOnlyList<HighlightClipUpload> Clips,
  double? GameClockAtStart = null
);
