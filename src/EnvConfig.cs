using System.Globalization;

namespace BelneLio;

/// <summary>
/// The agent's settings: the process environment first, then a <c>.env</c> file beside the
/// executable (<c>KEY=VALUE</c> lines, <c>#</c> comments) for keys the environment does not set.
/// </summary>
public sealed class EnvConfig
{
    private readonly Dictionary<string, string> _file;

    private EnvConfig(Dictionary<string, string> file)
    {
        _file = file;
    }

    public static EnvConfig Load()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        string path = Path.Combine(AppContext.BaseDirectory, ".env");
        try
        {
            if (File.Exists(path))
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.Length == 0 || line.StartsWith('#') || equals <= 0) continue;
                    // A later line for the same key wins, as it would in a shell.
                    values[line[..equals].Trim()] = line[(equals + 1)..].Trim();
                }
            }
        }
        catch (Exception ex)
        {
            // Unreadable settings leave every key on its default rather than stopping the agent.
            Logger.Log("[config] could not read " + path + ": " + ex.Message);
        }

        return new EnvConfig(values);
    }

    /// <summary>
    /// The key's value, or the fallback when the key is set nowhere. A key set to an empty value
    /// gives "", which some callers read as "turned off".
    /// </summary>
    public string Get(string key, string fallback)
    {
        return Environment.GetEnvironmentVariable(key)
               ?? (_file.TryGetValue(key, out string? value) ? value : fallback);
    }

    /// <summary>The key's value as a whole number; the fallback when it is missing or not one.</summary>
    public int GetInt(string key, int fallback)
    {
        return int.TryParse(Get(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : fallback;
    }
}
