namespace BelneLio;

/// <summary>
/// The ffmpeg.exe that a release build embeds, written out once to %LocalAppData%\BelneLio so it
/// can be started like any other program.
/// </summary>
public static class FfmpegAsset
{
    private const string ResourceName = "ffmpeg.exe";

    /// <summary>The extracted copy's path; null when the build embeds none or it cannot be written.</summary>
    public static string? TryExtract()
    {
        using Stream? resource = typeof(FfmpegAsset).Assembly.GetManifestResourceStream(ResourceName);
        if (resource == null) return null;

        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneLio");
        string path = Path.Combine(dir, ResourceName);
        try
        {
            // A copy of the same size is the one already extracted; a different size is another
            // build's and is replaced.
            if (File.Exists(path) && new FileInfo(path).Length == resource.Length) return path;

            Directory.CreateDirectory(dir);
            // Written beside it first, so a half-written exe never stands at the real path.
            string temporary = path + ".tmp";
            using (var file = File.Create(temporary))
                resource.CopyTo(file);
            File.Move(temporary, path, overwrite: true);
            Logger.Log("[ffmpeg] extracted the bundled ffmpeg to " + path);
            return path;
        }
        catch (Exception ex)
        {
            Logger.Log("[ffmpeg] could not extract the bundled ffmpeg: " + ex.Message);
            return null;
        }
    }
}
