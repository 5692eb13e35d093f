// Windows Graphics Capture replacement for the ddagrab + ffmpeg chain in Recorder.
//
// ddagrab is DXGI Desktop Duplication captured from the desktop, with the window sitting on top. Every
// overlay program — MSI Afterburner/RTSS, NVIDIA's overlay, AMD Adrenalin's — draws through the same
// Direct3D Present path as the window, so its output lands in the desktop frame too. Capturing the
// window's own surface keeps those overlays out of the recording, which is what WGC does.
//
// The capture item is created through IGraphicsCaptureItemInterop, resolving the WinRT activation
// factory with RoGetActivationFactory.
//
// Consequences of the capture source differing from ddagrab and gdigrab:
//  - WGC delivers only changed frames, so the writer repeats the last one to keep a constant frame
//    rate for the encoder. The arrived-frame counter is watched to tell a window that has stopped
//    feeding the capture from one that is merely idle.
//  - Frames are BGRA only. A source taller than the output is resized on the GPU, with the crop to
//    the client area applied in the same pass; otherwise the cropped region is copied as is.

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Security.Authorization.AppCapabilityAccess;
using WinRT;

namespace BelneLio;

// Captures a window or a whole monitor with WGC and writes raw BGRA frames to the encoder's input.
public sealed class WgcCapture : IDisposable
{
    private const string GraphicsCaptureItemClassName = "Windows.Graphics.Capture.GraphicsCaptureItem";
    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760"); // IGraphicsCaptureItem

    private static readonly Guid GraphicsCaptureItemInteropIid = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"); // IGraphicsCaptureItemInterop

    // How long capture holds off after returning to the game from a mode switch.
    private static readonly long ModeSwitchHoldTicks = (long)(Stopwatch.Frequency * 1.5);

    // How long near-black frames are dropped after a mode switch or the start of a monitor capture.
    private static readonly long BlackDropTicks = Stopwatch.Frequency * 4;

    /// <summary>
    /// At least a quarter of the frame rate must arrive per window. At 60 fps that is 60 × 3 / 4 =
    /// 45 frames in 3 s.
    /// </summary>
    private static readonly TimeSpan StarvationWindow = TimeSpan.FromSeconds(3);

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDirect3DDevice _winrtDevice;
    private readonly GraphicsCaptureItem _item;
    private readonly Direct3D11CaptureFramePool _framePool;
    private readonly GraphicsCaptureSession _session;
    /// <summary>
    /// Readback lags the GPU copy by three captures, so Map usually finds the copy already
    /// finished.
    /// </summary>
    private readonly ID3D11Texture2D[] _staging = new ID3D11Texture2D[4];
    private int _stagingWriteIndex;
    private int _stagingFilled;
    private readonly GpuScaler? _scaler;
    /// <summary>
    /// Three buffers rotate by swapping references, never copying. The pump fills one, the writer
    /// owns one, and the middle one changes hands under _frameLock.
    /// </summary>
    private byte[] _captureBuffer;   // frame pump thread
    private byte[] _sharedBuffer;    // guarded by _frameLock
    private byte[] _writeBuffer;     // writer thread
    private bool _hasNewFrame;       // guarded by _frameLock
    private readonly object _frameLock = new();
    // Held by each frame callback and by Dispose, so nothing is released mid-frame.
    private readonly object _pumpLock = new();
    private readonly long _captureIntervalTicks;
    /// <summary>
    /// -1 means pacing has not started. The first frame sets the schedule to its own arrival time.
    /// </summary>
    private long _nextCaptureDueTicks = -1;
    private SizeInt32 _poolSize;
    private Thread? _writerThread;
    private volatile bool _stopping;

    // While set, arriving frames are dropped and the writer keeps repeating the last one.
    private volatile bool _frozen;

    /// <summary>
    /// 0 means no hold is pending. It is written by the pump and by Freeze, and cleared by the pump
    /// and by CheckStarvation.
    /// </summary>
    private long _resumeAfterTicks;
    private int _gameProcessId;
    private bool _awayFromGame;
    private long _dropBlackUntilTicks;
    private volatile bool _restartRing;

