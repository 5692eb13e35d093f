using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;

namespace BelneLio;

public sealed record UpdateManifest(
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] string Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("url")] string Url,
    [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string Sha256);

public static class Updater
{
    /// <summary>
    /// The running exe cannot be deleted, so it is renamed with this suffix and removed on a later
    /// start.
    /// </summary>
    private const string RetiredSuffix = ".old"; // The name CleanUpAfterUpdate deletes on the next start.
    /// <summary>
    /// Once a version reaches this count it is skipped until the manifest names another version.
    /// </summary>
    private const int MaxHashFailures = 3;       // The hash failures tolerated per published version.
    private static readonly TimeSpan DownloadDeadline = TimeSpan.FromMinutes(15);

    // A hash mismatch is retried after the next launch because we cannot distinguish a publish in
    // progress from transit corruption. The failures are remembered so a consistently wrong upload
    // stops being fetched on every start.
    private static readonly string HashFailurePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneLio", "update-hash-failures.txt");

    // The current application version from the assembly version.
    public static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    // DefaultManifestUrl is where the update manifest lives. We read it from the
    // UpdateBaseUrl assembly metadata that the build sets. UPDATE_URL in EnvConfig overrides this per device.
    private static string DefaultManifestUrl()
    {
        var baseUrl = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                          .FirstOrDefault(a => a.Key == "UpdateBaseUrl")?.Value ?? "";
        // An empty result turns updating off unless UPDATE_URL supplies a URL.
        return baseUrl.Length == 0 ? "" : baseUrl.TrimEnd('/') + "/version.json";
    }

    // Remove the previous copy left by the update helper.
    public static bool CleanUpAfterUpdate()
    {
        try
        {
            var oldPath = Environment.ProcessPath + RetiredSuffix;
            if (!File.Exists(oldPath)) return false;
            File.Delete(oldPath);
            return true;
        }
        catch { return false; }
    }

    // Check whether a newer version is published, install it, and restart when one is found. True means
    // the new process started and this one should exit; false means there is nothing to do.
    public static async Task<bool> TryUpdateAsync(EnvConfig config, CancellationToken token)
    {
        // A Store or Sideloading install is updated by AppInstaller.
        if (Packaged.IsPackaged) return false;
        var manifestUrl = config.Get("UPDATE_URL", DefaultManifestUrl());
        if (manifestUrl.Length == 0) return false;
        // Checked after the URL, so AUTO_UPDATE=0 turns updating off even when a URL is set.
        if (config.GetInt("AUTO_UPDATE", 1) == 0) return false;

        var currentPath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(currentPath) || !currentPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return false; // Not run as a published exe (plain `dotnet` during development), so do not update.

        var staged = currentPath + ".new";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            var manifest = await http.GetFromJsonAsync<UpdateManifest>(manifestUrl, token);
            // Deserialization can leave properties null even though the record types are
            // non-nullable, so each is checked.
            if (manifest?.Version is null || manifest.Url is null || manifest.Sha256 is null)
            {
                Logger.Log("[update] manifest is missing version, url or sha256 — skipping");
                return false;
            }
            if (!IsNewer(manifest.Version, CurrentVersion))
            {
                Logger.Log($"[update] already on {CurrentVersion} (published: {manifest.Version})");
                return false;
            }

            var failures = HashFailureCount(manifest.Version);
            if (failures >= MaxHashFailures)
            {
                Logger.Log($"[update] {manifest.Version} failed its hash check {failures} times — " +
                           "leaving it alone until a different version is published");
                return false;
            }

            Logger.Log($"[update] {CurrentVersion} -> {manifest.Version}, downloading");
            AgentState.StatusText = "업데이트 내려받는 중";
            // Bound the whole download separately from repeated worker-cycle cancellations.
            using var download = CancellationTokenSource.CreateLinkedTokenSource(token);
            download.CancelAfter(DownloadDeadline);
            // The download goes to a ".new" file beside the exe so the running file is only
            // replaced after the hash matches.
            await using (var response = await http.GetStreamAsync(manifest.Url, download.Token))
            await using (var file = File.Create(staged))
                await response.CopyToAsync(file, download.Token);

            var actual = await Sha256OfAsync(staged);
            if (!string.Equals(actual, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // Counted per version; at three recorded mismatches, for example, later starts
                // stop downloading that version.
                RecordHashFailure(manifest.Version);
                Logger.Log($"[update] hash mismatch (expected {manifest.Sha256}, got {actual}) — discarding " +
                           $"(attempt {failures + 1} of {MaxHashFailures})");
                TryDelete(staged);
                return false;
            }

            var oldPath = currentPath + RetiredSuffix;
            TryDelete(oldPath);
            // Renaming the running exe works on Windows where deleting it does not, and it frees
            // the original name for the staged file.
            File.Move(currentPath, oldPath);
            try
            {
                File.Move(staged, currentPath);
            }
            catch
            {
                // Moves the old exe back so a failed swap still leaves a runnable file at the
                // original path.
                File.Move(oldPath, currentPath);
                throw;
            }

            // A successful install clears the failure count, so the next version starts from zero.
            TryDelete(HashFailurePath);
            Logger.Log($"[update] installed {manifest.Version}, restarting");
            Process.Start(new ProcessStartInfo { FileName = currentPath, UseShellExecute = true });
            return true;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Our deadline fired because the worker-cycle token had not cancelled it.
            Logger.Log($"[update] download did not finish within {DownloadDeadline.TotalMinutes:0} minutes — " +
                       $"staying on {CurrentVersion}");
            TryDelete(staged);
            return false;
        }
        catch (OperationCanceledException)
        {
            TryDelete(staged);
            return false;
        }
        catch (Exception ex)
        {
            Logger.Log($"[update] skipped: {ex.Message}");
            TryDelete(staged);
            return false;
        }
    }

    private static int HashFailureCount(string version)
    {
        try
        {
            var parts = File.ReadAllText(HashFailurePath).Split(' ');
            // The file holds "version count"; a count for another version reads as zero, so a new
            // release starts fresh.
            return parts.Length == 2 && parts[0] == version && int.TryParse(parts[1], out var count) ? count : 0;
        }
        catch { return 0; } // A missing or unreadable file counts as "no failures yet".
    }

    private static void RecordHashFailure(string version)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HashFailurePath)!);
            // Only one version is tracked, so recording a failure for a new version replaces the
            // old entry.
            File.WriteAllText(HashFailurePath, $"{version} {HashFailureCount(version) + 1}");
        }
        catch { } // Best-effort as a missing record only means one extra retry.
    }

    // Compare dotted version numbers numerically so 1.0.10 is newer than 1.0.9.
    private static bool IsNewer(string candidate, string current)
    {
        // Non-numeric parts read as 0, and missing parts are padded with 0, so "1.2" equals
        // "1.2.0".
        static int[] Parse(string v) => v.Split('.').Select(part => int.TryParse(part, out var x) ? x : 0).ToArray();
        var a = Parse(candidate);
        var b = Parse(current);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        // Equal versions are not newer, so no reinstall happens.
        return false;
    }

    private static async Task<string> Sha256OfAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream);
        // Lowercase hex; the comparison ignores case anyway, and the manifest value is trimmed.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}
