using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BelneLio;

/// <summary>Highlight-clip planning: turn the playing player's kills and deaths into a few seconds each.</summary>
public static class Highlights
{
    // Kills of one player within this window are one multikill.
    private const double MultiKillWindowSeconds = 10;

    // A kill clip starting within this many seconds after the end of a kill clip is chained into it.
    private const double ChainGapSeconds = 10;

    // Clips shorter than this are dropped.
    private const double MinClipSeconds = 2;

    // Clip ranking: killing outranks an assist, and within killing a bigger multikill wins.
    private const int AssistRank = -1;

    /// <summary>
    /// The joined stream's file name; every playlist segment points at this one file by byte range.
    /// </summary>
    public const string JoinedClipsName = "index.ts";
    /// <summary>
    /// Every upload carries this playlist name, since all clips are served from the one joined
    /// playlist.
    /// </summary>
    public const string JoinedClipsPlaylist = "index.m3u8";

    /// <summary>Group the player's kills and assists into multikill clips and deaths into single-kill clips.</summary>
    /// <param name="eventTimeAtVideoStart">Minigame/LoL gameTime at video second 0.</param>
    /// <param name="leadSeconds">Seconds of footage from before `startSeconds`.</param>
    /// <param name="tailSeconds">Seconds of footage after `endSeconds`.</param>
    /// <param name="maxClips">Per-kind cap. 0 keeps everything.</param>
    public static HighlightPlan Plan(LiveGameSnapshot? snapshot, string gameName, string tagLine,
        double eventTimeAtVideoStart, double durationSec, int maxClips,
        double leadSeconds, double tailSeconds, IReadOnlyDictionary<int, double>? levelReachedAt = null)
    {
        // With no live snapshot there is nothing to plan, so the plan comes back with no clips and
        // no events.
        if (snapshot is null)
            return new HighlightPlan(Array.Empty<HighlightClip>(),
                                     Array.Empty<HighlightEvent>());
        // Event times are on the game clock; subtracting the game time at video second 0 puts them
        // on the video clock, e.g. a kill at 620 s with the video starting at 600 s lands at 20 s.
        double ToFileTime(double eventClockSeconds) => eventClockSeconds - eventTimeAtVideoStart;
        bool IsMe(string? raw) => Highlights.IsMe(raw, gameName, tagLine);

        // Every champion's `SummonerName` → `ChampionName`, for the kill feed. A raw name with no record just yields nothing.
        var championOf = ChampionsByName(snapshot);

        // Kills and assists are clustered separately.
        var kills = new List<LiveEvent>();
        var deaths = new List<LiveEvent>();
        var assists = new List<LiveEvent>();
        var objectives = new List<(string Type, double Time)>();
        foreach (var e in snapshot.Events)
        {
            // Objective events go straight to the feed and never become clips.
            if (ObjectiveTypes.TryGetValue(e.EventName, out var type))
            {
                objectives.Add((type, e.EventTime));
                continue;
            }
            // A kill counts once, as the player's kill first, then as a death, then as an assist,
            // so one event never yields two kinds.
            if (e.EventName != "ChampionKill") continue;
            if (IsMe(e.KillerName)) kills.Add(e);
            else if (IsMe(e.VictimName)) deaths.Add(e);
            else if (e.Assisters.Any(IsMe)) assists.Add(e);
        }
        // Sorted ascending so clustering sees the events in order.
        // Deaths are never clustered; for a death the feed reports the killer's champion.
        kills.Sort((a, b) => a.EventTime.CompareTo(b.EventTime));
        deaths.Sort((a, b) => a.EventTime.CompareTo(b.EventTime));
        assists.Sort((a, b) => a.EventTime.CompareTo(b.EventTime));
        // Kills within 10 seconds of the previous kill in a cluster join it, so kills at 100, 108
        // and 117 form one triple kill.
        var killClusters = ClusterByWindow(kills);
        var assistClusters = ClusterByWindow(assists);

        var events = new List<HighlightEvent>();
        foreach (var cluster in killClusters)
            foreach (var e in cluster)   // every kill in the multikill gets its own feed icon
                events.Add(new HighlightEvent("kill", Round(ToFileTime(e.EventTime)), cluster.Count, championOf(e.VictimName)));
        foreach (var e in deaths)
            events.Add(new HighlightEvent("death", Round(ToFileTime(e.EventTime)), 1, championOf(e.KillerName)));
        foreach (var cluster in assistClusters)
            foreach (var e in cluster)   // every assist, same reasoning as kills
                events.Add(new HighlightEvent("assist", Round(ToFileTime(e.EventTime)), cluster.Count, championOf(e.VictimName)));
        foreach (var (type, time) in objectives)
            events.Add(new HighlightEvent(type, Round(ToFileTime(time)), 1));
        // Augment levels (Kiwi): 7, 11, 15 — when each was reached, on the video's own clock.
        if (snapshot.GameMode == "KIWI" && levelReachedAt is not null)
            foreach (var level in AugmentLevels)
                if (levelReachedAt.TryGetValue(level, out var time))
                    events.Add(new HighlightEvent("level", Round(ToFileTime(time)), level));
        // Events before the recording began or after it ended are dropped, so every feed icon lies
        // inside the video.
        events = events.Where(e => e.At >= 0 && e.At <= durationSec).OrderBy(e => e.At).ToList();

        // Clips: one per kill/assist cluster, one per death. Ranking and capping happen here;
        // merging after.
        var clips = new List<HighlightClip>();
        foreach (var cluster in killClusters)
        {
            double start = ToFileTime(cluster[0].EventTime);
            double end = ToFileTime(cluster[^1].EventTime);
            // A cluster is kept when its last event falls inside the video; its start may lie
            // before second 0 and is clamped to 0.
            if (end < 0 || end > durationSec) continue;
            // The clip spans from the lead before the first kill to the tail after the last,
            // clamped to the video; with a 5 s lead, kills at 3 and 8 s and a 4 s tail, it runs 0
            // to 12 s.
            clips.Add(new HighlightClip("kill", Round(Math.Max(0, start)), Math.Max(0, start - leadSeconds),
                Math.Min(durationSec, end + tailSeconds), Rank(cluster), cluster.Count,
                cluster.SelectMany(k => championOf(k.VictimName)).ToList()));
        }
        foreach (var e in deaths)
        {
            double t = ToFileTime(e.EventTime);
            // A death outside the recording has no footage and is skipped.
            if (t < 0 || t > durationSec) continue;
            // Deaths rank 0 and count no kills, so under a cap they lose to solo kills and
            // multikills but beat assists.
            clips.Add(new HighlightClip("death", Round(t), Math.Max(0, t - leadSeconds), Math.Min(durationSec, t + tailSeconds),
                0, 0, championOf(e.KillerName)));
        }
        foreach (var cluster in assistClusters)
        {
            double start = ToFileTime(cluster[0].EventTime);
            double end = ToFileTime(cluster[^1].EventTime);
            // Same rule as kill clusters: the last assist must fall inside the video.
            if (end < 0 || end > durationSec) continue;
            clips.Add(new HighlightClip("assist", Round(Math.Max(0, start)), Math.Max(0, start - leadSeconds),
                Math.Min(durationSec, end + tailSeconds), AssistRank, cluster.Count,
                cluster.SelectMany(a => championOf(a.VictimName)).ToList()));
        }
        IEnumerable<HighlightClip> capped = clips;
        // Capping keeps the highest ranks, earliest first among equal ranks, before merging;
        // merging needs the survivors back in time order.
        if (maxClips > 0)
            capped = clips.OrderByDescending(c => c.Rank).ThenBy(c => c.StartSeconds).Take(maxClips);
        return new HighlightPlan(Merge(capped.OrderBy(c => c.StartSeconds).ToList()), events);
    }