    // Set when the capture source closes or stops feeding the capture. Polled by the writer's owner
    // and by the supervisor's match check.
    public volatile bool SourceClosed;
    private readonly TypedEventHandler<GraphicsCaptureItem, object> _itemClosed;

    private long _framesWritten;
    private long _framesCaptured;
    private long _framesArrived;
    /// <summary>
    /// -1 means there is no baseline, so the next starvation check only records a count.
    /// </summary>
    private long _arrivedAtLastCheck = -1;

    // Consecutive StarvationWindows in which too few frames arrived.
    private int _starvedWindows;

    private readonly int _sourceWidth;
    private readonly int _sourceHeight;
    private readonly int _cropX;
    private readonly int _cropY;

    // Width/Height is what the rest of the pipeline encodes into and may differ from the real
    // dimensions once the output is capped to maxHeight and made even.
    public int Width { get; }
    public int Height { get; }

    public string? WriteError { get; private set; }

    /// <summary>True when the capture is of a whole monitor rather than a single window.</summary>
    public bool CapturesWholeMonitor { get; }

    // How many frames have actually been read off the screen by the frame pump (as opposed to
    // frames the WGC pool merely delivered a handle to).
    public long FramesCaptured => Interlocked.Read(ref _framesCaptured);
    public long FramesArrived => Interlocked.Read(ref _framesArrived);

    /// <summary>
    /// Returns null, with a logged reason, on any failure, including an unsupported build or a
    /// framerate of 0.
    /// </summary>
    public static WgcCapture? TryCreate(nint windowHandle, int framerate, int maxHeight)
        => TryCreateCore(() => CreateItemForWindow(windowHandle), framerate, maxHeight, wholeMonitor: false, windowHandle: windowHandle);

    /// <summary>Entire monitor.</summary>
    public static WgcCapture? TryCreateForMonitor(nint monitorHandle, int framerate, int maxHeight, int gameProcessId = 0)
    {
        WgcCapture? capture = TryCreateCore(() => CreateItemForMonitor(monitorHandle), framerate, maxHeight, wholeMonitor: true, windowHandle: 0);
        if (capture is not null)
        {
            capture._gameProcessId = gameProcessId;
            // A monitor capture starts inside the black-drop window, so a dark screen is not
            // recorded for its first 4 s.
            capture._dropBlackUntilTicks = Stopwatch.GetTimestamp() + BlackDropTicks;
        }
        return capture;
    }

    /// <summary>Whether this Windows build lets the capture border be turned off.</summary>
    public static bool CanHideBorder =>
        ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired");

    private static WgcCapture? TryCreateCore(Func<GraphicsCaptureItem> makeItem, int framerate, int maxHeight, bool wholeMonitor, nint windowHandle)
    {
        try
        {
            if (!GraphicsCaptureSession.IsSupported())
            {
                Logger.Log("[capture] Windows Graphics Capture is not supported on this Windows build");
                return null;
            }
            return new WgcCapture(makeItem, framerate, maxHeight, wholeMonitor, windowHandle);
        }
        catch (Exception ex)
        {
            Logger.Log("[capture] WGC init failed: " + ex.Message);
            return null;
        }
    }

