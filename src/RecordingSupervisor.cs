namespace BelneLio;

/// <summary>
/// Records the game in parts. With a source that does not feed video through stdin, a part runs
/// only while the game is in front, and a new one starts once the game has been back long enough.
/// </summary>
public sealed class RecordingSupervisor
{
    // Guard against a runaway series of parts; hitting it is logged.
    private const int MaxParts = 60;

    /// <summary>How long a recording may run, measured from the first part's start.</summary>
    public static readonly TimeSpan MaxRecordingLength = TimeSpan.FromHours(2);

    /// <summary>
    /// Settle time after the game comes to the front when it has never been away; also the base
    /// retry wait that doubles on short parts.
    /// </summary>
    private static readonly TimeSpan MinPartInterval = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan ResumeSettle = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Parts shorter than this count toward the short-part streak that lengthens the retry wait.
    /// </summary>
    private static readonly TimeSpan ShortPart = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Cap on the retry wait: 750ms doubled five times is 24s, so the wait stops at 16s.
    /// </summary>
    private static readonly TimeSpan MaxPartInterval = TimeSpan.FromSeconds(16);

    private sealed class Part
    {
        public required string Path { get; init; }

        /// <summary>When the part's writer was opened.</summary>
        public required DateTime StartedUtc { get; init; }

        /// <summary>
        /// Stays -1 until the part is stopped, meaning the recorded length is not known.
        /// </summary>
        public double RecordedSeconds { get; set; } = -1;
    }

    private readonly List<Part> _parts = new();
    private bool _sawBackground;
    private DateTime _lastPartAttemptUtc = DateTime.MinValue;
    private DateTime _foregroundSinceUtc = DateTime.MinValue;
    private readonly string _ffmpegBin;
    private readonly string _sessionDir;
    private readonly int _framerate;
    private CaptureSource _source;
    private readonly int _maxHeight;
    private readonly EncoderChoice _encoder;
    private readonly long _minFreeBytes;
    private bool _pauseWhenNotInForeground;
    private bool _wasInForeground;
    private bool _capExhaustedLogged;
    private int _shortPartStreak;
    private bool _outOfSpaceLogged;

    /// <summary>The current capture, if one is running; <c>null</c> while waiting for the game.</summary>
    public Recorder? Current { get; private set; }

    /// <summary>When the first part started, or <see cref="DateTime.MinValue"/> before any has.</summary>
    public DateTime FirstPartStartedUtc => _parts.Count > 0 ? _parts[0].StartedUtc : DateTime.MinValue;

    /// <summary>When the newest part started, or <see cref="DateTime.MinValue"/> before any has.</summary>
    public DateTime CurrentPartStartedUtc => _parts.Count > 0 ? _parts[^1].StartedUtc : DateTime.MinValue;

    /// <summary>Whether the recording has run longer than <see cref="MaxRecordingLength"/>.</summary>
    public bool ExceededMaxLength =>
        FirstPartStartedUtc != DateTime.MinValue && DateTime.UtcNow - FirstPartStartedUtc > MaxRecordingLength;

    /// <summary>The log ffmpeg is writing for the newest part.</summary>
    public string? LastLogPath { get; private set; }

    /// <summary>
    /// Every part recorded so far, to hand to the next process's supervisor so recording carries on.
    /// </summary>
    public IReadOnlyList<RestoredRecordingPart> PartsForResume() =>
        _parts.Select(p => new RestoredRecordingPart(p.Path, p.StartedUtc, p.RecordedSeconds)).ToList();

    public RecordingSupervisor(string ffmpegBin, string sessionDir, int framerate,
        CaptureSource source, int maxHeight, EncoderChoice encoder,
        long minFreeBytes,
        IReadOnlyList<RestoredRecordingPart>? restoredParts = null)
    {
        _ffmpegBin = ffmpegBin;
        _sessionDir = sessionDir;
        _framerate = framerate;
        _source = source;
        _maxHeight = maxHeight;
        _encoder = encoder;
        _minFreeBytes = minFreeBytes;
        // A source that feeds video through stdin records for the whole run; any other pauses
        // while the game is not in front.
        _pauseWhenNotInForeground = !source.StdinIsVideo;
        Directory.CreateDirectory(sessionDir);

        // Parts recorded before a restart are carried on, so new parts continue their numbering.
        if (restoredParts != null)
            foreach (var p in restoredParts)
                _parts.Add(new Part { Path = p.Path, StartedUtc = p.StartedUtc,
                    RecordedSeconds = p.RecordedSeconds });

        // With stdin attached ffmpeg is capturing from the first frame.
        if (!_pauseWhenNotInForeground) StartPart();
    }

