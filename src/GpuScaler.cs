using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace BelneLio;

/// <summary>
/// Downsamples the captured D3D11 frame with a full-screen-triangle pixel shader - a 4-tap average
/// over the source texels each output pixel covers - instead of letting ffmpeg resize on the CPU.
///
/// The shaders are compiled from HLSL source text at TryCreate time, one D3DCompile call per
/// shader. The vertex shader synthesizes a full-screen triangle from the vertex id alone, so no
/// vertex buffer is needed.
/// </summary>
public sealed class GpuScaler : IDisposable
{
    #region Shaders

    /// <summary>
    /// VsMain needs no vertex buffer. Vertex ids 0, 1 and 2 give uv (0,0), (2,0) and (0,2), which
    /// map to clip positions (-1,1), (3,1) and (-1,-3). That one triangle covers the whole
    /// viewport, and uv runs 0..1 across the visible part.
    /// </summary>
    private const string ShaderSource = """

        struct VsOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };

        VsOut VsMain(uint id : SV_VertexID)
        {
            VsOut o;
            o.uv = float2(float((id << 1) & 2), float(id & 2));
            o.pos = float4(o.uv * float2(2, -2) + float2(-1, 1), 0, 1);
            return o;
        }

        Texture2D src : register(t0);
        SamplerState srcSampler : register(s0);

        float4 PsMain(VsOut i) : SV_Target
        {
            float2 d = float2(ddx(i.uv).x, ddy(i.uv).y) * 0.25;
            float4 c = src.Sample(srcSampler, i.uv + float2(-d.x, -d.y));
            c += src.Sample(srcSampler, i.uv + float2(d.x, -d.y));
            c += src.Sample(srcSampler, i.uv + float2(-d.x, d.y));
            c += src.Sample(srcSampler, i.uv + float2(d.x, d.y));
            return c * 0.25;
        }

        """;

    #endregion

    private readonly int _sourceWidth;
    private readonly int _sourceHeight;
    private readonly int _outputWidth;
    private readonly int _outputHeight;
    private readonly ID3D11Texture2D _source;
    private readonly ID3D11ShaderResourceView _sourceView;
    private readonly ID3D11RenderTargetView _sourceTarget;
    private readonly ID3D11RenderTargetView _outputTarget;
    private readonly ID3D11VertexShader _vertexShader;
    private readonly ID3D11PixelShader _pixelShader;
    private readonly ID3D11SamplerState _sampler;

    public ID3D11Texture2D Output { get; }

    /// <summary>Returns the scaler, or null if it cannot be created - in which case ffmpeg
    /// resizes on the CPU.</summary>
    public static GpuScaler? TryCreate(ID3D11Device device,
        int sourceWidth, int sourceHeight, int outputWidth, int outputHeight)
    {
        // Any failure throws and is turned into null here, including texture creation, shader
        // compilation and sampler creation.
        try
        {
            return new GpuScaler(device, sourceWidth, sourceHeight, outputWidth, outputHeight);
        }
        catch (Exception ex)
        {
            Logger.Log($"[capture] GPU scaler unavailable ({ex.Message}); ffmpeg will resize on the CPU");
            return null;
        }
    }

    private GpuScaler(ID3D11Device device, int sourceWidth, int sourceHeight,
        int outputWidth, int outputHeight)
    {
        _sourceWidth = sourceWidth;
        _sourceHeight = sourceHeight;
        _outputWidth = outputWidth;
        _outputHeight = outputHeight;

        try
        {
            // The RenderTarget bind flag is needed only so the uncopied strip can be cleared with
            // ClearRenderTargetView.
            _source = device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm,
                (uint)sourceWidth, (uint)sourceHeight, 1, 1,
                BindFlags.ShaderResource | BindFlags.RenderTarget));
            _sourceView = device.CreateShaderResourceView(_source);
            _sourceTarget = device.CreateRenderTargetView(_source);