    private WgcCapture(Func<GraphicsCaptureItem> makeItem, int framerate, int maxHeight, bool wholeMonitor, nint windowHandle)
    {
        CapturesWholeMonitor = wholeMonitor;
        // Integer division. At a frequency of 10,000,000 and 60 fps this gives 166,666 ticks. A
        // framerate of 0 throws here, and TryCreateCore catches it.
        _captureIntervalTicks = Stopwatch.Frequency / framerate;
        // A hardware device explicitly: the WinRT device made from it below needs its IDXGIDevice.
        Result deviceResult = D3D11.D3D11CreateDevice(
            null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null, out _device);
        if (deviceResult.Failure)
            throw new InvalidOperationException($"D3D11CreateDevice failed: 0x{deviceResult.Code:X8}");
        try
        {
            _context = _device.ImmediateContext;
            _winrtDevice = CreateWinRtDevice(_device);

            _item = makeItem();
            SizeInt32 size = _item.Size;

            // A window capture includes the frame Windows draws around the window. Crop to the client
            // area rather than recording it.
            var (cropX, cropY, rectWidth, rectHeight) = wholeMonitor
                ? (0, 0, size.Width, size.Height)
                : ClientAreaOf(windowHandle, size);
            _cropX = cropX;
            _cropY = cropY;
            // Rounds down to an even size, so 1921x1081 becomes 1920x1080.
            _sourceWidth = rectWidth & ~1;
            _sourceHeight = rectHeight & ~1;
            if (_sourceWidth < 2 || _sourceHeight < 2)
                throw new InvalidOperationException($"window is not capturable at {size.Width}x{size.Height}");

            if (_sourceHeight > maxHeight)
            {
                Height = maxHeight & ~1;
                // Keeps the aspect ratio. For 2560x1440 with maxHeight 1080, Height is 1080 and Width
                // is round(2560 × 1080 / 1440) = 1920. An odd maxHeight such as 721 gives 720.
                Width = (int)Math.Round(_sourceWidth * (double)Height / _sourceHeight) & ~1;
                if (Width < 2) Width = 2;
            }
            else
            {
                Width = _sourceWidth;
                Height = _sourceHeight;
            }

            _scaler = Width == _sourceWidth && Height == _sourceHeight
                ? null
                : GpuScaler.TryCreate(_device, _sourceWidth, _sourceHeight, Width, Height);
            // If the scaler could not be created, record at full source size and ignore maxHeight.
            if (_scaler is null && (Width != _sourceWidth || Height != _sourceHeight))
            {
                Width = _sourceWidth;
                Height = _sourceHeight;
            }

            // Each buffer holds one packed BGRA frame. At 1920x1080 that is 8,294,400 bytes.
            _captureBuffer = new byte[Width * Height * 4];
            _sharedBuffer = new byte[Width * Height * 4];
            _writeBuffer = new byte[Width * Height * 4];

            // A ring of staging textures so that GPU copies don't stall the pipeline
            for (int i = 0; i < _staging.Length; i++)
            {
                _staging[i] = _device.CreateTexture2D(new Texture2DDescription
                {
                    Format = Format.B8G8R8A8_UNorm,
                    Width = (uint)Width,
                    Height = (uint)Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    CPUAccessFlags = CpuAccessFlags.Read,
                });
            }

            _poolSize = size;
            // Free-threaded: FrameArrived runs on a thread pool thread, which is why frames reach the
            // writer only through _frameLock.
            _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                _winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, numberOfBuffers: 2, size);
            _framePool.FrameArrived += OnFrameArrived;

            // A game can close without the agent hearing of it in any other way. Without this the
            // capture keeps waiting for frames that will never come.
            _itemClosed = (_, _) =>
            {
                SourceClosed = true;
                Logger.Log("[capture] the capture source was closed — no further frames will arrive");
            };
            _item.Closed += _itemClosed;

            _session = _framePool.CreateCaptureSession(_item);
            _session.IsCursorCaptureEnabled = false;
            // Borderless capture has to be requested before the border can be turned off.
            if (ApiInformation.IsTypePresent("Windows.Graphics.Capture.GraphicsCaptureAccess"))
            {
                try
                {
                    // Blocks the constructor until the user or the system answers the access request.
                    AppCapabilityAccessStatus access = GraphicsCaptureAccess
                        .RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask().GetAwaiter().GetResult();
                    Logger.Log($"[capture] borderless capture access: {access}");
                }
                catch (Exception ex)
                {
                    // Never fatal: the capture then just keeps its border.
                    Logger.Log("[capture] RequestAccessAsync(Borderless) failed: " + ex.Message);
                }
            }

            if (ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired"))
            {
                try
                {
                    _session.IsBorderRequired = false;
                }
                catch (Exception ex)
                {
                    Logger.Log("[capture] could not suppress capture border: " + ex.Message);
                }
            }
            else
                Logger.Log("[capture] IsBorderRequired not supported on this Windows build — border cannot be suppressed");
            // Started last, after cursor and border settings, so those apply from the first frame.
            _session.StartCapture();

            Logger.Log(_scaler is null
                ? $"[capture] WGC session started for window at {Width}x{Height}"
                : $"[capture] WGC session started for window at {_sourceWidth}x{_sourceHeight}, resized on the GPU to {Width}x{Height}");
        }
        catch
        {
            // A failed construction releases whatever it had already made: nothing else holds it.
            Dispose();
            throw;
        }
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        // Free-threaded callbacks run on pool threads: Dispose takes the same lock, so it waits
        // out a frame still being copied before it releases the textures and devices.
        lock (_pumpLock)
        try
        {
            // A callback that arrives once the capture is stopping must not reach released objects.
            if (_stopping) return;
            using Direct3D11CaptureFrame frame = sender.TryGetNextFrame();
            if (frame is null) return;
            // Counted before pacing, freezing and dropping, so the starvation check sees
            // everything the source delivers.
            Interlocked.Increment(ref _framesArrived);
            SizeInt32 contentSize = frame.ContentSize;
            // On a size change, the pool is recreated and this frame is dropped. The crop and
            // output size stay as set at construction, and the copy below clamps to the new
            // texture.
            if (contentSize.Width != _poolSize.Width || contentSize.Height != _poolSize.Height)
            {
                _poolSize = contentSize;
                sender.Recreate(_winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, contentSize);
                return;
            }
            long now = Stopwatch.GetTimestamp();
            if (_nextCaptureDueTicks < 0)
                _nextCaptureDueTicks = now;
            // Frames arriving before the next due time are dropped. At 144 Hz with a 60 fps
            // target, roughly two of every five are kept.
            if (now < _nextCaptureDueTicks)
                return;
            _nextCaptureDueTicks += _captureIntervalTicks;
            // After a gap longer than one interval, restart the schedule from now instead of
            // accepting a burst of frames to catch up.
            if (_nextCaptureDueTicks < now)
                _nextCaptureDueTicks = now + _captureIntervalTicks;
            if (_frozen)
                return;

            // Only whole-monitor captures with a known game process check this. While the game is
            // hidden, frames are dropped and the writer keeps repeating the last one.
            if (CapturesWholeMonitor && _gameProcessId != 0)
            {
                if (!WindowCapture.IsProcessOnScreen(_gameProcessId))
                {
                    _awayFromGame = true;
                    return;
                }

                if (_awayFromGame)
                {
                    _awayFromGame = false;
                    // On return, hold for 1.5 s, then keep dropping near-black frames until 5.5 s
                    // from now.
                    Volatile.Write(ref _resumeAfterTicks, now + ModeSwitchHoldTicks);
                    Volatile.Write(ref _dropBlackUntilTicks, now + ModeSwitchHoldTicks + BlackDropTicks);
                    // Set so the staged copies taken before leaving the game are discarded instead
                    // of being output.
                    _restartRing = true;
                }
            }

            long resumeAfter = Volatile.Read(ref _resumeAfterTicks);
            if (resumeAfter != 0)
            {
                if (now < resumeAfter) return;
                // Clears only the value just read, so a later hold written by Freeze on another
                // thread is kept.
                Interlocked.CompareExchange(ref _resumeAfterTicks, 0, resumeAfter);
            }

            if (_restartRing)
            {
                _restartRing = false;
                // The next four frames refill the ring and produce no output.
                _stagingFilled = 0;
            }

            using IDirect3DSurface surface = frame.Surface;
            IDirect3DDxgiInterfaceAccess access = WinRT.CastExtensions.As<IDirect3DDxgiInterfaceAccess>(surface);
            try
            {
                using var texture = new ID3D11Texture2D(
                    access.GetInterface(typeof(ID3D11Texture2D).GUID));
                Texture2DDescription srcDesc = texture.Description;

                // Clamped to what the texture holds past the crop offset. After a resize this can
                // be smaller than the source size, leaving the rest of the frame zeroed.
                int srcWidth = Math.Min((int)srcDesc.Width - _cropX, _sourceWidth);
                int srcHeight = Math.Min((int)srcDesc.Height - _cropY, _sourceHeight);
                if (srcWidth <= 0 || srcHeight <= 0) return;

                int writeIndex = _stagingWriteIndex;
                _stagingWriteIndex = (_stagingWriteIndex + 1) % _staging.Length;
                // The slot after the one being written holds the oldest copy in the ring, taken
                // three captures ago.
                int readIndex = _stagingWriteIndex;

                int copyWidth, copyHeight;
                if (_scaler is not null)
                {
                    _scaler.Scale(_context, texture, _cropX, _cropY, srcWidth, srcHeight);
                    _context.CopyResource(_staging[writeIndex], _scaler.Output);
                    copyWidth = Width;
                    copyHeight = Height;
                }
                else
                {
                    _context.CopySubresourceRegion(
                        _staging[writeIndex], 0, 0, 0, 0,
                        texture, 0, new Box(_cropX, _cropY, 0, _cropX + srcWidth, _cropY + srcHeight, 1));
                    copyWidth = srcWidth;
                    copyHeight = srcHeight;
                }

                // The first four copies only fill the ring and nothing is mapped yet.
                if (_stagingFilled < _staging.Length)
                {
                    _stagingFilled++;
                    return;
                }

                MappedSubresource mapped = _context.Map(_staging[readIndex], 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    // Clear the padding bytes that will stay from the last render. FFmpeg consumes
                    // exactly width*height pixels per raw BGRA frame, so without this padding the
                    // encoder interprets all following frames as shifted.
                    if (copyWidth < Width || copyHeight < Height)
                        Array.Clear(_captureBuffer);

                    for (int row = 0; row < copyHeight; row++)
                    {
                        // Copied row by row because RowPitch can exceed Width × 4, while the
                        // buffer is packed at Width × 4 bytes per row.
                        Marshal.Copy(
                            IntPtr.Add(mapped.DataPointer, row * (int)mapped.RowPitch),
                            _captureBuffer,
                            row * Width * 4,
                            copyWidth * 4);
                    }

                    Interlocked.Increment(ref _framesCaptured);
                }
                finally
                {
                    _context.Unmap(_staging[readIndex], 0);
                }

                // Right after a mode switch the monitor shows black for a moment; keep those frames out.
                if (CapturesWholeMonitor && now < Volatile.Read(ref _dropBlackUntilTicks)
                    && IsNearBlack(_captureBuffer, Width, Height))
                    return;

                lock (_frameLock)
                {
                    // Swap buffers: the frame pump holds the filled one
                    (_sharedBuffer, _captureBuffer) = (_captureBuffer, _sharedBuffer);
                    _hasNewFrame = true;
                }
            }
            finally
            {
                Marshal.ReleaseComObject(access);
            }
        }
        catch (Exception ex)
        {
            Logger.Log("[capture] WGC frame error: " + ex.Message);
        }
    }

