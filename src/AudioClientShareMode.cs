namespace BelneLio;

/// <summary>AUDCLNT_SHAREMODE: shared with the other applications on the endpoint.</summary>
public enum AudioClientShareMode
{
    Shared = 0,
}
