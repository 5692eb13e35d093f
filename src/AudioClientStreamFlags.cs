namespace BelneLio;

/// <summary>AUDCLNT_STREAMFLAGS_*: loopback captures what is played rather than a microphone.</summary>
[Flags]
public enum AudioClientStreamFlags : uint
{
    Loopback = 0x20000,
}
