using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>
/// WASAPI's IAudioClient (audioclient.h). Every method is declared, in the header's order, because
/// the runtime calls through the vtable by position.
/// </summary>
[ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAudioClient
{
    void Initialize(AudioClientShareMode shareMode, AudioClientStreamFlags streamFlags, long hnsBufferDuration,
        long hnsPeriodicity, [In] ref WaveFormatEx format, nint audioSessionGuid);

    void GetBufferSize(out uint numBufferFrames);

    void GetStreamLatency(out long latency);

    void GetCurrentPadding(out uint numPaddingFrames);

    [PreserveSig]
    int IsFormatSupported(AudioClientShareMode shareMode, [In] ref WaveFormatEx format, out nint closestMatch);

    void GetMixFormat(out nint deviceFormat);

    void GetDevicePeriod(out long defaultDevicePeriod, out long minimumDevicePeriod);

    void Start();

    void Stop();

    void Reset();

    void SetEventHandle(nint eventHandle);

    void GetService([In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
}
