using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>AUDIOCLIENT_ACTIVATION_PARAMS (audioclientactivationparams.h), process-loopback member.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct AudioClientActivationParams
{
    /// <summary>
    /// Field order and sequential layout must match the native struct, because it is marshalled by
    /// position.
    /// </summary>
    public AudioClientActivationType ActivationType;
    public AudioClientProcessLoopbackParams ProcessLoopbackParams;
}
