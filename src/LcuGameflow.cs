/*
 * Keeps one authenticated connection to the League client's gameflow-phase endpoint so the phase
 * can be polled cheaply. TryOpen gets the port, password and protocol from
 * LcuClient.TryGetConnection, and callers then call TryGetPhaseAsync repeatedly and Dispose when
 * done.
 */
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;

namespace BelneLio;

public sealed class LcuGameflow : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _url;

    private LcuGameflow(HttpClient http, string url)
    {
        _http = http;
        _url = url;
    }

    public static LcuGameflow? TryOpen()
    {
        var connection = LcuClient.TryGetConnection();
        if (connection is null)
            return null;

        var (port, password, protocol) = connection.Value;
        // This handler is owned by the HttpClient and is disposed along with it in Dispose.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
        };
        var http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(2),
            DefaultRequestHeaders =
            {
                Authorization = new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"riot:{password}"))),
            },
        };
        return new LcuGameflow(http, $"{protocol}://127.0.0.1:{port}/lol-gameflow/v1/gameflow-phase");
    }

    public async Task<string?> TryGetPhaseAsync()
    {
        try
        {
            var json = (await _http.GetStringAsync(_url)).Trim();
            // Whitespace is trimmed first so the surrounding quotes are at the ends; a body like
            // "InProgress" with quotes comes back as InProgress.
            return json.Trim('"');
        }
        catch
        {
            // Any failure, including the 2-second timeout or a closed client, reads as null.
            return null;
        }
    }

    public void Dispose() => _http.Dispose();
}