            // Output is bound only as a render target. Readers take it as a texture, not through a
            // shader view here.
            Output = device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm,
                (uint)outputWidth, (uint)outputHeight, 1, 1,
                BindFlags.RenderTarget));
            _outputTarget = device.CreateRenderTargetView(Output);

            _vertexShader = device.CreateVertexShader(Compile("VsMain", "vs_4_0"));
            _pixelShader = device.CreatePixelShader(Compile("PsMain", "ps_4_0"));
            _sampler = device.CreateSamplerState(SamplerDescription.LinearClamp);
        }
        catch
        {
            // TryCreate gets no scaler to dispose, so whatever was already created is released here.
            Dispose();
            throw;
        }
    }

    /// <summary>Scales the copyWidth x copyHeight region at (left, top) of the acquired frame
    /// texture into Output.</summary>
    public void Scale(ID3D11DeviceContext context, ID3D11Texture2D frame,
        int left, int top, int copyWidth, int copyHeight)
    {
        // The shader samples the full source texture, so when the copied region is smaller the
        // uncopied strip has to read as black rather than the texture's previous contents.
        if (copyWidth < _sourceWidth || copyHeight < _sourceHeight)
            context.ClearRenderTargetView(_sourceTarget, new Color4(0, 0, 0, 1));
        // The region is always copied to (0,0) of _source, so a smaller capture sits at the
        // top-left and the cleared black fills the rest.
        context.CopySubresourceRegion(_source, 0, 0, 0, 0, frame, 0,
            new Box(left, top, 0, left + copyWidth, top + copyHeight, 1));
        context.OMSetRenderTargets(_outputTarget);
        // The viewport matches Output, so the pixel shader runs once per output pixel.
        context.RSSetViewport(0, 0, _outputWidth, _outputHeight);
        // No input layout is bound, because the vertex shader reads only SV_VertexID.
        context.IASetInputLayout(null);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_vertexShader);
        context.PSSetShader(_pixelShader);
        context.PSSetShaderResource(0, _sourceView);
        context.PSSetSampler(0, _sampler);
        context.Draw(3, 0);
        // Unbinding the source view means _source is no longer bound as shader input when the next
        // frame clears it as a render target and copies into it.
        context.PSSetShaderResource(0, null);
    }

    public void Dispose()
    {
        // Shaders, the sampler and the views are disposed before the textures they refer to. A
        // failed construction gets here too, so anything it never made is null.
        _sampler?.Dispose();
        _pixelShader?.Dispose();
        _vertexShader?.Dispose();
        _outputTarget?.Dispose();
        Output?.Dispose();
        _sourceTarget?.Dispose();
        _sourceView?.Dispose();
        _source?.Dispose();
    }

    #region Shader compilation

    private static byte[] Compile(string entryPoint, string profile)
    {
        // ASCII encoding is enough here because the shader text contains only ASCII characters.
        byte[] source = System.Text.Encoding.ASCII.GetBytes(ShaderSource);
        int hr = D3DCompile(source, (nuint)source.Length, "GpuScaler.hlsl", nint.Zero, nint.Zero,
            entryPoint, profile, flags1: 0, flags2: 0, out nint code, out nint errors);
        try
        {
            // A failing HRESULT is negative. A null code blob is treated as failure too, so
            // ReadBlobBytes never gets a zero pointer.
            if (hr < 0 || code == nint.Zero)
                throw new InvalidOperationException(
                    $"D3DCompile({entryPoint}) failed: 0x{hr:X8} {ReadBlobText(errors)}");
            return ReadBlobBytes(code);
        }
        finally
        {
            // Both blobs are released whether compilation succeeded or not, because D3DCompile can
            // return an error blob alongside code.
            if (code != nint.Zero) Marshal.Release(code);
            if (errors != nint.Zero) Marshal.Release(errors);
        }
    }

    // D3DCompile hands back ID3DBlob as an IUnknown pointer. The binding follows the method order
    // d3dcommon.h declares after IUnknown's three: GetBufferPointer, then GetBufferSize.
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("8BA5FB08-5195-40E2-AC58-0D989C3A0102")]
    internal interface ID3DBlob
    {
        [PreserveSig] nint GetBufferPointer();
        /// <summary>
        /// The declaration order must match the vtable. Swapping these two methods would call the
        /// wrong slot.
        /// </summary>
        [PreserveSig] nuint GetBufferSize();
    }

    /// <summary>
    /// Returns the compiled blob's bytes by value - building them from the unmanaged buffer pointer
    /// rather than returning that pointer itself, which is freed as soon as the blob is released.
    /// </summary>
    private static byte[] ReadBlobBytes(nint blobPtr)
    {
        // The runtime wrapper holds its own reference, released below. The raw pointer's reference
        // is still released by the caller.
        var blob = (ID3DBlob)Marshal.GetObjectForIUnknown(blobPtr);
        try
        {
            var bytes = new byte[(int)blob.GetBufferSize()];
            Marshal.Copy(blob.GetBufferPointer(), bytes, 0, bytes.Length);
            return bytes;
        }
        finally { Marshal.ReleaseComObject(blob); }
    }

    private static string ReadBlobText(nint blobPtr)
    {
        // When there is no error blob, the message part of the exception is empty.
        if (blobPtr == nint.Zero) return "";
        var blob = (ID3DBlob)Marshal.GetObjectForIUnknown(blobPtr);
        try
        {
            return Marshal.PtrToStringAnsi(blob.GetBufferPointer()) ?? "";
        }
        finally { Marshal.ReleaseComObject(blob); }
    }

    [DllImport("d3dcompiler_47.dll")]
    private static extern int D3DCompile(byte[] srcData, nuint srcDataSize,
        [MarshalAs(UnmanagedType.LPStr)] string sourceName, nint defines, nint include,
        [MarshalAs(UnmanagedType.LPStr)] string entryPoint,
        [MarshalAs(UnmanagedType.LPStr)] string target, uint flags1, uint flags2,
        out nint code, out nint errorMsgs);

    #endregion
}
