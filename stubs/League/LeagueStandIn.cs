// Stand-in for the game client and the game: not the real client. It serves the client's local
// API and the game's Live Client Data API from JSON files, so the agent's own calls can run here.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace BelneLio.Stubs;

/// <summary>
/// Started as <c>LeagueClientUx &lt;data folder&gt;</c>. The client API listens on a free loopback
/// port with Basic auth <c>riot:&lt;password&gt;</c> and answers <c>GET /&lt;path&gt;</c> with
/// <c>&lt;data&gt;/lcu/&lt;path&gt;.json</c>; the game API answers
/// <c>https://127.0.0.1:2999/liveclientdata/&lt;name&gt;</c> with
/// <c>&lt;data&gt;/liveclientdata/&lt;name&gt;.json</c>. Files are read at each request, so the phase
/// or the game changes by rewriting a file. The lockfile is written beside the executable in the
/// client's layout and deleted on stop.
/// </summary>
public static class LeagueStandIn
{
    // The port the game's Live Client Data API is served on, as the agent names it.
    private const int GamePort = 2999;

    public static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: LeagueClientUx <data folder>");
            Environment.Exit(2);
        }

        string data = Path.GetFullPath(args[0]);
        string password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        string expectedAuth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("riot:" + password));
        X509Certificate2 certificate = SelfSigned();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, 0);
            kestrel.Listen(IPAddress.Loopback, GamePort, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();

        app.Run(async context =>
        {
            bool game = context.Connection.LocalPort == GamePort;
            if (!game && context.Request.Headers.Authorization.ToString() != expectedAuth)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            string path = context.Request.Path.Value?.Trim('/') ?? "";
            // The game port serves only liveclientdata/; the client port serves everything under lcu/.
            string? file = game
                ? path.StartsWith("liveclientdata/", StringComparison.Ordinal) ? Path.Combine(data, path) : null
                : Path.Combine(data, "lcu", path);
            file = file == null ? null : Path.GetFullPath(file + ".json");
            if (context.Request.Method != "GET" || file == null ||
                !file.StartsWith(data + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            context.Response.ContentType = "application/json";
            await context.Response.SendFileAsync(file);
        });

        string lockfile = Path.Combine(AppContext.BaseDirectory, "lockfile");
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            int port = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses
                .Select(a => new Uri(a).Port).First(p => p != GamePort);
            File.WriteAllText(lockfile, $"LeagueClientUx:{Environment.ProcessId}:{port}:{password}:http");
        });
        app.Lifetime.ApplicationStopped.Register(() => File.Delete(lockfile));
        app.Run();
    }

    /// <summary>A certificate for 127.0.0.1 made at start; the agent accepts any on loopback.</summary>
    private static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // A round trip through PFX gives Kestrel a certificate whose key it can use on every system.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}
