/*
 * Finds, in each sampled frame of a video, where the player's own health bar sits and where a
 * group of enemy health bars sits, and packs the result for drawing. MeasureAsync first asks
 * ffmpeg for one frame to learn the scaled width and builds the HUD mask from it. It then streams
 * every sampled frame as raw BGRA into one reused buffer. Each frame goes through FindPlayerBar
 * and FindEnemies, which share the run scanner and the shape and colour checks in IsChampionBar;
 * FindPlayerBar is also given the last X found for each bar colour. EncodePath turns the finished
 * track into base64 byte arrays.
 */
using System.Diagnostics;

namespace BelneLio;

/// <summary>
/// Follows the local champion's screen position from the health bar above
/// them, and gathers the enemy health bars in the same frame into one
/// cluster. Frames are decoded by ffmpeg at the probe resolution and scanned
/// row by row for runs of bar-coloured pixels; a run only counts as a bar when
/// it is a thin band inside a dark frame with a resource bar or level box
/// beside it.
/// </summary>
public static class ChampionHealthBarProbe
{
    /// <summary>
    /// Frames are scaled to this height, and every pixel constant below is measured at it;
    /// GrabFirstFrameAsync also relies on it to derive the width from a byte count.
    /// </summary>
    private const int ProbeHeight = 360;

    /// <summary>
    /// Frames kept per second of video; dividing a frame's index by it gives that point's time.
    /// </summary>
    public const int SamplesPerSecond = 2;

    /// <summary>
    /// Shorter runs are kept only when they prove to be a low-health bar.
    /// </summary>
    private const int MinBarWidth = 18;

    /// <summary>
    /// Hard ceiling for any single bar, in pixels at the probe resolution.
    /// </summary>
    private const int MaxBarWidth = 54;

    /// <summary>
    /// Champion bars are short; thicker bands are not bars.
    /// </summary>
    private const int MaxBarHeight = 7;

    /// <summary>
    /// How far above the minimap the masked bottom-right corner starts.
    /// </summary>
    private const double StripAboveMinimap = 0.22;

    /// <summary>
    /// How far left of the minimap the masked bottom-right corner starts.
    /// </summary>
    private const double CornerLeftOfMinimap = 0.06;

    /// <summary>
    /// Team frame bars on the left edge of the screen.
    /// </summary>
    private const double TeamFramesTop = 0.05;
    /// <summary>
    /// The right edge also bounds the masked top-left corner in HudMask.
    /// </summary>
    private const double TeamFramesRight = 0.22;
    private const double TeamFramesBottom = 0.45;

    /// <summary>
    /// Minimap top-left as fractions of width and height, used when MeasureAsync gets no minimap.
    /// </summary>
    private const double DefaultMinimapLeft = 0.80;
    private const double DefaultMinimapTop = 0.66;

    /// <summary>
    /// More enemy bars than this in one frame is not a fight worth marking.
    /// </summary>
    private const int MaxEnemies = 5;

    /// <summary>
    /// Rows searched for bars, as fractions of the frame height.
    /// </summary>
    private const double ScanTop = 0.04;
    /// <summary>
    /// Rows from 82% of the height downward are never scanned.
    /// </summary>
    private const double ScanBottom = 0.82;

    /// <summary>
    /// Widest break inside a run that still counts as the same bar.
    /// </summary>
    private const int TickGap = 2;

    /// <summary>
    /// Colour test at the byte offset of a BGRA pixel, so one run scanner and one set of shape
    /// checks serve both the player's green or yellow and the enemy red.
    /// </summary>
    private delegate bool Fill(byte[] pixels, int index);

    /// <summary>
    /// X and Y are fractions of frame width and height; Score is run width in pixels less a
    /// distance penalty.
    /// </summary>
    private readonly record struct Candidate(double X, double Y, double Score);

