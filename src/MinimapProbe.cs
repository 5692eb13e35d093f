using System.Diagnostics;

namespace BelneLio;

/// <summary>
/// Finds where the minimap sits in a match recording. Several frames are averaged,
/// because most of a single game frame is terrain whose edges would compete with
/// the minimap's border. The result is in fractions of the frame.
/// </summary>
public static class MinimapProbe
{
    /// <summary>Height the probe frames are scaled to.</summary>
    private const int ProbeHeight = 720;
    /// <summary>Luminance step (0–255) between neighbouring pixels that counts as an edge.</summary>
    private const double EdgeThreshold = 20;
    /// <summary>Minimum fraction of a candidate border that must be present.</summary>
    private const double MinCoverage = 0.5;

    /// <summary>Fractions into the match to sample frames at. Recordings shorter
    /// than 240s are sampled at 45s/90s/135s instead.</summary>
    private static readonly double[] Fractions = { 0.12, 0.25, 0.38, 0.52, 0.65, 0.78 };

    public static async Task<MinimapRect?> MeasureAsync(string ffmpegBin, string videoPath, int durationSec)
    {
        // At 600 s this samples 72, 150, 228, 312, 390 and 468 s; short clips keep only times at
        // least 5 s before the end, so anything under about 95 s has too few samples.
        var times = durationSec >= 240
            ? Fractions.Select(f => (int)(durationSec * f)).ToList()
            : new[] { 45, 90, 135 }.Where(t => t < durationSec - 5).ToList();
        var frames = new List<float[]>();
        var width = 0;
        foreach (var t in times)
        {
            var frame = await GrabFrameAsync(ffmpegBin, videoPath, t);
            if (frame == null) continue;
            // The first usable frame fixes the width, and later frames of another width are
            // skipped so the per-pixel average lines up.
            if (width == 0) width = frame.Value.Width;
            else if (frame.Value.Width != width) continue; // frame size changed mid-recording
            frames.Add(ToFloatRgbMean(frame.Value.Bgra, width, ProbeHeight));
        }
        // Fewer than three frames average away too little terrain to trust the border.
        if (frames.Count < 3)
        {
            Logger.Log($"[minimap] only {frames.Count} usable frames — leaving it unset");
            return null;
        }
        var result = Measure(frames, width, ProbeHeight);
        Logger.Log(result == null
            ? "[minimap] no minimap border found — leaving it unset"
            : $"[minimap] x={result.X:F3} y={result.Y:F3} w={result.W:F3} h={result.H:F3} from {frames.Count} frames");
        return result;
    }

