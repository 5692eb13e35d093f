using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>
/// Identity of the Store (MSIX) build: whether this process carries package identity,
/// and where a packaged process's <c>%LocalAppData%</c> is redirected to.
/// </summary>
public static class Packaged
{
    /// <summary>
    /// While empty, IsStorePackageInstalled always returns false.
    /// </summary>
    public const string StoreFamilyName = "";

    /// <summary>
    /// Read once at type initialisation; the process's package identity does not change during its
    /// lifetime.
    /// </summary>
    public static readonly string? FamilyName = ReadFamilyName();

    /// <summary>True when this process carries package identity (launched from the installed MSIX).</summary>
    public static bool IsPackaged => FamilyName != null;

    /// <summary>
    /// Where a packaged process's <c>%LocalAppData%</c> is redirected:
    /// <c>…\Packages\&lt;family&gt;\LocalCache\Local</c>. Null when not packaged.
    /// </summary>
    public static string? RedirectedLocalAppData => FamilyName == null
        ? null
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Packages", FamilyName, "LocalCache", "Local");

    /// <summary>The Store id for this build.</summary>
    public const string StoreAppId = "BelneLio";

    /// <summary>The app's user model id, which <c>shell:AppsFolder\</c> starts.</summary>
    public const string TileId = StoreFamilyName + "!" + StoreAppId;

    /// <summary>
    /// Win32 ERROR_INSUFFICIENT_BUFFER, the status of a size query made with no buffer.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFamilyName(ref uint length, [Out] char[]? name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetPackagesByPackageFamily(string packageFamilyName, ref uint count, IntPtr packageFullNames, ref uint bufferLength, IntPtr buffer);

    /// <summary>
    /// Is the Store package registered on this machine. Works from the classic build
    /// too, since it looks the package family up rather than reading this process's identity.
    /// </summary>
    public static bool IsStorePackageInstalled()
    {
        if (StoreFamilyName.Length == 0) return false;
        uint count = 0, bufferLength = 0;
        // Querying with zero-length buffers only asks for the count; insufficient buffer is
        // expected then, and count > 0 means at least one package is registered.
        var status = GetPackagesByPackageFamily(StoreFamilyName, ref count, IntPtr.Zero, ref bufferLength, IntPtr.Zero);
        return (status == 0 || status == ErrorInsufficientBuffer) && count > 0;
    }

    private static string? ReadFamilyName()
    {
        uint length = 0;
        // Any status other than insufficient buffer on the size query, such as having no package
        // identity, means not packaged.
        if (GetCurrentPackageFamilyName(ref length, null) != ErrorInsufficientBuffer) return null;
        var name = new char[length];
        // length includes the terminating null, so it is cut off when building the string.
        return GetCurrentPackageFamilyName(ref length, name) == 0 ? new string(name, 0, (int)length - 1) : null;
    }
}
