using System.Diagnostics;

namespace BelneLio;

/// <summary>The licences of the components the agent ships with, opened from the tray.</summary>
public static class ThirdPartyNotices
{
    private const string FileName = "THIRD-PARTY-NOTICES.txt";

    public static void Open()
    {
        string path = Path.Combine(AppContext.BaseDirectory, FileName);
        if (!File.Exists(path))
        {
            Logger.Log("[notices] " + path + " is missing");
            return;
        }

        try
        {
            // The shell opens it in the user's own text viewer.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Log("[notices] could not open " + path + ": " + ex.Message);
        }
    }
}
