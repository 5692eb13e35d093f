namespace BelneLio;

/// <summary>PROCESS_LOOPBACK_MODE: the target process and the processes it started.</summary>
public enum ProcessLoopbackMode
{
    IncludeTargetProcessTree = 0,
}