    /// <summary>Korean title shown at the start of a highlight clip.</summary>
    public static string Describe(HighlightClip clip) => clip.Kind switch
    {
        "death" => "데스",
        "assist" when clip.Kills <= 1 => "관여",
        "assist" => $"관여 {clip.Kills}",
        _ => DescribeKill(clip),
    };

    /// <summary>Korean title for a kill clip: the multikill tier when there was one, plain 킬 (kill) otherwise.</summary>
    private static string DescribeKill(HighlightClip clip) => clip.Rank switch
    {
        1 => "솔로킬",
        2 => "더블킬",
        3 => "트리플킬",
        4 => "쿼드라킬",
        >= 5 => "펜타킬",
        _ => "킬",
    };

    /// <summary>
    /// Cut each clip out of the source video and join them into one file, served as an HLS VOD playlist of byte ranges
    /// of that single file: one segment per clip, split at #EXT-X-DISCONTINUITY.
    ///
    /// `-ss` goes before `-i`: that seek is keyframe-based, so a cut can start a little before the requested second.
    /// Each upload carries that run-up, so the player can put the card back on the right second.
    /// </summary>
    public static async Task<HighlightBuild?> BuildAsync(string ffmpegBin, string sourceVideo, string outputDir,
        IReadOnlyList<HighlightClip> clips, int framerate)
    {
        if (clips.Count == 0) return null;
        // Cuts go into a sibling directory of the output path, and the joined file and playlist
        // are written there too.
        string cutDir = outputDir + "-cuts";
        Directory.CreateDirectory(cutDir);

        var cuts = new List<(string path, double seconds, double runUp, HighlightClip clip)>();
        for (int i = 0; i < clips.Count; i++)
        {
            string path = Path.Combine(cutDir, $"clip_{i:D2}.ts");

            long frames = await CutAsync(ffmpegBin, sourceVideo, path, clips[i]);
            // A failed cut is left out rather than failing the whole build; the remaining clips
            // still join.
            if (frames < 0) continue;   // the cut failed

            double requested = clips[i].EndSeconds - clips[i].StartSeconds;
            if (frames == 0)
                Logger.Log($"[highlight] could not read the length of {Path.GetFileName(path)} back — assuming the {requested:F1}s asked for");
            // Durations come off the frame count, not off the requested span: `-ss` snaps to the
            // preceding keyframe. When no frame count was read, the requested span is kept.
            double seconds = frames > 0 ? frames / (double)framerate : requested;
            // The run-up is how much longer the cut came out than asked for; e.g. 12.5 s written
            // for a 12 s request gives 0.5 s.
            cuts.Add((path, seconds, Math.Max(0, seconds - requested), clips[i]));
        }
        // All cuts failed, so there is no playlist to write.
        if (cuts.Count == 0) { Logger.Log("[highlight] no clip could be cut from the recording"); return null; }

        string joinedPath = Path.Combine(cutDir, JoinedClipsName);
        var uploads = new List<HighlightClipUpload>();
        var lines = new List<string>
        {
            "#EXTM3U",
            "#EXT-X-VERSION:4",
            $"#EXT-X-TARGETDURATION:{(int)Math.Ceiling(cuts.Max(c => c.seconds))}",       // RFC 8216 §4.3.3.1
            "#EXT-X-MEDIA-SEQUENCE:0",
            "#EXT-X-PLAYLIST-TYPE:VOD",               // finite and immutable once written; segments must never change
        };
        // Byte offset of the next segment inside the joined file; each cut is appended whole, so
        // it advances by the cut's size.
        long byteOffset = 0;
        double offset = 0;   // arrival offset of the next segment, from the start of the playlist
        try
        {
            // One file, byte ranges: a client that needs whole files can concatenate the ranges
            // itself, and the server needs only this one file to serve everything.
            using (var joined = File.Create(joinedPath))
            {
                foreach (var (path, seconds, runUp, clip) in cuts)
                {
                    using (var src = File.OpenRead(path))
                        await src.CopyToAsync(joined);
                    // The size is read from the cut file itself, so the byte range matches exactly
                    // what was just appended.
                    long size = new FileInfo(path).Length;

                    // Every clip after the first starts a new discontinuity.
                    if (uploads.Count > 0) lines.Add("#EXT-X-DISCONTINUITY");

                    // The single file's URI goes out again for every segment, each as its own byte range.
                    lines.Add("#EXTINF:" + seconds.ToString("F6", CultureInfo.InvariantCulture) + ",");
                    // The range is length@offset: a first clip of 1000 bytes gives 1000@0 and the
                    // next starts at @1000.
                    lines.Add($"#EXT-X-BYTERANGE:{size}@{byteOffset}");
                    lines.Add(JoinedClipsName);

                    uploads.Add(new HighlightClipUpload(
                        JoinedClipsPlaylist,
                        clip.Kind,
                        clip.At,
                        Math.Max(1, clip.Kills),
                        Round(Math.Max(0, clip.StartSeconds - runUp)),
                        Round(seconds),
                        Round(offset),
                        clip.Champions));
                    // Both offsets move only after the upload was recorded, so each upload holds
                    // the position where its own segment begins.
                    byteOffset += size;
                    offset += seconds;
                }
            }
            // ENDLIST marks the VOD playlist complete; it is written after the joined file is
            // closed.
            lines.Add("#EXT-X-ENDLIST");
            await File.WriteAllTextAsync(Path.Combine(cutDir, JoinedClipsPlaylist),
                string.Join("\n", lines) + "\n");
        }
        catch (Exception ex)
        {
            Logger.Log("[highlight] joining the clips failed: " + ex.Message);
            // A failed join returns no build, and the cut files are left in place.
            return null;
        }

        // The cut files only existed to assemble the joined file, so they are cleared right away.
        foreach (var (path, _, _, _) in cuts)
            try { File.Delete(path); } catch { }

        // No separate files are returned; everything is reached through the playlist in the cut
        // directory.
        return new HighlightBuild(Array.Empty<string>(),
                                  cutDir,
                                  uploads);
    }

