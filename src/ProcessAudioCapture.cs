using System.IO;
using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>
/// Captures only the audio of one client process via WASAPI process-loopback:
/// no mic, no other applications' sound. The raw stream is raw 48 kHz stereo s16
/// so ffmpeg can read it beside the video pipe (-f s16le | -f matroska).
/// Windows 11 / a Win10 build that synthesizes Virtual_Audio_Device endpoints.
/// </summary>
public sealed class ProcessAudioCapture : IDisposable
{
    // Special device string for process-loopback activation (audiopolicy.h).
    private const string VirtualAudioDeviceProcessLoopback = "VAD\\Process_Loopback";
    /// <summary>
    /// The constants drive the requested format, the per-packet byte count and the silence pad;
    /// PadSilenceTo repeats 4 bytes per frame literally, so a change here must be mirrored there.
    /// </summary>
    private const int SampleRate = 48000;
    private const ushort Channels = 2;
    private const ushort BitsPerSample = 16;

    private IAudioClient? _audioClient;
    private IAudioCaptureClient? _captureClient;
    private Thread? _captureThread;
    private volatile bool _stopping;
    private FileStream? _output;

    // ---------------------------------------------------------------------
    // Activation
    // ---------------------------------------------------------------------

    // VT_BLOB PROPVARIANT type tag for the activation call.
    private const ushort VT_BLOB = 65;