    /// <summary>
    /// Called regularly. Pauses the recording while the game is not in front and starts a new part
    /// once it has been back long enough.
    /// </summary>
    /// <param name="gameInForeground">Whether the game is in front.</param>
    /// <param name="whatIsInFront">Title of whatever is in front, used only to explain a pause in the log.</param>
    public async Task TickAsync(bool gameInForeground, string? whatIsInFront = null)
    {
        // Foreground start is taken only on the transition into front, so a steady foreground
        // keeps its original time for the settle check.
        if (gameInForeground && !_wasInForeground)
            _foregroundSinceUtc = DateTime.UtcNow;
        if (!gameInForeground && _wasInForeground)
            _sawBackground = true;
        _wasInForeground = gameInForeground;

        if (!_pauseWhenNotInForeground)
        {
            // With stdin attached ffmpeg is capturing from the first frame and nothing here
            // restarts it.
            var c = Current;
            // On the stdin path a dead ffmpeg is only logged, on every tick, and never restarted.
            if (c is { HasExited: true })
                Logger.Log("[record] ffmpeg exited before the game did on the WGC path — recording is truncated (not restarted)");
            return;
        }

        if (Current != null)
        {
            if (!gameInForeground)
            {
                await EndCurrentPartAsync();   // stops recording while the game is not in front
                Logger.Log("[record] game is no longer in front — recording paused" +
                           (whatIsInFront != null ? $"; in front: {whatIsInFront}" : ""));
                return;
            }

            // A part that died while the game stayed in front is ended so the settle and retry
            // checks below can start a new one on a later tick.
            if (Current.HasExited)
            {
                await EndCurrentPartAsync();
                Logger.Log("[record] capture died mid-game");
            }
            return;
        }

        if (!gameInForeground) return;

        // After the game has been away, give it a moment to settle before recording again.
        if (DateTime.UtcNow - _foregroundSinceUtc < (_sawBackground ? ResumeSettle : MinPartInterval)) return;
        // _lastPartAttemptUtc is set even when ffmpeg fails to start, so failed starts also wait
        // out the retry interval.
        if (DateTime.UtcNow - _lastPartAttemptUtc < RetryInterval) return;
        StartPart();
    }

    /// <summary>Stops the current capture and starts a new one with a different source.</summary>
    public async Task<Stream?> RestartWithAsync(CaptureSource source)
    {
        await EndCurrentPartAsync();
        _source = source;
        _pauseWhenNotInForeground = !source.StdinIsVideo;
        // Clearing the last attempt lets StartPart run now without waiting out the retry interval.
        _lastPartAttemptUtc = DateTime.MinValue;
        StartPart();
        return Current?.VideoInput;
    }

    /// <summary>The wait between attempts: grows while the recording keeps coming out short.</summary>
    private TimeSpan RetryInterval => TimeSpan.FromTicks(Math.Min(
        MinPartInterval.Ticks * (1L << Math.Min(_shortPartStreak, 5)),
        MaxPartInterval.Ticks));

    private void StartPart()
    {
        // The count includes parts restored from an earlier process, so resumed sessions share the
        // same 60-part limit.
        if (_parts.Count >= MaxParts)
        {
            if (!_capExhaustedLogged)
            {
                _capExhaustedLogged = true;
                Logger.Log($"[record] reached {MaxParts} recording parts; not starting any more");
            }
            return;
        }

        // Refuse before creating a file, not after ffmpeg has been asked for one.
        if (!DiskSpace.HasRoom(_sessionDir, _minFreeBytes))
        {
            if (!_outOfSpaceLogged)
            {
                _outOfSpaceLogged = true;
                // A null free-space reading is shown as zero in the log.
                Logger.Log($"[disk] {DiskSpace.Describe(DiskSpace.FreeBytes(_sessionDir) ?? 0)} free — stopping this recording rather than starting a part that cannot be written");
            }
            return;
        }

        _lastPartAttemptUtc = DateTime.UtcNow;
        // The first recording is capture.mp4 and every later one is capture-N.mp4 — the shape
        // PartsOnDisk already reads.
        string name = _parts.Count == 0 ? "capture.mp4" : $"capture-{_parts.Count + 1}.mp4";
        string path = Path.Combine(_sessionDir, name);
        try
        {
            Current = Recorder.Start(_ffmpegBin, path, _framerate, _source, _maxHeight, _encoder);
            LastLogPath = Current.LogPath;
            // The part is recorded only when Recorder.Start succeeds, so a failed start neither
            // uses up a number nor counts toward MaxParts.
            _parts.Add(new Part { Path = path, StartedUtc = DateTime.UtcNow });
            if (_parts.Count > 1)
                Logger.Log($"[record] resumed into part {_parts.Count}");
        }
        catch (Exception e)
        { Logger.Log("[record] could not start ffmpeg: " + e.Message); }
    }