    /// <summary>Cut one clip with stream copy. Returns the frame count written, 0 when none was read, -1 on failure.</summary>
    private static async Task<long> CutAsync(string ffmpegBin, string source, string output, HighlightClip clip)
    {
        // Stream copy does not re-encode, and make_zero shifts timestamps so each cut starts at
        // zero.
        string? log = await RunAsync(ffmpegBin, new[]
        {
            "-y", "-ss", Seconds(clip.StartSeconds), "-i", source, "-t", Seconds(clip.EndSeconds - clip.StartSeconds),
            "-c", "copy", "-avoid_negative_ts", "make_zero", output,
        }, "cut " + Path.GetFileName(output));
        // A null log means ffmpeg did not start or exited non-zero.
        if (log is null) return -1;

        // The last `frame=` progress count on stderr is the number of frames of the cut as written.
        var counts = Regex.Matches(log, @"frame=\s*(\d+)");
        // Finding no frame count gives 0, which the caller treats as unknown length rather than as
        // failure.
        return counts.Count == 0 ? 0 : long.Parse(counts[^1].Groups[1].Value);
    }

    /// <summary>Multikill tier of a kill cluster; a single kill ranks 1 when nobody assisted, 0 otherwise.</summary>
    private static int Rank(List<LiveEvent> cluster) => cluster.Count switch
    {
        >= 5 => 5,
        4 => 4,
        3 => 3,
        2 => 2,
        _ => cluster[0].Assisters.Count == 0 ? 1 : 0,
    };

