using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>The callback ActivateAudioInterfaceAsync calls when activation is done (mmdeviceapi.h).</summary>
[ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IActivateAudioInterfaceCompletionHandler
{
    void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
}
