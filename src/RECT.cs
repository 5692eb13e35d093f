using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>Win32 RECT: right and bottom are exclusive.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