    /// <summary>Starts the thread that reads captured frames and writes raw BGRA to the output stream.</summary>
    public void StartWriting(Stream output, int framerate)
    {
        // A background thread, so a writer blocked on the stream does not keep the process alive.
        _writerThread = new Thread(() => WriteLoop(output, framerate))
        {
            IsBackground = true,
            Name = "WgcCaptureWriter",
        };
        _writerThread.Start();
    }

    public void Freeze(bool frozen, string? whatIsInFront = null)
    {
        // A repeated call is ignored, so it never extends a running hold or black-drop window.
        if (_frozen == frozen) return;
        if (!frozen && CapturesWholeMonitor)
        {
            // Coming back from a mode switch: hold off briefly and drop the black frames the
            // monitor shows meanwhile.
            long now = Stopwatch.GetTimestamp();
            Volatile.Write(ref _resumeAfterTicks, now + ModeSwitchHoldTicks);
            Volatile.Write(ref _dropBlackUntilTicks, now + ModeSwitchHoldTicks + BlackDropTicks);
        }
        if (!frozen)
            _restartRing = true;
        // Written after the hold timestamps, so the pump cannot resume before it sees them.
        _frozen = frozen;
        Logger.Log(frozen
            ? "[capture] holding the last frame — in front: " + (whatIsInFront ?? "not the game")
            : CapturesWholeMonitor
            ? "[capture] game is back in front — capturing again after the mode switch settles"
            : "[capture] game is back in front — capturing again");
    }

