using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>WAVEFORMATEX (mmreg.h), packed to 2 as the header declares it.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
public struct WaveFormatEx
{
    public ushort FormatTag;
    public ushort Channels;
    public uint SamplesPerSec;
    public uint AvgBytesPerSec;
    public ushort BlockAlign;
    public ushort BitsPerSample;
    public ushort ExtraSize;
}
