using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>
/// Reaches the DXGI resource behind a WinRT Direct3D surface
/// (windows.graphics.directx.direct3d11.interop.h).
/// </summary>
[ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDirect3DDxgiInterfaceAccess
{
    nint GetInterface(in Guid iid);
}
