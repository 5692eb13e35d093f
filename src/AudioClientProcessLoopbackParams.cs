using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS: whose audio to capture and whether its children count.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct AudioClientProcessLoopbackParams
{
    public uint TargetProcessId;
    public ProcessLoopbackMode ProcessLoopbackMode;
}
