namespace BelneLio;

/// <summary>AUDCLNT_STREAMFLAGS_*: loopback captures what is played rather than a microphone.</summary>
[Flags]
public enum AudioClientStreamFlags : uint
{
    None = 0,
    Loopback = 0x20000,
}
