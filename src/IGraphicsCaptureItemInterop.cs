using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>
/// Makes a GraphicsCaptureItem for a window or monitor handle (windows.graphics.capture.interop.h);
/// each call returns the item's pointer for the iid given.
/// </summary>
[ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IGraphicsCaptureItemInterop
{
    nint CreateForWindow(nint window, [In] ref Guid iid);

    nint CreateForMonitor(nint monitor, [In] ref Guid iid);
}