    private void WriteLoop(Stream output, int framerate)
    {
        int frameSize = Width * Height * 4;
        Stopwatch clock = Stopwatch.StartNew();
        // Two seconds of frames: 120 at 60 fps.
        int lagLogSlack = framerate * 2;

        // Every StarvationWindow, check that the window is still feeding the capture. Because the
        // last frame is repeated, a source that stopped delivering would otherwise go unnoticed.
        TimeSpan nextStarvationCheck = StarvationWindow;

        try
        {
            while (!_stopping)
            {
                // The frame index that real time has reached. At 2.5 s and 30 fps it is 75.
                long dueFrame = (long)(clock.Elapsed.TotalSeconds * framerate);
                if (_framesWritten > dueFrame)
                {
                    // Already ahead of real time: wait for the clock instead of writing ahead of it.
                    Thread.Sleep(1);
                    continue;
                }
                if (dueFrame - _framesWritten > lagLogSlack)
                {
                    Logger.Log($"[capture] encoder fell more than {lagLogSlack} frames behind, resyncing timeline");
                    // Jumps ahead instead of writing the missing frames, so the recording runs
                    // shorter than wall time by that gap.
                    _framesWritten = dueFrame;
                }

                lock (_frameLock)
                {
                    // With no new frame, _writeBuffer still holds the last one and is written
                    // again. Before the first frame it is all zeros.
                    if (_hasNewFrame)
                    {
                        (_sharedBuffer, _writeBuffer) = (_writeBuffer, _sharedBuffer);
                        _hasNewFrame = false;
                    }
                }

                // Written outside the lock, so a slow stream never blocks the frame pump.
                output.Write(_writeBuffer, 0, frameSize);
                _framesWritten++;

                if (clock.Elapsed >= nextStarvationCheck)
                {
                    // Measured from now rather than from the previous deadline, so windows never
                    // overlap.
                    nextStarvationCheck = clock.Elapsed + StarvationWindow;
                    CheckStarvation(framerate);
                }
            }
            output.Flush();
        }
        catch (Exception ex)
        {
            // Any stream error ends the loop for good. The owner reads WriteError.
            WriteError = ex.Message;
            Logger.Log($"[capture] WGC write loop stopped after {_framesWritten} frames: {ex.Message}");
        }
    }

