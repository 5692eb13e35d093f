using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace BelneLio.Tests;

/// <summary>
/// Runs the upload server stand-in (stubs/UploadServer) on a free loopback port and points the
/// agent's SUPABASE_FUNCTION_URL at it until disposed.
/// </summary>
public sealed class UploadServerProcess : IDisposable
{
    private readonly Process _process;
    private readonly TempDir _data = new();

    public UploadServerProcess()
    {
        string exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "UploadServer.exe" : "UploadServer");
        _process = Process.Start(new ProcessStartInfo(exe, ["http://127.0.0.1:0", _data.Path]) { RedirectStandardOutput = true })!;
        string? line;
        while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("listening on ")) { }
        FunctionUrl = line!["listening on ".Length..] + "/functions/v1/agent-upload";
        Environment.SetEnvironmentVariable("SUPABASE_FUNCTION_URL", FunctionUrl);
    }

    public string FunctionUrl { get; }

    public IEnumerable<string> VideoIds => Directory.GetDirectories(Path.Combine(_data.Path, "videos")).Select(Path.GetFileName)!;

    public JsonObject Video(string videoId) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(_data.Path, "videos", videoId, "video.json")))!.AsObject();

    /// <summary>Where the server keeps an uploaded file.</summary>
    public string Stored(string videoId, string kind, string fileName) => Path.Combine(_data.Path, "videos", videoId, kind, fileName);

    public string ErrorsPath => Path.Combine(_data.Path, "errors.json");

    /// <summary>Asks for a video as the agent would, for tests that start past that step.</summary>
    public async Task<string> RequestVideoAsync(string token, string sessionKey)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("x-upload-token", token);
        using var response = await http.PostAsJsonAsync(FunctionUrl, new { action = "request-video", playerPuuid = "p-1", sessionKey });
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!["videoId"]!.GetValue<string>();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SUPABASE_FUNCTION_URL", "");
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        _data.Dispose();
    }
}
