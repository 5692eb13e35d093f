using System.Diagnostics;
using Xunit;

namespace BelneLio.Tests;

/// <summary>
/// Runs the game client and game stand-in (stubs/League) beside the tests, on a data folder the
/// test fills; its process is ended on dispose.
/// </summary>
public sealed class LeagueClientStandIn : IDisposable
{
    private static readonly string Lockfile = Path.Combine(AppContext.BaseDirectory, "lockfile");
    private readonly Process _process;
    private readonly TempDir _data = new();

    private LeagueClientStandIn()
    {
        // A stand-in killed by an earlier run leaves its lockfile behind.
        File.Delete(Lockfile);
        string exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "LeagueClientUx.exe" : "LeagueClientUx");
        _process = Process.Start(new ProcessStartInfo(exe, [_data.Path]) { RedirectStandardOutput = true })!;
    }

    public static LeagueClientStandIn Start()
    {
        var standIn = new LeagueClientStandIn();
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!File.Exists(Lockfile))
        {
            Assert.True(DateTime.UtcNow < until, "the stand-in did not write its lockfile");
            Assert.False(standIn._process.HasExited, "the stand-in exited");
            Thread.Sleep(50);
        }

        return standIn;
    }

    /// <summary>Writes the answer to a client path (lcu/...) or a game path (liveclientdata/...).</summary>
    public void Serve(string path, string json)
    {
        string file = Path.Combine(_data.Path, path + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, json);
    }

    public void Remove(string path) => File.Delete(Path.Combine(_data.Path, path + ".json"));

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        File.Delete(Lockfile);
        _data.Dispose();
    }
}

/// <summary>
/// Tests that run the client stand-in, or that need no client at all, take turns: the agent finds
/// the client by its process name and the game on a fixed port.
/// </summary>
[CollectionDefinition(Name)]
public sealed class LocalServices
{
    public const string Name = "local services";
}
