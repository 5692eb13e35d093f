namespace BelneLio;

/// <summary>AUDIOCLIENT_ACTIVATION_TYPE: process loopback captures one process tree's audio.</summary>
public enum AudioClientActivationType
{
    Default = 0,
    ProcessLoopback = 1,
}