    private void CheckStarvation(int framerate)
    {
        long arrived = Interlocked.Read(ref _framesArrived);
        long arrivedBefore = _arrivedAtLastCheck;
        long resumeAfter = Volatile.Read(ref _resumeAfterTicks);
        bool settling = resumeAfter != 0 && Stopwatch.GetTimestamp() < resumeAfter;
        if (resumeAfter != 0 && !settling)
            Interlocked.CompareExchange(ref _resumeAfterTicks, 0, resumeAfter);

        // A frozen or settling capture is not expected to receive frames; skip the next window.
        _arrivedAtLastCheck = _frozen || settling ? -1 : arrived;
        // A frozen, settling or closed source resets the strike count.
        if (arrivedBefore < 0 || SourceClosed)
        {
            _starvedWindows = 0;
            return;
        }

        double minFrames = framerate * StarvationWindow.TotalSeconds / 4;
        if (arrived - arrivedBefore >= minFrames)
        {
            _starvedWindows = 0;
            return;
        }

        // Two weak windows in a row are needed, so one brief stall is not reported as a closed
        // source.
        if (++_starvedWindows < 2)
            return;

        SourceClosed = true;
        Logger.Log(
            $"[capture] only {arrived - arrivedBefore} frames arrived in the last {StarvationWindow.TotalSeconds:0}s " +
            $"(a working window delivers at least {minFrames:0}) — the window has stopped feeding the capture, treating it as closed");
    }

