using Microsoft.Win32;

namespace BelneLio;

public static class AutoStart
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BelneLio";
    private const string LegacyValueName = "LpvAgent"; // pre-rename value, removed on disable

    // Registers this exe under HKCU Run so Windows starts it at login (no admin needed —
    // HKCU is the current user's own hive). Idempotent: safe to call on every startup.
    // A no-op for the Store package, which registers itself via the StartupTask manifest entry.
    public static void EnsureRegistered()
    {
        if (Packaged.IsPackaged)
        {
            Logger.Log("skipping auto-start registration (the Store package's StartupTask starts it)");
            return;
        }

        string? exePath = Environment.ProcessPath;
        // ProcessPath can be null or point at a host rather than this exe, and such a path cannot
        // relaunch the agent.
        if (string.IsNullOrEmpty(exePath) || !exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Log("skipping auto-start registration (no stable exe path)");
            return;
        }

        // Registry failures are logged instead of thrown, so startup continues without auto-start.
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true)!;
            // Quoted so a path containing spaces is read as one command by the Run key.
            string value = $"\"{exePath}\"";
            // Rewrites only when the stored command differs, so a moved exe gets its path
            // refreshed.
            if (key.GetValue(ValueName) as string != value)
            {
                key.SetValue(ValueName, value);
                Logger.Log("registered to start automatically at Windows login");
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"could not register auto-start: {ex.Message}");
        }
    }

    // Removes both the current (BelneLio) and a pre-rename (LpvAgent) auto-start entry, so
    // "stop launching on login" actually works after an in-place rename.
    public static void Unregister()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            if (key is null)
            {
                return;
            }

            foreach (string name in new[] { ValueName, LegacyValueName })
            {
                if (key.GetValue(name) is not null)
                {
                    // Passing false means a value already gone does not throw.
                    key.DeleteValue(name, false);
                    Logger.Log($"removed the exe's auto-start at Windows login ({name})");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"could not remove auto-start: {ex.Message}");
        }
    }
}
