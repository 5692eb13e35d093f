namespace BelneLio;

using System.Text.Json;

/// <summary>
/// What Uploader.UploadHlsAsync needs to send one finished recording, written next to the
/// session's segments so a recording that never reaches the server can still go up later.
/// All paths are relative to the session folder.
/// </summary>
public sealed record PendingUpload(
    string HlsDirName,
    IReadOnlyList<string> Files,
    SummonerInfo? Summoner,
    string? RiotMatchId,
    int DurationSec,
    LiveGameSnapshot? LiveSnapshot,
    string? HighlightDirName,
    IReadOnlyList<string> HighlightFiles,
    int HighlightDurationSec,
    IReadOnlyList<HighlightEvent> HighlightEvents,
    string? ClipsDirName = null,
    IReadOnlyList<HighlightClipUpload>? Clips = null,
    MinimapRect? Minimap = null,
    double? GameClockAtStart = null,
    ChampionTrack? ChampionTrack = null);

public static class PendingUploads
{
    private const string ManifestName = "upload.json";

    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(7);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Save the upload parameters next to the session. Writing again replaces the same file.
    /// </summary>
    public static void Write(string sessionDir, PendingUpload pending)
    {
        try
        {
            // Any write failure is only logged, so the session then has no manifest and can't be
            // retried unless an earlier manifest is already there.
            File.WriteAllText(Path.Combine(sessionDir, ManifestName), JsonSerializer.Serialize(pending, Json));
        }
        catch (Exception e)
        {
            Logger.Log($"[upload] could not write the retry manifest: {e.Message}");
        }
    }

    /// <summary>
    /// Walk the work folder and retry every session folder still on disk. A session whose
    /// upload succeeds is deleted; failures stay for the next run, and folders untouched for
    /// longer than a week are given up on and deleted.
    /// </summary>
    public static async Task RecoverAsync(string workDir, EnvConfig config, CancellationToken token)
    {
        if (!Directory.Exists(workDir)) return;

        string[] sessions;
        try
        {
            sessions = Directory.GetDirectories(workDir);
        }
        catch (Exception e)
        {
            Logger.Log($"[upload] could not read {workDir}: {e.Message}");
            return;
        }

        if (sessions.Length == 0) return;
        Logger.Log($"[upload] {sessions.Length} unfinished session(s) on disk, trying them in the background");

        var recovered = 0;
        var dropped = 0;
        foreach (var sessionDir in sessions)
        {
            // Stopping early leaves the untried sessions on disk untouched for the next run.
            if (token.IsCancellationRequested) return;

            // Age is checked only after a failed attempt, so an old session still gets one last
            // try before it is deleted.
            if (await TryUploadAsync(sessionDir, config))
            {
                recovered++;
                Delete(sessionDir);
                continue;
            }

            // LastTouchedUtc returns DateTime.MinValue when the folder can't be read, which makes
            // the age far over a week and gets it deleted.
            var age = DateTime.UtcNow - LastTouchedUtc(sessionDir);
            if (age > KeepFor)
            {
                Logger.Log($"[upload] giving up on {Path.GetFileName(sessionDir)} after {age.TotalDays:N0} days, deleting it");
                Delete(sessionDir);
                dropped++;
            }
        }

        if (recovered > 0 || dropped > 0)
            Logger.Log($"[upload] recovery finished: {recovered} uploaded, {dropped} deleted, {sessions.Length - recovered - dropped} kept for later");
    }

    private static async Task<bool> TryUploadAsync(string sessionDir, EnvConfig config)
    {
        var manifestPath = Path.Combine(sessionDir, ManifestName);
        // A folder without a manifest never uploads, so it only leaves through the one-week age
        // rule.
        if (!File.Exists(manifestPath))
            return false;

        PendingUpload? pending;
        try
        {
            // A manifest holding JSON null deserializes to null and is treated like a missing one.
            pending = JsonSerializer.Deserialize<PendingUpload>(File.ReadAllText(manifestPath));
        }
        catch (Exception e)
        {
            Logger.Log($"[upload] {Path.GetFileName(sessionDir)}: unreadable manifest ({e.Message})");
            return false;
        }
        if (pending is null)
            return false;

        var hlsDir = Path.Combine(sessionDir, pending.HlsDirName);
        if (!Directory.Exists(hlsDir))
        {
            Logger.Log($"[upload] {Path.GetFileName(sessionDir)}: the HLS folder is gone, nothing to upload");
            return false;
        }

        var highlightDir = pending.HighlightDirName is null ? null : Path.Combine(sessionDir, pending.HighlightDirName);
        // Highlight files are sent only while their folder still exists; if it is gone, the
        // recording goes up without them.
        var highlightFiles = highlightDir is not null && Directory.Exists(highlightDir)
            ? (pending.HighlightFiles ?? Array.Empty<string>())
            : Array.Empty<string>();
        var clipsDir = pending.ClipsDirName is null ? null : Path.Combine(sessionDir, pending.ClipsDirName);
        if (clipsDir is not null && !Directory.Exists(clipsDir))
            clipsDir = null;
        HighlightUpload? highlight = null;
        // A highlight block is built when any of files, clips or events remain, so events alone
        // still travel; with no highlight folder the session folder stands in as its base.
        if (highlightFiles.Count > 0 || clipsDir is not null
            || (pending.HighlightEvents is { Count: > 0 }))
            highlight = new HighlightUpload(
                highlightDir ?? sessionDir, highlightFiles, pending.HighlightDurationSec,
                pending.HighlightEvents ?? Array.Empty<HighlightEvent>(),
                clipsDir, clipsDir is not null ? (pending.Clips ?? Array.Empty<HighlightClipUpload>()) : Array.Empty<HighlightClipUpload>(),
                pending.GameClockAtStart);

        Logger.Log($"[upload] retrying {Path.GetFileName(sessionDir)} (match {pending.RiotMatchId ?? "unknown"})");
        return await Uploader.UploadHlsAsync(
            hlsDir, pending.Files, pending.Summoner, pending.RiotMatchId, pending.DurationSec,
            pending.LiveSnapshot, highlight, config, pending.Minimap, pending.ChampionTrack,
            false);
    }

    // newest write anywhere in the folder, or the folder's own timestamp when it holds no files.
    private static DateTime LastTouchedUtc(string sessionDir)
    {
        try
        {
            return Directory.GetFiles(sessionDir, "*", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f).LastWriteTimeUtc)
                .DefaultIfEmpty(Directory.GetLastWriteTimeUtc(sessionDir))
                .Max();
        }
        catch
        {
            return DateTime.MinValue; // unreadable, and a folder that won't answer isn't worth keeping.
        }
    }

    private static void Delete(string sessionDir)
    {
        try { Directory.Delete(sessionDir, recursive: true); }
        catch (Exception e) { Logger.Log($"[upload] could not delete {sessionDir}: {e.Message}"); }
    }
}
