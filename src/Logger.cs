namespace BelneLio;

/// <summary>
/// Append-only diagnostic log at %LocalAppData%\BelneLio\agent.log.
/// </summary>
public static class Logger
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelneLio", "agent.log");
    private static readonly object Gate = new();
    /// <summary>
    /// Only one old file is kept, so disk use stays around twice this limit.
    /// </summary>
    private const long MaxBytes = 5 * 1024 * 1024; // one rotation to agent.log.1 past this

    public static void Log(string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                var info = new FileInfo(LogPath);
                // The size check and move run under the same lock as the append, so two writers
                // cannot both rotate.
                if (info.Exists && info.Length > MaxBytes)
                    File.Move(LogPath, LogPath + ".1", overwrite: true);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must never be the thing that throws.
        }
    }

    /// <summary>Last ~maxBytes of the log, starting at a whole line.</summary>
    public static string Tail(int maxBytes = 24 * 1024)
    {
        try
        {
            lock (Gate)
            {
                // FileShare.ReadWrite lets the tail open while another handle still has the log
                // open.
                using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var start = Math.Max(0, stream.Length - maxBytes);
                stream.Seek(start, SeekOrigin.Begin);
                using var reader = new StreamReader(stream);
                var text = reader.ReadToEnd();
                // The cut at start can land mid-line or mid-character, so everything up to the
                // first newline is dropped; from offset 0 the text is whole.
                var idx = start > 0 ? text.IndexOf('\n') : -1;
                return idx >= 0 ? text[(idx + 1)..] : text; // drop the partial first line
            }
        }
        catch
        {
            // A missing or unreadable log gives an empty string.
            return "";
        }
    }
}
