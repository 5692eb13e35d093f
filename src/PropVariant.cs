using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>
/// The VT_BLOB shape of a PROPVARIANT: the type tag, three reserved words, then the blob's size
/// and pointer. Sequential layout puts the pointer on its natural boundary, as the C union does.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct PropVariant
{
    public ushort vt;
    public ushort wReserved1;
    public ushort wReserved2;
    public ushort wReserved3;
    public uint blobSize;
    public nint blobData;
}
