using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>WASAPI's IAudioCaptureClient (audioclient.h), in the header's method order.</summary>
[ComImport, Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAudioCaptureClient
{
    /// <summary>
    /// COM calls these by slot position, so reordering them calls the wrong native method.
    /// </summary>
    void GetBuffer(out nint data, out uint numFramesToRead, out AudioClientBufferFlags flags,
        out ulong devicePosition, out ulong qpcPosition);

    /// <summary>
    /// WASAPI accepts either the full count from GetBuffer or zero here.
    /// </summary>
    void ReleaseBuffer(uint numFramesRead);

    void GetNextPacketSize(out uint numFramesInNextPacket);
}