    [DllImport("Mmdevapi.dll", PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [In] ref Guid riid,
        [In] ref PropVariant activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    public void Start(int processId, string outputPath, bool append = false)
    {
        var actParams = new AudioClientActivationParams
        {
            ActivationType = AudioClientActivationType.ProcessLoopback,
            ProcessLoopbackParams = new AudioClientProcessLoopbackParams
            {
                TargetProcessId = (uint)processId,
                ProcessLoopbackMode = ProcessLoopbackMode.IncludeTargetProcessTree
            }
        };

        // Pinned because the PROPVARIANT blob points into this struct; the handle must outlive the
        // activation call, which is why it is freed only after the completion wait returns.
        var pinnedParams = GCHandle.Alloc(actParams, GCHandleType.Pinned);
        try
        {
            var propVariant = new PropVariant
            {
                vt = VT_BLOB,
                blobSize = (uint)Marshal.SizeOf<AudioClientActivationParams>(),
                blobData = pinnedParams.AddrOfPinnedObject()
            };

            var iid = typeof(IAudioClient).GUID;
            using var completion = new ActivationCompletionHandler();
            // Activation completes on a callback; the returned operation object is discarded
            // because the handler receives it as its argument.
            ActivateAudioInterfaceAsync(VirtualAudioDeviceProcessLoopback, ref iid, ref propVariant, completion, out _);
            // Throws TimeoutException after five seconds, or rethrows the activation error, so
            // Start fails before any file is created.
            var result = completion.WaitForResult(TimeSpan.FromSeconds(5));
            _audioClient = (IAudioClient)result;
        }
        finally
        {
            pinnedParams.Free();
        }

        // Negotiated format for the virtual loopback device is ignored by the OS;
        // 48 kHz stereo s16 is the hardware mix format and the safe pick.
        var format = new WaveFormatEx
        {
            FormatTag = 1, // WAVE_FORMAT_PCM
            Channels = Channels,
            SamplesPerSec = SampleRate,
            BitsPerSample = BitsPerSample,
            BlockAlign = Channels * BitsPerSample / 8,
            ExtraSize = 0
        };
        // With 2 channels and 16 bits, BlockAlign is 4, so this is 48000 * 4 = 192000 bytes per
        // second.
        format.AvgBytesPerSec = format.SamplesPerSec * format.BlockAlign;

        // The buffer duration is in 100 ns units: 2,000,000 * 100 ns = 200 ms of headroom, which
        // the 10 ms polling loop must drain before it overflows.
        _audioClient.Initialize(
            AudioClientShareMode.Shared,
            AudioClientStreamFlags.Loopback,
            hnsBufferDuration: 2_000_000, // 200 ms
            hnsPeriodicity: 0,
            ref format,
            nint.Zero);

        var captureIid = typeof(IAudioCaptureClient).GUID;
        _audioClient.GetService(ref captureIid, out var service);
        _captureClient = (IAudioCaptureClient)service;

        // Throws when outputPath has no directory part, because the null-forgiving result is
        // passed on as is.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        // Append keeps the pre-recording silence pad while resuming an interrupted
        // recording; otherwise a fresh file starts at the video part zero.
        _output = new FileStream(outputPath, append ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.Read);

        // The stop flag is cleared before the thread starts, so a Start after Stop on the same
        // instance runs the loop again.
        _audioClient.Start();
        _stopping = false;
        _captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "ProcessAudioCapture" };
        _captureThread.Start();
    }

    /// <summary>
    /// Zero-pads a raw PCM file up to the length a video of the same duration has.
    /// Loopback capture emits packets only while something plays, so the raw file
    /// can start after the video part zero and end early -- ffmpeg then stretches
    /// audio over the whole video. Parts must hold equal audio and video times or
    /// later event timestamps drift.
    /// </summary>
    public static void PadSilenceTo(string outputPath, TimeSpan duration)
    {
        if (!File.Exists(outputPath) || duration <= TimeSpan.Zero) return;
        // Example: 2.5 s gives floor(120000) * 4 = 480000 bytes, at 4 bytes per stereo s16 frame.
        var target = (long)Math.Floor(duration.TotalSeconds * SampleRate) * 4;
        var info = new FileInfo(outputPath);
        // Keep whole frames: pad the missing bytes, plus 4-alignment safety.
        var pad = Math.Max(target - info.Length, (4 - info.Length % 4) % 4);
        if (pad <= 0) return;

        // Zeroes are written in chunks of at most 64 KiB, so long gaps never allocate a buffer of
        // the whole pad.
        var zero = new byte[Math.Min(pad, 65536)];
        using var stream = new FileStream(outputPath, FileMode.Append, FileAccess.Write, FileShare.Read);
        while (pad > 0)
        {
            var n = (int)Math.Min(pad, zero.Length);
            stream.Write(zero, 0, n);
            pad -= n;
        }
    }

    private void CaptureLoop()
    {
        long packets = 0, silentPackets = 0, totalBytes = 0;
        try
        {
            while (!_stopping)
            {
                // Polling interval; it has to stay well under the 200 ms buffer, or packets are
                // lost.
                Thread.Sleep(10);
                if (_captureClient == null) break;
                _captureClient.GetNextPacketSize(out var frames);
                // Every queued packet is drained before sleeping again, because a single poll can
                // find several packets waiting.
                while (frames != 0)
                {
                    _captureClient.GetBuffer(out nint data, out uint numFrames, out var flags,
                        out _, out _);
                    packets++;
                    // Bytes are taken from the frame count and fixed format, not from the buffer,
                    // so they match the requested s16 stereo layout.
                    int bytes = (int)numFrames * Channels * (BitsPerSample / 8);
                    if (bytes > 0 && (flags & AudioClientBufferFlags.Silent) == 0)
                    {
                        var buf = new byte[bytes];
                        Marshal.Copy(data, buf, 0, bytes);
                        _output?.Write(buf, 0, bytes);
                        totalBytes += bytes;
                    }
                    else if (bytes > 0)
                    {
                        // Device says nothing played: write silence anyway. Loopback
                        // packets start only while something plays, so without these
                        // zeroes the raw file keeps a constant lead-in deficit; and
                        // the pipe must deliver every nanosecond of the part or ffmpeg
                        // stretches the audio over the whole video.
                        _output?.Write(new byte[bytes], 0, bytes);
                        silentPackets++;
                        totalBytes += bytes;
                    }
                    // Each GetBuffer must be paired with ReleaseBuffer for the same frame count
                    // before the next packet is read.
                    _captureClient.ReleaseBuffer(numFrames);
                    _captureClient.GetNextPacketSize(out frames);
                }
            }
        }
        catch (Exception ex)
        {
            // Any COM failure ends capture silently for the rest of the session; the file keeps
            // what was written before it.
            Logger.Log("[audio] capture loop error: " + ex.Message);
        }
        finally
        {
            Logger.Log($"[audio] capture loop ended: packets={packets} silentPackets={silentPackets} bytes={totalBytes}");
        }
    }

    public void Stop()
    {
        _stopping = true;
        // Join is bounded, so Stop can dispose the stream while a stuck loop still holds it; the
        // loop writes through _output? for that reason.
        _captureThread?.Join(TimeSpan.FromSeconds(2));
        try { _audioClient?.Stop(); } catch { }
        _output?.Flush();
        _output?.Dispose();
        _output = null;
    }

    public void Dispose()
    {
        Stop();
        if (_captureClient != null) Marshal.ReleaseComObject(_captureClient);
        if (_audioClient != null) Marshal.ReleaseComObject(_audioClient);
        _captureClient = null;
        _audioClient = null;
    }

    private sealed class ActivationCompletionHandler
        : IActivateAudioInterfaceCompletionHandler, IDisposable
    {
        private readonly ManualResetEventSlim _done = new(false);
        private object? _result;
        private Exception? _error;

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
        {
            try
            {
                activateOperation.GetActivateResult(out var hr, out var result);
                // A nonzero HRESULT becomes an exception stored for WaitForResult, because
                // throwing on the callback thread would reach no caller.
                if (hr != 0)
                    throw Marshal.GetExceptionForHR(hr)
                        ?? new InvalidOperationException($"activation failed: 0x{hr:X8}");
                _result = result;
            }
            catch (Exception ex) { _error = ex; }
            finally { _done.Set(); }
        }

        public object WaitForResult(TimeSpan timeout)
        {
            if (!_done.Wait(timeout))
                throw new TimeoutException("audio activation did not complete in time");
            if (_error != null) throw _error;
            return _result ?? throw new InvalidOperationException("activation completed with no interface");
        }

        public void Dispose() => _done.Dispose();
    }
}