    internal static bool IsNearBlack(byte[] bgra, int width, int height)
    {
        // Count the unlit samples at a grid that spans the whole frame
        int unlit = 0;
        for (int row = 0; row < 12; row++)
        {
            // Samples the centres of a 12 × 16 grid, 192 points in all. At height 1080 the rows
            // fall at y = 45, 135, and so on.
            int y = (int)((row + 0.5) * height / 12);
            for (int col = 0; col < 16; col++)
            {
                int x = (int)((col + 0.5) * width / 16);
                int offset = (y * width + x) * 4;
                if (bgra[offset] < 0x18 && bgra[offset + 1] < 0x18 && bgra[offset + 2] < 0x18)
                    unlit++;
            }
        }
        // 182 of 192 samples, about 95%, must have blue, green and red all below 0x18.
        return unlit >= 182;
    }

    public void Stop()
    {
        if (_stopping) return;
        _stopping = true;
        // Waits at most 3 s for the writer. A second call returns at once.
        _writerThread?.Join(TimeSpan.FromSeconds(3));
        _writerThread = null;
        // Each teardown step has its own try, so one failure does not skip the rest.
        try { _framePool.FrameArrived -= OnFrameArrived; } catch { }
        try { _item.Closed -= _itemClosed; } catch { }
        try { _session.Dispose(); } catch { }
        try { _framePool.Dispose(); } catch { }
        Logger.Log($"[capture] WGC stopped: {_framesArrived} arrived, {_framesCaptured} captured, {_framesWritten} written");
    }

    public void Dispose()
    {
        // Stopped first, so no new frame callback or writer uses the textures and devices disposed
        // below; the lock waits out a callback already running. A failed construction gets here
        // too, so anything it never made is null.
        Stop();
        lock (_pumpLock)
        {
            _scaler?.Dispose();
            foreach (ID3D11Texture2D t in _staging)
                t?.Dispose();
            _winrtDevice?.Dispose();
            _context?.Dispose();
            _device.Dispose();
        }
    }