    /// <summary>
    /// Greedy window-based clustering of pre-sorted-ascending events. Each event within
    /// <see cref="MultiKillWindowSeconds"/> of the cluster's last event joins that cluster; further
    /// out starts a new one.
    /// </summary>
    private static List<List<LiveEvent>> ClusterByWindow(List<LiveEvent> sorted)
    {
        var clusters = new List<List<LiveEvent>>();
        foreach (var e in sorted)
        {
            // The gap is measured from the cluster's latest event, not its first, so a chain can
            // outgrow the 10 s window: kills at 0, 9 and 18 form one cluster.
            if (clusters.Count > 0 && e.EventTime - clusters[^1][^1].EventTime <= MultiKillWindowSeconds)
                clusters[^1].Add(e);
            else
                clusters.Add(new List<LiveEvent> { e });
        }
        return clusters;
    }

    /// <summary>
    /// Only clips of the given kind contribute kills to a merged count.
    /// </summary>
    private static int CountOf(HighlightClip clip, string kind) => clip.Kind == kind ? clip.Kills : 0;

    /// <summary>
    /// Only clips of the given kind contribute champions to a merged list.
    /// </summary>
    private static IReadOnlyList<string> ChampionsOf(HighlightClip clip, string kind) => clip.Kind == kind ? clip.Champions : Array.Empty<string>();

    /// <summary>
    /// Merge overlapping clips. Assists merge only with assists; kills and deaths share one track.
    /// A kill clip starting within <see cref="ChainGapSeconds"/> after a kill clip's end is chained into it.
    /// Clips shorter than <see cref="MinClipSeconds"/> are dropped.
    /// </summary>
    private static IReadOnlyList<HighlightClip> Merge(List<HighlightClip> clips)
    {
        var merged = new List<HighlightClip>();
        int killIndex = -1, assistIndex = -1;
        foreach (var clip in clips)
        {
            // The minimum length is checked before merging, so a short clip can never extend a
            // neighbour.
            if (clip.EndSeconds - clip.StartSeconds < MinClipSeconds) continue;
            bool isAssist = clip.Kind == "assist";
            int index = isAssist ? assistIndex : killIndex;
            // Chaining applies only kill to kill; a death next to a kill merges only when they
            // overlap.
            bool chain = index >= 0 && clip.Kind == "kill" && merged[index].Kind == "kill";
            double gap = chain ? ChainGapSeconds : 0;
            // Clips arrive sorted by start, so comparing with the latest clip of the same track is
            // enough.
            if (index >= 0 && clip.StartSeconds <= merged[index].EndSeconds + gap)
            {
                var prev = merged[index];
                merged[index] = prev with
                {
                    EndSeconds = Math.Max(prev.EndSeconds, clip.EndSeconds),
                    Rank = Math.Max(prev.Rank, clip.Rank),
                    Kills = chain ? Math.Max(prev.Kills, clip.Kills) : CountOf(prev, prev.Kind) + CountOf(clip, prev.Kind),
                    Champions = ChampionsOf(prev, prev.Kind).Concat(ChampionsOf(clip, prev.Kind)).ToList(),
                };
            }
            else
            {
                // A new clip becomes the merge target for its own track only; assist and kill
                // tracks never merge with each other.
                merged.Add(clip);
                if (isAssist) assistIndex = merged.Count - 1;
                else killIndex = merged.Count - 1;
            }
        }
        return merged;
    }

