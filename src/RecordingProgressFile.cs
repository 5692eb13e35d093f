using System.Text.Json;

namespace BelneLio;

/// <summary>
/// Marker on disk so a replay can tell a recording is still being written.
/// </summary>
/// <remarks>
/// A finished recording deletes this; a run killed mid-recording leaves it.
/// </remarks>
public static class RecordingProgressFile
{
    public const string Name = "recording.json";

    static string PathFor(string sessionDir) => Path.Combine(sessionDir, Name);

    public static void Write(string sessionDir, RecordingProgress progress)
    {
        try
        {
            Directory.CreateDirectory(sessionDir);
            // Failures are only logged, so a recording goes on even when its marker cannot be
            // written.
            File.WriteAllText(PathFor(sessionDir), JsonSerializer.Serialize(progress));
        }
        catch (Exception e) { Logger.Log("[record] could not write recording.json: " + e.Message); }
    }

    public static RecordingProgress? Read(string sessionDir)
    {
        try
        {
            string path = PathFor(sessionDir);
            if (!File.Exists(path)) return null;
            // A corrupt or partial marker is logged and reads as null, the same as no marker.
            return JsonSerializer.Deserialize<RecordingProgress>(File.ReadAllText(path));
        }
        catch (Exception e)
        {
            Logger.Log($"[record] unreadable {Name} in {Path.GetFileName(sessionDir)}: {e.Message}");
            return null;
        }
    }

    public static void Clear(string sessionDir)
    {
        try
        {
            string path = PathFor(sessionDir);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception e) { Logger.Log("[record] could not clear recording.json: " + e.Message); }
    }

    /// <summary>Refreshes the marker's write time, if the marker exists, so it does not go stale.</summary>
    public static void Touch(string sessionDir)
    {
        try
        {
            string path = PathFor(sessionDir);
            // Only the write time changes; the content stays as last written, and a missing marker
            // is never recreated.
            if (File.Exists(path)) File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        }
        catch { }
    }

    /// <summary>How often <see cref="RecordingProgress"/> is refreshed while a recording is running.</summary>
    public static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A <c>recording.json</c> that has gone this long without a refresh is treated as stale.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(3);

    /// <summary>Whether a recording marker has stopped being refreshed — see <see cref="StaleAfter"/>.</summary>
    public static bool IsStale(string sessionDir)
    {
        try
        {
            // Same check as the one read by Write, Read and Clear; a missing marker counts as not
            // stale, and so does any error.
            string path = Path.Combine(sessionDir, Name);
            if (!File.Exists(path)) return false;
            // With writes every 30 seconds, a 3 minute limit allows several missed refreshes
            // before a recording is judged dead.
            return DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > StaleAfter;
        }
        catch { return false; }
    }

    /// <summary>
    /// Every video part in a session, in order: <c>capture.mp4</c>, then <c>capture-2.mp4</c>,
    /// <c>capture-3.mp4</c>, and so on until a number is missing.
    /// </summary>
    public static IReadOnlyList<string> PartsOnDisk(string sessionDir)
    {
        var parts = new List<string>();
        // Parts from capture-2 on are still scanned when capture.mp4 itself is missing.
        string first = Path.Combine(sessionDir, "capture.mp4");
        if (File.Exists(first)) parts.Add(first);
        // Numbering starts at 2 because the first part has no suffix; the first gap ends the scan,
        // so later parts past a hole are never listed.
        for (int n = 2; ; n++)
        {
            string next = Path.Combine(sessionDir, $"capture-{n}.mp4");
            if (!File.Exists(next)) break;
            parts.Add(next);
        }
        return parts;
    }
}
