using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>Win32 POINT.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct POINT
{
    /// <summary>
    /// X then Y, sequential, matches the Win32 POINT layout for marshalling.
    /// </summary>
    public int X;
    public int Y;
}