    /// <summary>
    /// Stops the current part and waits for ffmpeg to finish writing it, so the file is complete on
    /// disk before the next part is created (or before the session ends). Always safe to call.
    /// </summary>
    private async Task EndCurrentPartAsync()
    {
        var recorder = Current;
        // Cleared before awaiting the stop so a tick running meanwhile sees no capture and does
        // not end the same recorder twice.
        Current = null;
        if (recorder == null) return;

        try { await recorder.StopAsync(TimeSpan.FromSeconds(5)); }
        catch { }

        if (_parts.Count > 0)
            _parts[^1].RecordedSeconds = recorder.RecordedSeconds();
        LogCaptureStats(recorder);

        // A part this short came out empty or failed, and retrying at the normal cadence repeats
        // the failure: the wait doubles up to MaxPartInterval until a part lasts.
        double lastSeconds = _parts.Count > 0 ? _parts[^1].RecordedSeconds : -1;
        // An unknown length (-1) also counts as short.
        if (lastSeconds < ShortPart.TotalSeconds)
        {
            _shortPartStreak++;
            string what = lastSeconds < 0 ? "produced nothing" : $"lasted {lastSeconds:0.#}s";
            Logger.Log($"[record] that part {what} — waiting {RetryInterval.TotalSeconds:0.#}s before trying the capture again");
        }
        else
        {
            _shortPartStreak = 0;
        }
    }

    /// <summary>Stops recording. Safe to call when nothing is recording.</summary>
    public async Task StopAsync(TimeSpan timeout)
    {
        var recorder = Current;
        Current = null;
        if (recorder == null) return;
        // Unlike EndCurrentPartAsync this does not touch the short-part streak, since no retry
        // follows.
        try { await recorder.StopAsync(timeout); } catch { }
        if (_parts.Count > 0)
            _parts[^1].RecordedSeconds = recorder.RecordedSeconds();
        LogCaptureStats(recorder);
    }

    private void LogCaptureStats(Recorder recorder)
    {
        string? stats = recorder.CaptureStats();
        if (stats != null)
            Logger.Log($"[capture] part {_parts.Count}: {stats}");
    }

    /// <summary>
    /// The recorded parts, in order, each with the gap after it. Parts whose file is missing or
    /// empty are removed; their time is added to the gap of the part before them.
    /// </summary>
    public IReadOnlyList<RecordingPart> Parts()
    {
        var result = new List<RecordingPart>();
        for (int i = 0; i < _parts.Count; i++)
        {
            var part = _parts[i];
            double gap = 0;
            double partSeconds = 0;
            if (i + 1 < _parts.Count)
            {
                // A part's wall-clock span is the time until the next part started; the last part
                // has no next, so its span and gap stay 0.
                partSeconds = Math.Max(0, (_parts[i + 1].StartedUtc - part.StartedUtc).TotalSeconds);
                // Example: parts started 60s apart with 45s recorded leave a 15s gap; an unknown
                // recorded length gives no gap.
                gap = part.RecordedSeconds >= 0
                    ? Math.Max(0, partSeconds - part.RecordedSeconds)
                    : 0;
            }

            var info = new FileInfo(part.Path);
            if (!info.Exists || info.Length == 0)
            {
                // Its time still happened: an empty part's gap is added to the gap before it, so
                // the timeline keeps its full length even though the bits are gone.
                if (result.Count > 0)
                    result[^1] = result[^1] with { GapAfterSeconds = result[^1].GapAfterSeconds + partSeconds };
                continue;
            }

            result.Add(new RecordingPart(part.Path, gap, part.RecordedSeconds));
        }

        // The last kept part may have taken on gaps from dropped parts after it; nothing follows
        // it, so its gap is reset to 0.
        if (result.Count > 0) result[^1] = result[^1] with { GapAfterSeconds = 0 };
        return result;
    }
}
