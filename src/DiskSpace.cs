using System.Globalization;

namespace BelneLio;

/// <summary>Free space on the drive that holds a folder, so a recording never fills the disk.</summary>
public static class DiskSpace
{
    /// <summary>
    /// Free bytes on the drive that holds <paramref name="path"/>, which may not exist yet; null
    /// when it cannot be read.
    /// </summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            // The nearest folder that exists stands for a path not created yet.
            string? existing = Path.GetFullPath(path);
            while (existing != null && !Directory.Exists(existing))
                existing = Path.GetDirectoryName(existing);
            if (existing == null) return null;

            // The drive whose root is the longest prefix of the folder holds it; on Linux that is
            // the innermost mount.
            static string Folder(string path) =>
                Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;
            string folder = Folder(existing);
            DriveInfo? drive = DriveInfo.GetDrives()
                .Where(d => d.IsReady && folder.StartsWith(Folder(d.RootDirectory.FullName), StringComparison.OrdinalIgnoreCase))
                .MaxBy(d => d.RootDirectory.FullName.Length);
            return drive?.AvailableFreeSpace;
        }
        catch (Exception ex)
        {
            Logger.Log("[disk] could not read the free space for " + path + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>True when the drive has at least the minimum free, or when that cannot be told.</summary>
    public static bool HasRoom(string path, long minFreeBytes)
    {
        return FreeBytes(path) is not { } free || free >= minFreeBytes;
    }

    /// <summary>A size for the log and the tray: "4.2 GB" from a gigabyte up, else "512 MB".</summary>
    public static string Describe(long bytes)
    {
        const double Gigabyte = 1024d * 1024 * 1024;
        return bytes >= Gigabyte
            ? (bytes / Gigabyte).ToString("F1", CultureInfo.InvariantCulture) + " GB"
            : (bytes / (1024d * 1024)).ToString("F0", CultureInfo.InvariantCulture) + " MB";
    }
}
