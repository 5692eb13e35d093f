namespace BelneLio;

/// <summary>AUDCLNT_BUFFERFLAGS_*: Silent marks a packet whose data should be read as silence.</summary>
[Flags]
public enum AudioClientBufferFlags : uint
{
    Silent = 0x2,
}
