// Stand-in for the agent's upload function and its storage: not the real server. It does that
// server's work from what the agent sends, keeping its state as files in a data folder, so the
// agent's own uploads can run against it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace BelneLio.Stubs;

/// <summary>
/// Started as <c>UploadServer &lt;loopback url&gt; &lt;data folder&gt;</c>; it prints
/// <c>listening on &lt;url&gt;</c> once it is up (port 0 takes a free one). The function is
/// <c>POST &lt;url&gt;/functions/v1/agent-upload</c>, the agent's SUPABASE_FUNCTION_URL. State:
/// <c>videos/&lt;id&gt;/video.json</c> with the files under <c>videos/&lt;id&gt;/&lt;kind&gt;/</c>,
/// and <c>errors.json</c> for reports that name no video.
/// </summary>
public static class UploadServerStandIn
{
    public const string FunctionPath = "/functions/v1/agent-upload";

    private static readonly object Gate = new();
    private static string _data = "";
    private static byte[] _secret = [];

    public static void Main(string[] args)
    {
        if (args.Length != 2 || !new Uri(args[0]).IsLoopback)
        {
            Console.Error.WriteLine("usage: UploadServer <loopback url> <data folder>");
            Environment.Exit(2);
        }

        _data = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(Path.Combine(_data, "videos"));
        // Signed addresses stay valid across restarts, as the data they point into does.
        string secretPath = Path.Combine(_data, "signing.key");
        if (!File.Exists(secretPath)) File.WriteAllBytes(secretPath, RandomNumberGenerator.GetBytes(32));
        _secret = File.ReadAllBytes(secretPath);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(args[0]);
        var app = builder.Build();
        // Cast so the IResult it returns is written, not discarded as a plain RequestDelegate would.
        app.MapPost(FunctionPath, (Delegate)FunctionAsync);
        app.MapPut("/storage/{videoId}/{kind}/{fileName}", StoreAsync);
        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("listening on " +
            app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()));
        app.Run();
    }

    private static async Task<IResult> FunctionAsync(HttpContext context)
    {
        string token = context.Request.Headers["x-upload-token"].ToString();
        if (token.Length == 0) return Results.Unauthorized();
        JsonObject body;
        try
        {
            body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? throw new FormatException();
        }
        catch (Exception)
        {
            return Results.BadRequest(new { error = "body is not a JSON object" });
        }

        string baseUrl = $"{context.Request.Scheme}://{context.Request.Host}";
        lock (Gate)
        {
            string? action = Text(body, "action");
            if (action == "request-video") return RequestVideo(body, token);
            if (action == "report-error" && Video(Text(body, "videoId")) == null)
            {
                Append(Path.Combine(_data, "errors.json"), body);
                return Results.Ok(new { stored = true });
            }

            if (action is not ("sign" or "sign-batch" or "complete" or "report-error" or "match-stats"))
                return Results.BadRequest(new { error = "unknown action " + action });

            string videoId = Text(body, "videoId") ?? "";
            JsonObject? video = Video(videoId);
            if (video == null) return Results.NotFound(new { error = "no such video" });
            if (Text(video, "owner") != token) return Results.StatusCode(StatusCodes.Status403Forbidden);

            switch (action)
            {
                case "sign":
                    string? url = SignedUrl(baseUrl, videoId, Text(body, "kind"), Text(body, "fileName"));
                    return url == null ? Results.BadRequest(new { error = "bad file" }) : Results.Ok(new { uploadUrl = url });
                case "sign-batch":
                    var urls = new JsonArray();
                    foreach (var file in body["files"] as JsonArray ?? [])
                    {
                        string? name = file is JsonObject f ? Text(f, "fileName") : null;
                        string? signed = SignedUrl(baseUrl, videoId, Text(body, "kind"), name);
                        if (signed == null) return Results.BadRequest(new { error = "bad file " + name });
                        urls.Add(new JsonObject { ["fileName"] = name, ["uploadUrl"] = signed });
                    }

                    return Results.Ok(new JsonObject { ["urls"] = urls });
                case "complete":
                    video["completed"] = true;
                    video["complete"] = body.DeepClone();
                    break;
                case "match-stats":
                    video["matchStats"] = body["stats"]?.DeepClone();
                    break;
                default:
                    (video["errors"] ??= new JsonArray()).AsArray().Add(body.DeepClone());
                    break;
            }

            Save(videoId, video);
            return Results.Ok(new { ok = true });
        }
    }

    /// <summary>
    /// The video of this player and session (or match), made when there is none; it belongs to the
    /// token that made it.
    /// </summary>
    private static IResult RequestVideo(JsonObject body, string token)
    {
        string? puuid = Text(body, "playerPuuid"), sessionKey = Text(body, "sessionKey"), matchId = Text(body, "matchId");
        if (string.IsNullOrEmpty(puuid)) return Results.BadRequest(new { error = "playerPuuid is required" });

        foreach (string dir in Directory.GetDirectories(Path.Combine(_data, "videos")))
        {
            JsonObject? video = Video(Path.GetFileName(dir));
            if (video == null || Text(video, "playerPuuid") != puuid) continue;
            bool same = (!string.IsNullOrEmpty(sessionKey) && Text(video, "sessionKey") == sessionKey) ||
                        (!string.IsNullOrEmpty(matchId) && Text(video, "matchId") == matchId);
            if (!same) continue;
            if (Text(video, "owner") != token) return Results.StatusCode(StatusCodes.Status403Forbidden);
            return Results.Ok(new { videoId = Text(video, "videoId"), completed = video["completed"]?.GetValue<bool>() == true });
        }

        string videoId = Guid.NewGuid().ToString("N");
        var created = new JsonObject
        {
            ["videoId"] = videoId,
            ["owner"] = token,
            ["playerPuuid"] = puuid,
            ["sessionKey"] = sessionKey,
            ["matchId"] = matchId,
            ["completed"] = false,
            ["request"] = body.DeepClone(),
        };
        Save(videoId, created);
        return Results.Ok(new { videoId, completed = false });
    }

    private static async Task<IResult> StoreAsync(HttpContext context, string videoId, string kind, string fileName)
    {
        string signature = context.Request.Query["sig"].ToString();
        if (!SafeName(kind) || !SafeName(fileName) ||
            !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(signature),
                Encoding.ASCII.GetBytes(Sign(videoId, kind, fileName))))
            return Results.StatusCode(StatusCodes.Status403Forbidden);

        string path = Path.Combine(_data, "videos", videoId, kind, fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using (var file = File.Create(path))
            await context.Request.Body.CopyToAsync(file);
        return Results.Ok();
    }

    private static string? SignedUrl(string baseUrl, string videoId, string? kind, string? fileName)
    {
        if (kind == null || fileName == null || !SafeName(kind) || !SafeName(fileName)) return null;
        return $"{baseUrl}/storage/{videoId}/{Uri.EscapeDataString(kind)}/{Uri.EscapeDataString(fileName)}" +
               $"?sig={Sign(videoId, kind, fileName)}";
    }

    private static string Sign(string videoId, string kind, string fileName) => Convert.ToHexString(
        HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(videoId + "/" + kind + "/" + fileName)));

    // A plain file or folder name: nothing that climbs out of the video's folder.
    private static bool SafeName(string name) =>
        name.Length > 0 && name != "." && name != ".." && name.IndexOfAny(['/', '\\']) < 0;

    private static JsonObject? Video(string? videoId)
    {
        if (videoId == null || !SafeName(videoId)) return null;
        string path = Path.Combine(_data, "videos", videoId, "video.json");
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
    }

    private static void Save(string videoId, JsonObject video)
    {
        string dir = Path.Combine(_data, "videos", videoId);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "video.json"), video.ToJsonString());
    }

    private static void Append(string path, JsonObject entry)
    {
        var list = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsArray() : new JsonArray();
        list.Add(entry.DeepClone());
        File.WriteAllText(path, list.ToJsonString());
    }

    private static string? Text(JsonObject obj, string name) =>
        obj[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
}