    // --- Interop ---

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hWnd, ref POINT point);

    private const int DwmwaExtendedFrameBounds = 9;

    /// <summary>
    /// Where to cut the captured frame so the recording shows the client area rather than the
    /// frame around it. Falls back to the whole frame whenever DWM's frame bounds do not match
    /// the captured size or the client area does not fit inside it.
    /// </summary>
    private static (int X, int Y, int Width, int Height) ClientAreaOf(nint window, SizeInt32 frame)
    {
        var whole = (0, 0, frame.Width, frame.Height);
        if (window == 0) return whole;

        POINT origin = default;
        if (DwmGetWindowAttribute(window, DwmwaExtendedFrameBounds, out RECT bounds, Marshal.SizeOf<RECT>()) != 0
            || !GetClientRect(window, out RECT client)
            || !ClientToScreen(window, ref origin))
            return whole;

        int boundsWidth = bounds.Right - bounds.Left;
        int boundsHeight = bounds.Bottom - bounds.Top;
        // The crop offset is only meaningful when DWM's bounds match the captured size exactly.
        if (boundsWidth != frame.Width || boundsHeight != frame.Height)
        {
            Logger.Log($"[capture] window frame {boundsWidth}x{boundsHeight} does not match the captured {frame.Width}x{frame.Height} — recording the whole frame");
            return whole;
        }

        // Client origin relative to the frame. With bounds.Left 100 and the client at 108 on
        // screen, x is 8.
        int x = origin.X - bounds.Left;
        int y = origin.Y - bounds.Top;
        if (x < 0 || y < 0 || client.Right <= 0 || client.Bottom <= 0
            || x + client.Right > frame.Width || y + client.Bottom > frame.Height)
            return whole;

        // No frame offsets the client area at all, so there is nothing to crop.
        if (x == 0 && y == 0 && client.Right == frame.Width && client.Bottom == frame.Height)
            return whole;

        Logger.Log($"[capture] window has a frame: recording the {client.Right}x{client.Bottom} client area at ({x},{y}) of the {frame.Width}x{frame.Height} window");
        return (x, y, client.Right, client.Bottom);
    }

    [DllImport("d3d11.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    [DllImport("combase.dll", PreserveSig = false)]
    private static extern void WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string sourceString, int length, out nint hstring);

    [DllImport("combase.dll", PreserveSig = false)]
    private static extern void WindowsDeleteString(nint hstring);

    [DllImport("combase.dll", PreserveSig = false)]
    private static extern void RoGetActivationFactory(
        nint activatableClassId, [In] ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object factory);

    private static IDirect3DDevice CreateWinRtDevice(ID3D11Device device)
    {
        // Run the capture device's GPU work at the lowest priority so it stays out of the game's way.
        using IDXGIDevice dxgiDevice = device.QueryInterface<IDXGIDevice>();
        try { dxgiDevice.SetGPUThreadPriority(-7); }
        catch (Exception ex) { Logger.Log("[capture] could not lower GPU thread priority: " + ex.Message); }

        CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out nint abi);
        try
        {
            // FromAbi keeps its own reference, so the one returned by the native call is released
            // in finally.
            return MarshalInspectable<IDirect3DDevice>.FromAbi(abi);
        }
        finally
        {
            Marshal.Release(abi);
        }
    }

    private static GraphicsCaptureItem CreateItemForWindow(nint windowHandle)
        => CreateItem((interop, iid) => interop.CreateForWindow(windowHandle, ref iid));

    private static GraphicsCaptureItem CreateItemForMonitor(nint monitorHandle)
        => CreateItem((interop, iid) => interop.CreateForMonitor(monitorHandle, ref iid));

    private static GraphicsCaptureItem CreateItem(Func<IGraphicsCaptureItemInterop, Guid, nint> create)
    {
        // The HSTRING is deleted in finally on every path, including a failed factory lookup.
        WindowsCreateString(GraphicsCaptureItemClassName, GraphicsCaptureItemClassName.Length, out nint hClassName);
        try
        {
            Guid factoryIid = GraphicsCaptureItemInteropIid;
            RoGetActivationFactory(hClassName, ref factoryIid, out object factoryObj);
            try
            {
                var interop = (IGraphicsCaptureItemInterop)factoryObj;
                nint abi = create(interop, GraphicsCaptureItemIid);
                try
                {
                    return MarshalInspectable<GraphicsCaptureItem>.FromAbi(abi);
                }
                finally
                {
                    Marshal.Release(abi);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(factoryObj);
            }
        }
        finally
        {
            WindowsDeleteString(hClassName);
        }
    }
}

/// <summary>
/// Holds the capture currently being recorded, so it can be switched while the encoder keeps
/// reading from the same slot.
/// </summary>
public sealed class CaptureSlot(WgcCapture? initial) : IDisposable
{
    public WgcCapture? Current { get; private set; } = initial;

    public void Replace(WgcCapture? next)
    {
        WgcCapture? previous = Current;
        // Switched before the old capture is torn down, so Current never hands out a stopping
        // capture.
        Current = next;
        if (previous is null) return;

        // Stop before disposing, like every other place that retires a capture.
        try { previous.Stop(); } catch { }
        try { previous.Dispose(); } catch { }
    }

    /// <summary>
    /// Current is null afterwards, so a second Dispose does nothing.
    /// </summary>
    public void Dispose() => Replace(null);
}
