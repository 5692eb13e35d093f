using System.Runtime.CompilerServices;

namespace BelneLio.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// The agent keeps its log and its unsent match stats under LocalApplicationData; on Linux that
    /// follows XDG_DATA_HOME, so pointing it at a fresh folder keeps every run apart from the
    /// user's own files and from earlier runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnAppData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Directory.CreateTempSubdirectory("belnelio-appdata-").FullName);
        // Uploads go nowhere unless a test starts the upload server stand-in.
        Environment.SetEnvironmentVariable("SUPABASE_FUNCTION_URL", "");
    }
}