    /// <summary>One frame, downscaled to probe size, as tightly packed bgra32.</summary>
    private static async Task<(byte[] Bgra, int Width)?> GrabFrameAsync(string ffmpegBin, string videoPath, int atSeconds)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegBin,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in new[]
        {
            "-v", "error", "-ss", atSeconds.ToString(), "-i", videoPath,
            "-frames:v", "1",
            "-vf", $"scale=-2:{ProbeHeight}",
            "-f", "rawvideo", "-pix_fmt", "bgra", "-",
        }) psi.ArgumentList.Add(a);

        try
        {
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start ffmpeg");
            // Process priority is handed to Recorder so the grab does not compete with the game.
            Recorder.YieldToGame(process);
            // stderr is drained concurrently so a full error pipe cannot stall ffmpeg while stdout
            // is read.
            var stderrTask = process.StandardError.ReadToEndAsync();
            using var buffer = new MemoryStream();
            await process.StandardOutput.BaseStream.CopyToAsync(buffer);
            await process.WaitForExitAsync();
            await stderrTask;
            var bytes = buffer.ToArray();
            const int columnBytes = ProbeHeight * 4; // bytes per pixel column of the frame
            // Output must be whole columns of ProbeHeight pixels: a 1280x720 frame is 3,686,400
            // bytes, giving width 1280.
            return bytes.Length == 0 || bytes.Length % columnBytes != 0 ? null : (bytes, bytes.Length / columnBytes);
        }
        catch (Exception ex)
        {
            Logger.Log("[minimap] frame grab error: " + ex.Message);
            return null;
        }
    }

    /// <summary>bgra32 → luminance (mean of RGB) as floats.</summary>
    private static float[] ToFloatRgbMean(byte[] bgra, int width, int height)
    {
        var gray = new float[width * height];
        // Only B, G and R are used; the alpha byte at p + 3 is skipped.
        for (int i = 0, p = 0; i < gray.Length; i++, p += 4)
            gray[i] = (bgra[p] + bgra[p + 1] + bgra[p + 2]) / 3f;
        return gray;
    }

    // Border search, on the mean frame:
    // • left border: the column in the bottom-right band with the most vertical
    //   edge coverage between 0.6h and 0.95h
    // • top border: the row between 0.4h and 0.75h with the most horizontal edge
    //   coverage across the strip right of the left border
    private static MinimapRect? Measure(List<float[]> frames, int w, int h)
    {
        var avg = new float[w * h];
        foreach (var f in frames)
            for (var i = 0; i < avg.Length; i++) avg[i] += f[i];
        for (var i = 0; i < avg.Length; i++) avg[i] /= frames.Count;

        var vTop = (int)(0.60 * h);
        var vBot = (int)(0.95 * h);
        // colLo stays at least 1, and colHi at most w - 1, so the x - 1 and x + 1 neighbours stay
        // inside the row.
        var colLo = Math.Max(1, w - (int)(0.50 * h)); // the minimap is at most 0.5h wide
        var colHi = Math.Min(w - (int)(0.15 * h), w - 1); // …and at least 0.15h wide
        var x1 = -1;
        var best = 0d;
        for (var x = colLo; x < colHi; x++)
        {
            var above = 0;
            for (var y = vTop; y < vBot; y++)
                if (Math.Abs(avg[y * w + x + 1] - avg[y * w + x - 1]) > EdgeThreshold) above++;
            // Coverage is the fraction of rows in 0.6h–0.95h showing an edge in this column; ties
            // keep the leftmost column.
            var cover = (double)above / (vBot - vTop);
            if (cover > best) { best = cover; x1 = x; }
        }
        if (x1 < 0 || best < MinCoverage) return null;

        // The strip starts 3 pixels right of the left border and stops 6 short of the frame edge,
        // so the vertical border and frame edge do not count as row edges.
        var stripL = x1 + 3;
        var stripR = w - 6;
        double RowCover(int y)
        {
            var c = 0;
            for (var x = stripL; x < stripR; x++)
                if (Math.Abs(avg[(y + 1) * w + x] - avg[(y - 1) * w + x]) > EdgeThreshold) c++;
            return (double)c / (stripR - stripL);
        }

        var scanLo = (int)(0.40 * h);
        var scanHi = (int)(0.75 * h);
        var topRow = -1;
        var topCov = 0d;
        for (var y = scanLo; y < scanHi; y++)
        {
            var cover = RowCover(y);
            if (cover > topCov) { topCov = cover; topRow = y; }
        }
        if (topRow < 0 || topCov < MinCoverage) return null;

        // Bottom border, if one is even there; otherwise the frame's last row.
        // When the resulting height is not within 0.8–1.25 of the width, the top
        // row is derived from the bottom so that the minimap comes out square.
        var bottomRow = h - 1;
        var bottomCov = 0d;
        var botLo = (int)(0.85 * h);
        // botHi stops at h - 2 so RowCover's y + 1 stays inside the frame.
        var botHi = h - 2;
        for (var y = botLo; y < botHi; y++)
        {
            var cover = RowCover(y);
            if (cover > bottomCov) { bottomCov = cover; bottomRow = y; }
        }
        if (bottomCov < MinCoverage) bottomRow = h - 1;

        var sizeX = w - x1;
        var sizeY = bottomRow - topRow + 1;
        // At h = 720 with sizeX 200, a height outside 160–250 is replaced by 200 rows ending at
        // bottomRow.
        if (sizeY < 0.8 * sizeX || sizeY > 1.25 * sizeX) { topRow = bottomRow - sizeX + 1; sizeY = sizeX; }
        // Sanity: a real minimap is a sensible size.
        if (sizeX < 0.15 * h || sizeX > 0.5 * h) return null;

        // X and W are fractions of width, Y and H of height, so a square minimap gives W different
        // from H unless the frame is square.
        return new MinimapRect(
            Math.Round((double)x1 / w, 3),
            Math.Round((double)topRow / h, 3),
            Math.Round((double)sizeX / w, 3),
            Math.Round((double)sizeY / h, 3));
    }
}