    /// <summary>
    /// Map every live player's raw name to their <c>ChampionName</c>. The name without the `#tag`
    /// is registered too; an exact match always wins over it in the lookup below.
    /// </summary>
    private static Func<string, IReadOnlyList<string>> ChampionsByName(LiveGameSnapshot snapshot)
    {
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var player in snapshot.Players)
        {
            if (string.IsNullOrEmpty(player.SummonerName) || string.IsNullOrEmpty(player.ChampionName)) continue;
            // The full name is set last-wins; the tagless short name uses TryAdd so it never
            // replaces an earlier entry.
            byName[player.SummonerName] = player.ChampionName;
            int hash = player.SummonerName.IndexOf('#');
            if (hash > 0) byName.TryAdd(player.SummonerName[..hash], player.ChampionName);
        }
        return raw =>
        {
            if (string.IsNullOrEmpty(raw)) return Array.Empty<string>();
            if (byName.TryGetValue(raw, out var champion)) return new[] { champion };
            int hash = raw.IndexOf('#');
            // A tagged raw name with no exact entry falls back to the name before the '#'.
            if (hash > 0 && byName.TryGetValue(raw[..hash], out champion)) return new[] { champion };
            return Array.Empty<string>();
        };
    }

    /// <summary>
    /// Match `raw` against the broadcaster's Riot identity — "GameName#TagLine" or just "GameName".
    /// A name with no tag at all is matched by GameName alone.
    /// </summary>
    private static bool IsMe(string? raw, string gameName, string tagLine)
    {
        if (string.IsNullOrEmpty(raw)) return false;
        int split = raw.IndexOf('#');
        string name = split < 0 ? raw : raw[..split];
        // A name with nothing after '#' yields an empty tag, which matches by name alone just like
        // an untagged name.
        string tag  = split < 0 ? ""  : raw[(split + 1)..];
        return string.Equals(name, gameName, StringComparison.OrdinalIgnoreCase)
               && (tag.Length == 0 || string.Equals(tag, tagLine, StringComparison.OrdinalIgnoreCase));
    }

    private static double Round(double value) => Math.Round(value, 2);

    /// <summary>ffmpeg wants seconds with a decimal point, never a locale comma.</summary>
    private static string Seconds(double value) => value.ToString("F3", CultureInfo.InvariantCulture);

    // Riot events → feed icon kind.
    private static readonly Dictionary<string, string> ObjectiveTypes = new()
    {
        ["DragonKill"]  = "dragon",
        ["BaronKill"]   = "baron",
        ["HeraldKill"]  = "herald",
        ["TurretKilled"] = "turret",
        ["InhibKilled"]  = "inhibitor",
    };

    /// <summary>Kiwi augment levels.</summary>
    public static readonly int[] AugmentLevels = { 7, 11, 15 };

    /// <summary>Run ffmpeg and return its stderr, or null when it failed.</summary>
    private static async Task<string?> RunAsync(string ffmpegBin, IReadOnlyList<string> args, string what)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegBin,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start ffmpeg");
            Recorder.YieldToGame(process);
            // Stderr is read while waiting for exit, so a full pipe cannot stall ffmpeg.
            var stderr = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            string log = await stderr;
            if (process.ExitCode != 0)
            {
                // Only the last 400 characters are logged, where ffmpeg prints its error.
                string tail = log.Length > 400 ? log[^400..] : log;
                Logger.Log("[highlight] " + what + " failed: " + tail.ReplaceLineEndings(" "));
                return null;
            }
            return log;
        }
        catch (Exception ex)
        {
            Logger.Log("[highlight] " + what + " error: " + ex.Message);
            return null;
        }
    }
}
