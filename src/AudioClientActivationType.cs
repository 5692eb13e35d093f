namespace BelneLio;

/// <summary>AUDIOCLIENT_ACTIVATION_TYPE: process loopback captures one process tree's audio.</summary>
public enum AudioClientActivationType
{
    ProcessLoopback = 1,
}
