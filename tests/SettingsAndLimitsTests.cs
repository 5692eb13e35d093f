/*
 * Checks configuration lookup, the free-space guard and the read throttle. The config test writes
 * a .env beside the test binaries and sets one process variable. It removes both in finally, so
 * later loads see neither.
 */
using System.Diagnostics;
using Xunit;

namespace BelneLio.Tests;

public class SettingsAndLimitsTests
{
    [Fact]
    public void ReadsTheEnvironmentBeforeTheDotEnvFile()
    {
        string envFile = Path.Combine(AppContext.BaseDirectory, ".env");
        File.WriteAllLines(envFile, ["# comment", "BELNELIO_TEST_INT = 42", "BELNELIO_TEST_EMPTY=", "BELNELIO_TEST_WORD=x1", "BELNELIO_TEST_ENV=file"]);
        Environment.SetEnvironmentVariable("BELNELIO_TEST_ENV", "environment");
        try
        {
            var config = EnvConfig.Load();

            // Spaces around '=' are allowed. Get returns an empty value as "", but GetInt falls
            // back on it, just as it does on a non-number. The process variable takes precedence
            // over the file.
            Assert.Equal(42, config.GetInt("BELNELIO_TEST_INT", 1));
            Assert.Equal("", config.Get("BELNELIO_TEST_EMPTY", "fallback"));
            Assert.Equal(7, config.GetInt("BELNELIO_TEST_EMPTY", 7));
            Assert.Equal(7, config.GetInt("BELNELIO_TEST_WORD", 7));
            Assert.Equal("environment", config.Get("BELNELIO_TEST_ENV", "fallback"));
            Assert.Equal("fallback", config.Get("BELNELIO_TEST_MISSING", "fallback"));
        }
        finally
        {
            File.Delete(envFile);
            Environment.SetEnvironmentVariable("BELNELIO_TEST_ENV", null);
        }
    }

    [Fact]
    public async Task StartsNoPartWithoutRoomOnTheDisk()
    {
        using var dir = new TempDir();
        string notYet = Path.Combine(dir.Path, "session", "hls");
        // The folder doesn't exist yet, but free space is still reported for it.
        Assert.True(DiskSpace.FreeBytes(notYet) > 0);
        Assert.True(DiskSpace.HasRoom(notYet, 1));
        Assert.False(DiskSpace.HasRoom(notYet, long.MaxValue));
        // Sizes use 1024-based units: 4,509,715,661 bytes is 4.2 GiB to one decimal, and 512 ×
        // 1024² is 512 MB.
        Assert.Equal(["4.2 GB", "512 MB"], new[] { 4_509_715_661L, 512L * 1024 * 1024 }.Select(DiskSpace.Describe));

        // Asking for long.MaxValue free bytes keeps any part from starting.
        var recording = new RecordingSupervisor("ffmpeg", notYet, 30, new CaptureSource("lavfi", "testsrc", null),
            720, new EncoderChoice("libx264", []), long.MaxValue);
        var until = DateTime.UtcNow.AddSeconds(1.5);
        while (DateTime.UtcNow < until)
        {
            await recording.TickAsync(true);
            await Task.Delay(100);
        }

        Assert.Null(recording.Current);
        Assert.Empty(Directory.GetFiles(notYet));
    }

    [Fact]
    public async Task ThrottlesReadsWhileARateIsSet()
    {
        var data = new byte[60_000];
        int kbps = 240;
        // The rate is read through the delegate, so setting kbps to 0 below takes effect on the
        // next read. All 30,000 remaining bytes then come back in one read, well under half a
        // second.
        using var throttled = new ThrottledReadStream(new MemoryStream(data), () => kbps);
        var clock = Stopwatch.StartNew();
        // 30,000 bytes a second: the first 30,000 take about a second.
        var buffer = new byte[30_000];
        int read = 0;
        while (read < buffer.Length)
            read += await throttled.ReadAsync(buffer.AsMemory(read));
        Assert.InRange(clock.Elapsed.TotalSeconds, 0.8, 2);

        kbps = 0;
        clock.Restart();
        Assert.Equal(30_000, await throttled.ReadAsync(buffer));
        Assert.True(clock.Elapsed.TotalSeconds < 0.5);
    }
}