    /// <summary>
    /// Returns null when the size probe fails, ffmpeg throws or exits non-zero, fewer than ten
    /// frames arrive, or no frame holds a player bar or an enemy cluster; otherwise it returns one
    /// point per decoded frame.
    /// </summary>
    public static async Task<ChampionTrack?> MeasureAsync(
        string ffmpegBin, string videoPath, int durationSec,
        MinimapRect? minimap)
    {
        (int Width, int Height)? size = await GrabFirstFrameAsync(ffmpegBin, videoPath);
        // Without a frame size no buffer can be sized, so the measurement is abandoned.
        if (size is null) return null;
        (int width, int height) = size.Value;
        (int x0, int y0, int x1, int y1)[] mask = HudMask(minimap, width, height);
        // Bytes in one raw BGRA frame; the single buffer below is overwritten by each frame in
        // turn.
        int frameBytes = width * height * 4;
        // Over-reserve by one second so a video that runs a little longer than
        // its recorded duration does not force a reallocation.
        var points = new List<ChampionTrackPoint>(
            (Math.Max(0, durationSec) + 1) * SamplesPerSecond);
        byte[] pixels = new byte[frameBytes];

        var psi = new ProcessStartInfo
        {
            FileName = ffmpegBin,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // fps keeps two frames per second, scale=-2:360 fixes the height and lets ffmpeg pick an
        // even width at the source aspect, and "-" sends raw BGRA to standard output.
        foreach (string arg in new[]
        {
            "-v", "error", "-i", videoPath,
            "-vf", $"fps={SamplesPerSecond},scale=-2:{ProbeHeight}",
            "-f", "rawvideo", "-pix_fmt", "bgra", "-",
        })
            psi.ArgumentList.Add(arg);

        // Declared outside the try so the closing log line can report both counts.
        int greenSamples = 0, yellowSamples = 0;
        try
        {
            using var proc = Process.Start(psi)
                ?? throw new InvalidOperationException("Failed to start ffmpeg");
            Recorder.YieldToGame(proc);
            // Standard error is drained in the background so ffmpeg cannot block on a full error
            // pipe while frames are read from standard output.
            Task<string> stderrTask = proc.StandardError.ReadToEndAsync();

            // Last X found for each colour; it survives frames where that colour is missing, so
            // scoring keeps favouring the last known spot.
            double? previousGreen = null, previousYellow = null;
            var green = new List<(double X, double Y)?>();
            var yellow = new List<(double X, double Y)?>();
            var enemies = new List<EnemyCluster?>();
            // Each of the three lists gains exactly one entry per frame, null when nothing was
            // found, so index i in each refers to the same frame.
            while (await ReadFrameAsync(proc.StandardOutput.BaseStream, pixels))
            {
                var (greenBar, yellowBar) = FindPlayerBar(pixels, width, height, previousGreen,
                    previousYellow, mask);
                green.Add(greenBar);
                yellow.Add(yellowBar);
                enemies.Add(FindEnemies(pixels, width, height, mask));
                if (greenBar.HasValue) previousGreen = greenBar.Value.X;
                if (yellowBar.HasValue) previousYellow = yellowBar.Value.X;
            }
            greenSamples = green.Count(s => s is not null);
            yellowSamples = yellow.Count(s => s is not null);
            // Keep whichever bar colour was found in more frames.
            var best = yellowSamples > greenSamples ? yellow : green;
            // Indices in best and enemies match, so frame i keeps its enemy cluster whichever
            // colour won; yellow wins only on strictly more frames, so a tie keeps green. At two
            // samples per second, index 7 is stamped 3.5 s.
            for (int i = 0; i < best.Count; i++)
            {
                points.Add(new ChampionTrackPoint(i / (double)SamplesPerSecond,
                    best[i]?.X, best[i]?.Y, enemies[i]));
            }

            // Exit is awaited only after standard output reached end of stream.
            await proc.WaitForExitAsync();
            string stderr = await stderrTask;
            // A non-zero exit discards every decoded point, however many frames were read.
            if (proc.ExitCode != 0)
            {
                Logger.Log($"[track] ffmpeg exited {proc.ExitCode}: {Tail(stderr)}");
                return null;
            }
        }
        catch (Exception ex)
        {
            Logger.Log("[track] health-bar scan failed: " + ex.Message);
            return null;
        }

        int seen = points.Count(p => p.X is not null);
        int enemySeen = points.Count(p => p.Enemies is not null);
        // Ten samples is five seconds at two per second; a track with no player bar is still kept
        // when some frame has an enemy cluster.
        if (points.Count < 10 || (seen == 0 && enemySeen == 0))
        {
            Logger.Log($"[track] no reliable champion bar ({seen}/{points.Count} samples, " +
                $"enemies in {enemySeen})");
            return null;
        }
        Logger.Log($"[track] champion bar in {seen}/{points.Count} samples " +
            $"({SamplesPerSecond}/s, green {greenSamples} / yellow {yellowSamples}, " +
            $"kept {(yellowSamples > greenSamples ? "yellow" : "green")}), " +
            $"enemies in {enemySeen}");
        return new ChampionTrack(points);
    }

    /// <summary>
    /// The track as base64 byte pairs (x, y per sample, 255 where no bar was
    /// found), plus four bytes per sample for the enemy cluster when any
    /// sample has one. Nothing when there is nothing to draw.
    /// </summary>
    public static object? EncodePath(ChampionTrack? track)
    {
        // Returns an anonymous object ready to serialise.
        if (track is null || !track.Points.Any(p => p.Y is not null || p.Enemies is not null)) return null;
        var pathBytes = new byte[track.Points.Count * 2];
        for (int i = 0; i < track.Points.Count; i++)
        {
            ChampionTrackPoint p = track.Points[i];
            bool found = p.X is not null && p.Y is not null;
            // A sample counts as found only with both X and Y; otherwise both bytes are 255, a
            // value Scale never produces since it tops out at 254.
            pathBytes[i * 2] = found ? Scale(p.X!.Value) : (byte)255;
            pathBytes[i * 2 + 1] = found ? Scale(p.Y!.Value) : (byte)255;
        }
        // With no cluster anywhere the enemies field is left out rather than filled with 255s.
        if (!track.Points.Any(p => p.Enemies is not null))
            return new { version = 2, path = Convert.ToBase64String(pathBytes) };

        // Four bytes per sample: centre X, centre Y, leftmost centre, rightmost centre, each
        // scaled like the path; samples without a cluster get four 255 bytes.
        var boxes = new byte[track.Points.Count * 4];
        for (int i = 0; i < track.Points.Count; i++)
        {
            EnemyCluster? enemy = track.Points[i].Enemies;
            boxes[i * 4] = enemy is null ? (byte)255 : Scale(enemy.X);
            boxes[i * 4 + 1] = enemy is null ? (byte)255 : Scale(enemy.Y);
            boxes[i * 4 + 2] = enemy is null ? (byte)255 : Scale(enemy.XMin);
            boxes[i * 4 + 3] = enemy is null ? (byte)255 : Scale(enemy.XMax);
        }
        return new
        {
            version = 2,
            path = Convert.ToBase64String(pathBytes),
            enemies = Convert.ToBase64String(boxes),
        };
    }

    /// <summary>
    /// Clamps to [0, 1] and maps onto 0..254 with Math.Round's default rounding, so 0.5 gives 127
    /// and 0.1 gives 25.4, stored as 25.
    /// </summary>
    private static byte Scale(double fraction)
        => (byte)Math.Round(Math.Clamp(fraction, 0, 1) * 254);

    /// <summary>
    /// The video's width and height at the probe resolution, which ffmpeg
    /// keeps at the video's own aspect.
    /// </summary>
    private static async Task<(int Width, int Height)?> GrabFirstFrameAsync(
        string ffmpegBin, string videoPath)
    {
        // Uses the main scan's scaling but stops after one frame, so the byte count shows the
        // width ffmpeg chose.
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegBin,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string arg in new[]
        {
            "-v", "error", "-i", videoPath, "-frames:v", "1",
            "-vf", $"scale=-2:{ProbeHeight}",
            "-f", "rawvideo", "-pix_fmt", "bgra", "-",
        })
            psi.ArgumentList.Add(arg);

        try
        {
            using var proc = Process.Start(psi)
                ?? throw new InvalidOperationException("Failed to start ffmpeg");
            Recorder.YieldToGame(proc);
            Task<string> stderrTask = proc.StandardError.ReadToEndAsync();
            // Read the frame to EOF before waiting to exit, or a full pipe
            // stalls the writer.
            using var bytes = new MemoryStream();
            await proc.StandardOutput.BaseStream.CopyToAsync(bytes);
            await proc.WaitForExitAsync();
            await stderrTask;

            // One frame is width × 360 × 4 bytes, so width is the length divided by 1440: a
            // 640×360 frame is 921,600 bytes, giving 640. Empty output or a length that isn't a
            // multiple yields null; the exit code plays no part.
            int columnBytes = ProbeHeight * 4;
            return bytes.Length > 0 && bytes.Length % columnBytes == 0
                ? ((int)(bytes.Length / columnBytes), ProbeHeight)
                : null;
        }
        catch (Exception ex)
        {
            Logger.Log("[track] could not read video dimensions: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Loops because a pipe read can return fewer bytes than asked; returns false at end of stream,
    /// so a frame cut short at the end is dropped instead of scanned.
    /// </summary>
    private static async Task<bool> ReadFrameAsync(Stream input, byte[] buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await input.ReadAsync(buffer.AsMemory(offset));
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }

    /// <summary>
    /// Screen areas no champion bar is searched in: the minimap corner with
    /// the player's own HUD, the team frames on the left, the top-left corner
    /// and the top-right strip.
    /// </summary>
    private static (int x0, int y0, int x1, int y1)[] HudMask(
        MinimapRect? minimap, int width, int height)
    {
        // Minimap coordinates are fractions of the frame; with no minimap given, the default
        // bottom-right position is used.
        double left = minimap?.X ?? DefaultMinimapLeft;
        double top = minimap?.Y ?? DefaultMinimapTop;
        // Pixel bounds with exclusive right and bottom. For 640×360 with the default minimap:
        // corner (473,158)–(640,360), team frames (0,18)–(140,162), top-left (0,0)–(140,36),
        // top-right strip (448,0)–(640,14).
        return new[]
        {
            ((int)((left - CornerLeftOfMinimap) * width), (int)((top - StripAboveMinimap) * height),
                width, height),
            (0, (int)(TeamFramesTop * height), (int)(TeamFramesRight * width),
                (int)(TeamFramesBottom * height)),
            (0, 0, (int)(TeamFramesRight * width), (int)(0.1 * height)),
            ((int)(0.7 * width), 0, width, (int)(ScanTop * height)),
        };
    }

    /// <summary>
    /// Advances <paramref name="x"/> past a run of fill pixels, bridging
    /// gaps of up to <see cref="TickGap"/> pixels, and returns its length.
    /// </summary>
    private static int ScanRun(byte[] pixels, int width, int y, ref int x, Fill fill)
    {
        int start = x;
        while (x < width)
        {
            if (fill(pixels, (y * width + x) * 4))
            {
                x++;
                continue;
            }
            int next = -1;
            // On a non-fill pixel, looks up to TickGap pixels ahead and jumps to the first fill
            // pixel found. For example, fill, fill, gap, fill followed by three gaps gives a run
            // of 4 and leaves x on the first of those gaps.
            for (int gap = 1; gap <= TickGap && x + gap < width; gap++)
            {
                if (fill(pixels, (y * width + x + gap) * 4))
                {
                    next = x + gap;
                    break;
                }
            }
            if (next < 0) break;
            x = next;
        }
        // The length counts bridged gaps and is at least 1, because callers start the scan on a
        // fill pixel.
        return x - start;
    }

    /// <summary>
    /// True when row y is inside a rectangle's rows and the span [x0, x1) touches its columns at
    /// all, so a bar only partly under a masked area is still rejected.
    /// </summary>
    private static bool Masked((int x0, int y0, int x1, int y1)[] mask, int y, int x0, int x1)
    {
        foreach (var (left, top, right, bottom) in mask)
        {
            if (y >= top && y < bottom && x1 > left && x0 < right) return true;
        }
        return false;
    }

    /// <summary>
    /// Scans every row between ScanTop and ScanBottom from left to right, keeping the best-scoring
    /// green candidate and the best-scoring yellow candidate separately; each comes back as centre
    /// fractions or null.
    /// </summary>
    private static ((double X, double Y)? Green, (double X, double Y)? Yellow) FindPlayerBar(
        byte[] pixels, int width, int height, double? previousGreen, double? previousYellow,
        (int x0, int y0, int x1, int y1)[] mask)
    {
        Candidate? green = null;
        Candidate? yellow = null;
        int top = (int)(height * ScanTop);
        int bottom = (int)(height * ScanBottom);
        for (int y = top; y < bottom; y++)
        {
            int x = 0;
            while (x < width)
            {
                if (!IsHealth(pixels, (y * width + x) * 4))
                {
                    x++;
                    continue;
                }
                int start = x;
                int run = ScanRun(pixels, width, y, ref x, IsHealth);
                // A run rejected here has already moved x past itself, so the search resumes after
                // it.
                if (!IsChampionBar(pixels, width, height, mask, IsHealth, false, start, y, run)
                    || !HasBrightFill(pixels, width, height, start, y, run))
                    continue;
                // Beyond the shared checks, a player bar needs a resource bar beneath it or a
                // bluish level box on its left.
                if (!HasResourceBar(pixels, width, height, start, y, run)
                    && !IsTeamBox(pixels, width, height, start, y, false))
                    continue;

                // At least 40% of health pixels failing the green test makes the bar yellow; each
                // colour is scored against its own previous position.
                bool isYellow = YellowFraction(pixels, width, start, y, run) >= 0.4;
                double? previous = isYellow ? previousYellow : previousGreen;
                // For a 40 px run centred at 0.6 with no previous position, the score is 40 −
                // 0.1×8 = 39.2; with a previous X of 0.3 it is 40 − 0.3×12 = 36.4. The penalty is
                // capped at 4 px and 6 px respectively.
                double centre = (start + run / 2.0) / width;
                // Wider bars win; near the previous position, or near the
                // screen centre when there is none.
                double score = run - (previous is null
                    ? Math.Abs(centre - 0.5) * 8
                    : Math.Min(Math.Abs(centre - previous.Value), 0.5) * 12);
                var candidate = new Candidate(centre, (y + 1.5) / height, score);
                if (isYellow)
                {
                    // Because the comparison is strict, a tie keeps the earlier candidate: the
                    // upper row, or on the same row the run further left.
                    if (yellow is null || score > yellow.Value.Score) yellow = candidate;
                }
                else
                {
                    if (green is null || score > green.Value.Score) green = candidate;
                }
            }
        }
        (double X, double Y)? greenPoint = green is null ? null : (green.Value.X, green.Value.Y);
        (double X, double Y)? yellowPoint = yellow is null ? null : (yellow.Value.X, yellow.Value.Y);
        return (greenPoint, yellowPoint);
    }

    /// <summary>
    /// Sorts every red run that passes the shared checks into enemy or not enemy, then averages the
    /// enemy centres into one cluster spanning the leftmost and rightmost centres; returns null
    /// when there are no enemies.
    /// </summary>
    private static EnemyCluster? FindEnemies(
        byte[] pixels, int width, int height, (int x0, int y0, int x1, int y1)[] mask)
    {
        var enemies = new List<(int Start, int Y, int Width)>();
        var others = new List<(int Start, int Y, int Width)>();
        int top = (int)(height * ScanTop);
        int bottom = (int)(height * ScanBottom);
        for (int y = top; y < bottom; y++)
        {
            int x = 0;
            while (x < width)
            {
                if (!IsEnemyHealth(pixels, (y * width + x) * 4))
                {
                    x++;
                    continue;
                }
                int start = x;
                int run = ScanRun(pixels, width, y, ref x, IsEnemyHealth);
                // Runs within 6 rows of an already rejected bar and overlapping it are skipped, so
                // the lower rows of that bar are not reconsidered.
                if (!IsChampionBar(pixels, width, height, mask, IsEnemyHealth, true, start, y, run)
                    || Overlaps(others, start, y, run))
                    continue;

                bool resource = HasResourceBar(pixels, width, height, start, y, run);
                bool teamBox = IsTeamBox(pixels, width, height, start, y, true);
                (double Warmth, double Brightness)? level = LevelBox(pixels, width, height, start, y);
                // A run is set aside when it has a gold frame above it (unless it has both a
                // resource bar and a warm level box), when its level box leans blue (red minus
                // blue below −10), or when it has neither a resource bar nor a warm box.
                if ((IsGoldFramed(pixels, width, start, y, run) && !(resource && teamBox))
                    || (level is { } box && box.Warmth < -10)
                    || (!resource && !teamBox))
                {
                    others.Add((start, y, run));
                }
                else if (!Overlaps(enemies, start, y, run))
                {
                    // Overlaps merges the several rows a bar spans, so each bar is counted once.
                    enemies.Add((start, y, run));
                    // A sixth distinct enemy bar makes the whole frame give no cluster, not a
                    // partial one.
                    if (enemies.Count > MaxEnemies) return null;
                }
            }
        }
        if (enemies.Count == 0) return null;

        // minX starts at 1 and maxX at 0, so the first centre sets both; bars centred at 0.4 and
        // 0.6 give X 0.5, XMin 0.4 and XMax 0.6.
        double sumX = 0, sumY = 0, minX = 1, maxX = 0;
        foreach (var (start, y, run) in enemies)
        {
            double centre = (start + run / 2.0) / width;
            sumX += centre;
            sumY += (y + 1.5) / height;
            minX = Math.Min(minX, centre);
            maxX = Math.Max(maxX, centre);
        }
        return new EnemyCluster(sumX / enemies.Count, sumY / enemies.Count, minX, maxX);
    }

    /// <summary>
    /// Each test can reject: width at most 54 px, and under 18 px only as a low-health bar; outside
    /// the mask; thin and even in height; framed; ending at a dim pixel; then a resource bar below
    /// or a level box over an empty row.
    /// </summary>
    private static bool IsChampionBar(byte[] pixels, int width, int height,
        (int x0, int y0, int x1, int y1)[] mask, Fill fill, bool enemy, int start, int y, int barWidth)
    {
        if (barWidth > MaxBarWidth) return false;
        if (barWidth < MinBarWidth
            && !IsLowHealthBar(pixels, width, height, start, y, barWidth, enemy))
            return false;
        if (Masked(mask, y, start, start + barWidth)) return false;
        if (!IsThinBand(pixels, width, height, fill, start, barWidth, y)) return false;
        if (!IsFramedBar(pixels, width, height, fill, enemy, start, y, barWidth)) return false;
        // A dim pixel must lie within 5 pixels after an enemy run's end, or within 2 after a
        // player run's end.
        if (!EndsInFrame(pixels, width, start + barWidth, y, enemy ? 5 : 2)) return false;
        return HasResourceBar(pixels, width, height, start, y, barWidth)
            || HasLevelBoxOverEmptyRow(pixels, width, height, fill, start, y, barWidth);
    }

    /// <summary>
    /// Pixels past the right edge are not tested, so a run that reaches the edge fails.
    /// </summary>
    private static bool EndsInFrame(byte[] pixels, int width, int end, int y, int within)
    {
        for (int x = end; x < Math.Min(width, end + within); x++)
        {
            if (IsDim(pixels, (y * width + x) * 4)) return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts a bar with no resource bar when a mostly dark block sits just left of it and the
    /// first row under its fill is mostly dark as well.
    /// </summary>
    private static bool HasLevelBoxOverEmptyRow(byte[] pixels, int width, int height,
        Fill fill, int start, int y, int barWidth)
    {
        if (start < 9) return false;
        int dim = 0;
        int total = 0;
        for (int row = y; row <= Math.Min(height - 1, y + 2); row++)
        {
            for (int x = start - 8; x <= start - 2; x++, total++)
            {
                if (IsDim(pixels, (row * width + x) * 4)) dim++;
            }
        }
        // At least 85% of the block, 7 columns by up to 3 rows, must be dim; with all 21 pixels
        // that means 18 or more.
        if (dim < total * 0.85) return false;

        // Steps down through rows that are still at least 70% fill, stopping at y + 8 at most, to
        // reach the first row under the bar.
        int below = y + 1;
        while (below < height && below <= y + 7
            && FillFraction(pixels, width, fill, start, below, barWidth) >= 0.7)
            below++;
        if (below >= height) return false;

        dim = 0;
        for (int x = start; x < start + barWidth; x++)
        {
            if (IsDim(pixels, (below * width + x) * 4)) dim++;
        }
        return dim >= barWidth * 0.85;
    }

    /// <summary>
    /// A blue resource colour also counts as dim, so a mana bar touching the run passes as frame.
    /// </summary>
    private static bool IsDim(byte[] p, int i)
        => (p[i + 2] < 120 && p[i + 1] < 120 && p[i] < 120) || IsResource(p, i);

    /// <summary>
    /// The run is 2 to <see cref="MaxBarHeight"/> pixels thick at its
    /// quarter points, with no more than 2 pixels between them.
    /// </summary>
    private static bool IsThinBand(byte[] pixels, int width, int height, Fill fill,
        int start, int barWidth, int y)
    {
        int thinnest = int.MaxValue;
        int thickest = 0;
        foreach (int quarter in new[] { 1, 2, 3 })
        {
            // For a 40 px run starting at 100 the probes are at 110, 120 and 130; a probe landing
            // in a bridged gap moves right to the next fill pixel, and if there is none before the
            // run ends, the run fails.
            int x = start + barWidth * quarter / 4;
            while (x < start + barWidth && !fill(pixels, (y * width + x) * 4)) x++;
            if (x >= start + barWidth) return false;

            int thickness = 1;
            // Counting stops once the thickness exceeds MaxBarHeight, so a tall patch is cut off
            // at 8 and rejected without being measured in full.
            for (int row = y - 1;
                row >= 0 && thickness <= MaxBarHeight && fill(pixels, (row * width + x) * 4);
                row--)
                thickness++;
            for (int row = y + 1;
                row < height && thickness <= MaxBarHeight && fill(pixels, (row * width + x) * 4);
                row++)
                thickness++;
            if (thickness < 2 || thickness > MaxBarHeight) return false;
            thinnest = Math.Min(thinnest, thickness);
            thickest = Math.Max(thickest, thickness);
        }
        // Thicknesses 4, 5 and 6 pass; 3, 4 and 6 fail because they differ by 3.
        return thickest - thinnest <= 2;
    }

    /// <summary>
    /// The pixel two to the left of the run must be dark, every channel under 70. The rows directly
    /// above and below must each be nearly empty or nearly full of fill, and at least one must be
    /// full.
    /// </summary>
    private static bool IsFramedBar(byte[] pixels, int width, int height, Fill fill,
        bool enemy, int start, int y, int barWidth)
    {
        // A neighbour row between 20% and 70% fill fails the run.
        static bool FrameOrFill(double fraction) => fraction <= 0.2 || fraction >= 0.7;

        // Keeps the probe at start − 2, and one pixel past the run's end, inside the row.
        if (start < 2 || start + barWidth + 1 >= width) return false;
        int left = (y * width + start - 2) * 4;
        if (pixels[left] >= 70 || pixels[left + 1] >= 70 || pixels[left + 2] >= 70)
        {
            int b = pixels[left];
            int g = pixels[left + 1];
            int r = pixels[left + 2];
            // An enemy bar may instead sit in a dark red frame, e.g. blue 30, green 30, red 90; it
            // then also needs both a resource bar and a warm level box.
            bool darkRedFrame = enemy && r < 120 && g < 60 && b < 60 && r >= g + 25 && r >= b + 25;
            if (!darkRedFrame
                || !HasResourceBar(pixels, width, height, start, y, barWidth)
                || !IsTeamBox(pixels, width, height, start, y, true))
                return false;
        }
        double above = FillFraction(pixels, width, fill, start, y - 1, barWidth);
        double below = FillFraction(pixels, width, fill, start, y + 1, barWidth);
        return FrameOrFill(above) && FrameOrFill(below) && (above >= 0.7 || below >= 0.7);
    }

    /// <summary>
    /// Share of pixels on one row in [start, start + barWidth) that pass fill; the width passed in
    /// is a run length, so it is at least 1.
    /// </summary>
    private static double FillFraction(byte[] pixels, int width, Fill fill,
        int start, int row, int barWidth)
    {
        int count = 0;
        for (int x = start; x < start + barWidth; x++)
        {
            if (fill(pixels, (row * width + x) * 4)) count++;
        }
        return (double)count / barWidth;
    }

    /// <summary>
    /// Looks 2 to 7 rows below the run for resource pixels covering at least 45% of the health
    /// width, counted over a span 2 px wider on each side; a 40 px bar needs 18.
    /// </summary>
    private static bool HasResourceBar(byte[] pixels, int width, int height,
        int x, int y, int healthWidth)
    {
        int left = Math.Max(0, x - 2);
        int right = Math.Min(width, x + healthWidth + 2);
        for (int row = y + 2; row <= Math.Min(height - 1, y + 7); row++)
        {
            int i = (row * width + x) * 4;
            // A row is counted only if one of its three pixels from the run's start is
            // resource-coloured, so the resource bar must begin under the health bar.
            if (!IsResourceBar(pixels, i) && !IsResourceBar(pixels, i + 4)
                && !IsResourceBar(pixels, i + 8))
                continue;
            int count = 0;
            for (int col = left; col < right; col++)
            {
                if (IsResourceBar(pixels, (row * width + col) * 4)) count++;
            }
            if (count >= healthWidth * 0.45) return true;
        }
        return false;
    }

    /// <summary>
    /// A short run followed by the bar's empty part, together as wide as a
    /// whole bar.
    /// </summary>
    private static bool IsLowHealthBar(byte[] pixels, int width, int height,
        int start, int y, int barWidth, bool enemy)
    {
        // Runs under 4 px are never accepted.
        if (barWidth < 4) return false;
        int x = start + barWidth;
        int edge = 0;
        // Up to 3 lighter pixels (brightest channel at least 45) are taken as the bar's edge, then
        // every darker pixel that follows as its empty part.
        while (edge < 3 && x < width && MaxChannel(pixels, (y * width + x) * 4) >= 45)
        {
            x++;
            edge++;
        }
        int empty = 0;
        while (x < width && MaxChannel(pixels, (y * width + x) * 4) < 45)
        {
            x++;
            empty++;
        }
        // When an edge was found, the empty part must be at least 6 px and a level box of the
        // matching team colour must sit to the left.
        if (edge > 0 && (empty < 6 || !IsTeamBox(pixels, width, height, start, y, enemy)))
            return false;
        int total = barWidth + edge + empty;
        // A 10 px run with no edge and 20 empty pixels totals 30 and passes; one with 8 empty
        // pixels totals 18 and fails.
        return total >= 24 && total <= MaxBarWidth;
    }

    /// <summary>
    /// Brightest of blue, green and red; alpha at i + 3 is ignored.
    /// </summary>
    private static int MaxChannel(byte[] p, int i)
        => Math.Max(p[i], Math.Max(p[i + 1], p[i + 2]));

    /// <summary>
    /// Average red-minus-blue and brightness of the level box left of a bar.
    /// </summary>
    private static (double Warmth, double Brightness)? LevelBox(
        byte[] p, int width, int height, int start, int y)
    {
        // Averages over the 6 × 3 block in columns start − 8 to start − 3 and rows y to y + 2;
        // null when that block would leave the frame.
        if (start < 8 || y + 2 >= height) return null;
        double warmth = 0;
        double brightness = 0;
        int count = 0;
        for (int row = y; row <= y + 2; row++)
        {
            for (int x = start - 8; x <= start - 3; x++, count++)
            {
                int i = (row * width + x) * 4;
                warmth += p[i + 2] - p[i];
                brightness += MaxChannel(p, i);
            }
        }
        return (warmth / count, brightness / count);
    }

    /// <summary>
    /// Both sides need an average brightness under 120; an enemy box needs red to exceed blue by 20
    /// to 60, and the player's box needs blue to exceed red by at least 12.
    /// </summary>
    private static bool IsTeamBox(byte[] p, int width, int height, int start, int y, bool enemy)
    {
        if (LevelBox(p, width, height, start, y) is not { } box || box.Brightness >= 120)
            return false;
        return enemy
            ? box.Warmth >= 20 && box.Warmth <= 60
            : box.Warmth <= -12;
    }

    /// <summary>
    /// Only IsHealth pixels on the run's row count, so a pixel failing the green test has passed
    /// the yellow one; returns 0 when none qualify.
    /// </summary>
    private static double YellowFraction(byte[] p, int width, int start, int y, int barWidth)
    {
        int notGreen = 0;
        int health = 0;
        for (int x = start; x < start + barWidth; x++)
        {
            int i = (y * width + x) * 4;
            if (!IsHealth(p, i)) continue;
            health++;
            int b = p[i];
            int g = p[i + 1];
            int r = p[i + 2];
            if (!(g >= 70 && g > r * 1.2 && g > b * 1.25)) notGreen++;
        }
        return health == 0 ? 0 : (double)notGreen / health;
    }

    /// <summary>
    /// Same bar when the rows are at most 6 apart and the half-open spans overlap; spans that only
    /// meet end to start do not.
    /// </summary>
    private static bool Overlaps(List<(int Start, int Y, int Width)> bars,
        int start, int y, int barWidth)
    {
        foreach (var bar in bars)
        {
            if (Math.Abs(bar.Y - y) <= 6 && start < bar.Start + bar.Width
                && bar.Start < start + barWidth)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Over the run's row and the rows above and below it, at least 15% of pixels need green at 115
    /// or more; a 40 px run over three rows needs 18 of 120.
    /// </summary>
    private static bool HasBrightFill(byte[] p, int width, int height, int start, int y, int barWidth)
    {
        int bright = 0;
        int total = 0;
        for (int row = Math.Max(0, y - 1); row <= Math.Min(height - 1, y + 1); row++)
        {
            for (int x = start; x < start + barWidth; x++, total++)
            {
                if (p[(row * width + x) * 4 + 1] >= 115) bright++;
            }
        }
        return bright >= total * 0.15;
    }

    /// <summary>
    /// Climbs to the top row that is still at least half enemy red, then tests the one or two rows
    /// above it for gold.
    /// </summary>
    private static bool IsGoldFramed(byte[] p, int width, int start, int y, int barWidth)
    {
        int top = y;
        while (top > 0 && FillFraction(p, width, IsEnemyHealth, start, top - 1, barWidth) >= 0.5)
            top--;
        for (int row = top - 1; row >= Math.Max(0, top - 2); row--)
        {
            int gold = 0;
            for (int x = start; x < start + barWidth; x++)
            {
                int i = (row * width + x) * 4;
                int b = p[i];
                int g = p[i + 1];
                int r = p[i + 2];
                // Red 200, green 160, blue 100 counts as gold: green is 80% of red and blue is
                // under 85% of green.
                if (r >= 100 && g >= r * 0.65 && g <= r * 0.95 && b <= g * 0.85) gold++;
            }
            if (gold >= barWidth * 0.5) return true;
        }
        return false;
    }

    /// <summary>
    /// Bytes are BGRA, so offset i is blue and i + 2 is red. The yellow branch takes pixels like
    /// red 200, green 180, blue 40.
    /// </summary>
    private static bool IsHealth(byte[] p, int i)
    {
        byte b = p[i];
        byte g = p[i + 1];
        byte r = p[i + 2];
        bool green = g >= 70 && g > r * 1.2 && g > b * 1.25;
        bool yellow = r >= 120 && g >= 100 && b <= 100 && Math.Abs(r - g) <= 90;
        return green || yellow;
    }

    /// <summary>
    /// Red 200 passes when green and blue are each at most 110.
    /// </summary>
    private static bool IsEnemyHealth(byte[] p, int i)
    {
        byte b = p[i];
        byte g = p[i + 1];
        byte r = p[i + 2];
        return r >= 110 && g <= r * 0.55 && b <= r * 0.55;
    }

    private static bool IsResourceBar(byte[] p, int i)
        => IsResource(p, i) || IsEnergy(p, i) || IsWhiteResource(p, i);

    /// <summary>
    /// Light grey to white: every channel at least 120 and within 40 of the others.
    /// </summary>
    private static bool IsWhiteResource(byte[] p, int i)
    {
        byte b = p[i];
        byte g = p[i + 1];
        byte r = p[i + 2];
        byte min = Math.Min(r, Math.Min(g, b));
        byte max = Math.Max(r, Math.Max(g, b));
        return min >= 120 && max - min <= 40;
    }

    /// <summary>
    /// Same test as the yellow branch of IsHealth.
    /// </summary>
    private static bool IsEnergy(byte[] p, int i)
    {
        byte b = p[i];
        byte g = p[i + 1];
        byte r = p[i + 2];
        return r >= 120 && g >= 100 && b <= 100 && Math.Abs(r - g) <= 90;
    }

    /// <summary>
    /// Blue-dominant pixels, e.g. blue 200, green 120, red 60.
    /// </summary>
    private static bool IsResource(byte[] p, int i)
    {
        byte b = p[i];
        byte g = p[i + 1];
        byte r = p[i + 2];
        return b >= 90 && b > r * 1.35 && g >= r && b > g * 1.1;
    }

    /// <summary>
    /// Keeps the last 240 characters of ffmpeg's error output for the log.
    /// </summary>
    private static string Tail(string value)
        => value.Length <= 240 ? value : value.Substring(value.Length - 240);
}
