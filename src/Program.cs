/*
 * Runs a background recorder for a game, with a tray icon as its only window. Main hands over to
 * the Store package when one is installed, takes a machine-wide mutex so only one instance runs,
 * sets up WinForms, consent, configuration and crash handlers, then starts RunAgentAsync on the
 * thread pool while the tray message loop runs on the main thread. The agent loop polls for the
 * game process, asks the client API for the match context, waits for the InProgress phase, picks a
 * capture source and records until the match ends. A recording whose game vanished mid-match is
 * held in memory so a reconnect carries on the same session folder; otherwise it goes to
 * post-processing (join, audio mux, HLS, probes, highlights) and then to the upload queue.
 * Sessions left on disk by a dead process are finished later by a periodic sweep through
 * FinishInterruptedRecordingsAsync.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using BelneLio;

/// <summary>
/// All members are static; Main's local functions capture its configuration values and its loop
/// state (held recording, last recorded match, finished sessions) by closure rather than through
/// fields.
/// </summary>
internal class Program
{
    /// <summary>
    /// Main returns only after the tray loop has ended and the agent task has finished its shutdown
    /// steps, so the mutex held by the using declaration lives for the whole run.
    /// </summary>
    private static async Task Main(string[] args)
    {
        // A standalone copy hands over to the Store package when that package is installed for this user.
        if (!Packaged.IsPackaged && Packaged.IsStorePackageInstalled())
        {
            Logger.Log("the Store package (" + Packaged.StoreFamilyName + ") is installed for " +
                       "this user - handing over to it and exiting");
            // Done before the launch attempt, so the auto-start registration is dropped even when
            // starting the package fails.
            AutoStart.Unregister();
            try
            {
                // explorer.exe given a shell:AppsFolder path starts a packaged app by its
                // application ID; a failure is only logged because this process exits either way.
                Process.Start("explorer.exe", "shell:AppsFolder\\" + Packaged.TileId);
            }
            catch (Exception ex)
            {
                Logger.Log("could not start the Store package: " + ex.Message);
            }

            // Returns before the mutex is created, so this copy never holds the single-instance
            // lock while the package starts.
            return;
        }

        // The Global\ prefix puts the name in the machine-wide namespace, so instances in other
        // logon sessions see the same mutex.
        using var singleInstance = new Mutex(initiallyOwned: false, name: "Global\\BelneLioSingleton");
        bool owned;
        try
        {
            // Waiting up to 15 seconds gives an instance that is on its way out, such as one
            // restarting itself after a crash, time to let go before this one gives up.
            owned = singleInstance.WaitOne(TimeSpan.FromSeconds(15));
        }
        catch (AbandonedMutexException)
        {
            // The previous owner died without releasing it; ownership has passed to this process.
            Logger.Log("previous agent left the single-instance mutex abandoned, taking it over");
            owned = true;
        }

        if (!owned)
        {
            Logger.Log("another agent instance is already running, exiting");
            // Runs its own short message loop here on the main thread, before any tray context
            // exists, and returns within about six seconds.
            ShowAlreadyRunningNotice();
            return;
        }

        // Lets a second instance ask this one to leave.
        EventWaitHandle? shutdownEvent = null;
        try
        {
            // Manual reset means that once set the event stays set for every waiter until
            // something resets it.
            shutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\BelneLioShutdown");
            // Left signalled by an instance that died without resetting it, it would make this one
            // believe someone had asked it to stop at startup.
            shutdownEvent.Reset();
        }
        catch (Exception ex)
        {
            // shutdownEvent stays null in this case and is passed to the tray context as null.
            Logger.Log("could not create the shutdown signal; only Kill() will stop this agent: " + ex.Message);
        }

        // Must run before any window or control is created.
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // These visual settings apply to every control created afterwards, including the consent
        // dialog and the tray menu.
        Application.SetColorMode(SystemColorMode.Dark);
        // Exceptions on the tray thread go to Application.ThreadException below, where they are logged.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        // First run only: ask for consent before the tray icon, auto-start registration, or any recording.
        if (!RecordingNotice.EnsureAccepted())
        {
            // Declining exits before configuration is read or any handler is installed; the using
            // declaration disposes the mutex on return.
            return;
        }

        // Configuration is read once; every setting taken from it below stays fixed for the life
        // of the process.
        var config = EnvConfig.Load();

        // Only a process that has been up for more than five minutes restarts itself after a crash, so a
        // build that crashes during startup does not restart in a loop.
        var processStartedUtc = DateTime.UtcNow;

        // Runs on whatever thread threw; it reports the crash, then may start a fresh copy of the
        // agent before this process dies.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            Logger.Log($"fatal: {e.ExceptionObject}");
            try
            {
                // The report is bounded to 20 seconds so a hanging upload cannot hold a dying
                // process open; any failure of the report itself is swallowed.
                Uploader.ReportErrorAsync("agent", "crashed: " + ex?.GetType().Name + ": " + ex?.Message, null, null, null, config).Wait(TimeSpan.FromSeconds(20));
            }
            catch
            {
            }

            string? self = Environment.ProcessPath;
            // Both conditions must hold: more than five minutes of uptime and a process path that
            // ends in .exe.
            if (DateTime.UtcNow - processStartedUtc > TimeSpan.FromMinutes(5) &&
                self != null && self.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // Never pass arguments.
                try
                {
                    // The new process reaches the mutex while this one is still dying; its
                    // 15-second wait, or the AbandonedMutexException path, lets it take over once
                    // this process is gone.
                    Process.Start(new ProcessStartInfo(self) { UseShellExecute = true });
                    Logger.Log("restarting after the crash");
                }
                catch (Exception restartEx)
                {
                    Logger.Log("could not restart after the crash: " + restartEx.Message);
                }
            }
        };
        // Background tasks fault without anyone awaiting them; those exceptions otherwise surface only
        // at GC finalization, long after the cause.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Logger.Log($"unobserved task exception: {e.Exception}");
            // Marking the exception observed after logging keeps it from being raised again at
            // finalization.
            e.SetObserved();
        };
        Application.ThreadException += (_, e) =>
        {
            // With CatchException mode set above, this handler takes the place of the WinForms
            // error dialog and the tray loop keeps running.
            Logger.Log($"tray thread exception: {e.Exception}");
        };
        // POLL_INTERVAL_MS sets how often the loop looks for the game process while idle, 5000 ms
        // by default.
        var pollInterval = TimeSpan.FromMilliseconds(config.GetInt("POLL_INTERVAL_MS", 5000));

        // Where captured video is kept while it is being written. The explicit setting still wins.
        string workDir = config.Get("WORK_DIR", Packaged.IsPackaged
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneLio", "work")
            : Path.Combine(AppContext.BaseDirectory, "work"));
        // ResolveFfmpegBinary is evaluated as the default argument before Get runs, so it executes
        // even when FFMPEG_BIN is set.
        string ffmpegBin = config.Get("FFMPEG_BIN", ResolveFfmpegBinary());
        string gameProcessName = config.Get("GAME_PROCESS_NAME", "League of Legends");
        int segmentSeconds = config.GetInt("HLS_SEGMENT_SECONDS", 8);
        // Only the value 1 turns single-file HLS on; any other number turns it off.
        bool hlsSingleFile = config.GetInt("HLS_SINGLE_FILE", 1) == 1;
        int framerate = config.GetInt("FRAMERATE", 60);
        int highlightMaxClips = config.GetInt("HIGHLIGHT_MAX_CLIPS", 0); // 0 = no cap
        int highlightLeadSeconds = config.GetInt("HIGHLIGHT_LEAD_SECONDS", 7);
        int highlightTailSeconds = config.GetInt("HIGHLIGHT_TAIL_SECONDS", 4);
        string platform = config.Get("PLATFORM", "KR");
        // The cast to long comes before the multiplications, so the default 5 GB, 5,368,709,120
        // bytes, does not overflow int, whose limit is 2,147,483,647.
        long minFreeBytes = (long)config.GetInt("MIN_FREE_DISK_GB", 5) * 1024 * 1024 * 1024;
        int maxHeight = config.GetInt("MAX_HEIGHT", 720);
        // An empty value means no override; the capture code recognises "gdigrab", "ddagrab" and
        // "wgc".
        string captureInputOverride = config.Get("CAPTURE_INPUT", "");
        // Re-run on every start.
        AutoStart.EnsureRegistered();
        int videoBitrateKbps = config.GetInt("VIDEO_BITRATE_KBPS", 3500);
        int videoCq = config.GetInt("VIDEO_CQ", 25);
        // The encoder is picked once from the ffmpeg binary, the ENCODER setting and the bitrate
        // and CQ limits, and reused for every recording this run.
        EncoderChoice encoder = Encoder.Resolve(ffmpegBin, config.Get("ENCODER", ""), videoBitrateKbps, videoCq);
        // LIVE_DATA_POLL_MS sets both how often live game data is sampled during a recording and
        // the slack taken off the event-clock estimate.
        int liveDataPollMs = config.GetInt("LIVE_DATA_POLL_MS", 2000);
        Log($"agent started, watching for \"{gameProcessName}\" " +
            $"(encoder: {encoder.Codec}, cq {videoCq}, max {videoBitrateKbps} kbps)");

        // Not the OS shutdown token: stopping the agent has to be possible without killing our own ffmpeg.
        var cts = new CancellationTokenSource();

        try
        {
            // Everything that can block - LCU polling, ffmpeg waits, Task.Delay - runs here so the tray's
            // message loop stays free.
            var agentTask = Task.Run(() => RunAgentAsync(cts.Token));

            // Application.Run blocks the main thread until the tray context ends its message loop.
            Application.Run(new TrayApplicationContext(cts, shutdownEvent));
            // Awaited after the tray has gone so the agent can drain its queues and set
            // ShutdownComplete before cts is disposed.
            await agentTask;
        }
        finally
        {
            // Disposed only after the agent task has finished, so no running code still holds the
            // token.
            cts.Dispose();
        }

        // Checks for updates, queues recovery of earlier uploads, then loops until cancelled: each
        // pass either idles without a game or takes one game session from detection through
        // recording to hold, discard or post-processing.
        async Task RunAgentAsync(CancellationToken token)
        {
            AgentState.StatusText = "업데이트 확인 중";
            // A true result means this is the first run after an update, which is announced with a
            // balloon.
            if (Updater.CleanUpAfterUpdate())
            {
                Log("[update] now running " + Updater.CurrentVersion);
                AgentState.RequestBalloon("새 버전 " + Updater.CurrentVersion + " 으로 업데이트되었습니다.");
            }

            // A true result means an update has taken over: ShutdownComplete is set and the
            // message loop is asked to exit, so Main's await returns without the watch loop ever
            // running.
            if (await Updater.TryUpdateAsync(config, token))
            {
                AgentState.ShutdownComplete.Set();
                Application.Exit();
                return;
            }

            // Queued rather than awaited, so the watch loop starts at once; pending uploads are
            // recovered before stats are resent because both run in order inside one queued job.
            UploadQueue.RunAsync(async () =>
            {
                await PendingUploads.RecoverAsync(workDir, config, token);
                await PendingMatchStats.ResendAsync(config, token);
            });

            var retrySweepInterval = TimeSpan.FromMinutes(30);
            // The first sweep runs once an interrupted recording can count as stale.
            var lastRetrySweepUtc = DateTime.UtcNow - retrySweepInterval + RecordingProgressFile.StaleAfter;
            var statsResendInterval = TimeSpan.FromMinutes(2);
            // The first stats resend becomes due two minutes after start.
            var lastStatsResendUtc = DateTime.UtcNow;
            // Read from the marker file, so a match recorded before a restart is still skipped by
            // the same-match check.
            string? lastRecordedMatchId = ReadLastRecordedMatchId();
            if (lastRecordedMatchId != null)
            {
                Log("last recorded match on this machine was " + lastRecordedMatchId + " — it will not be recorded again");
            }

            // A recording whose game process vanished while the match was still on; it keeps the
            // session folder and in-memory parts so a returning game continues it.
            HeldRecording? held = null;
            // Set when the game reappears while a recording is held; the next pass without a game
            // uses it once to extend the hold and then clears it.
            bool gameCameBack = false;
            // Session folders already handed to post-processing; interrupted-recording lookups
            // that land on one of these are ignored so a finished session is never resumed.
            // Compared case-insensitively like Windows paths.
            var finishedHeld = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Queues the held recording's post-processing; when the job finally runs, a session
            // whose progress file has been cleared in the meantime is skipped.
            void FinishHeld(HeldRecording finished)
            {
                finishedHeld.Add(finished.SessionDir);
                _ = PostProcessingQueue.RunAsync(() => RecordingProgressFile.Read(finished.SessionDir) == null
                    ? Task.CompletedTask
                    : finished.FinishAsync());
            }

            // Finishes stale interrupted sessions on the post-processing queue, then recovers
            // uploads and resends stats; the finally block restamps the time even when a step
            // throws, so a failing sweep waits a full interval before the next one.
            async Task RetrySweepAsync()
            {
                try
                {
                    await PostProcessingQueue.RunAsync(() => FinishInterruptedRecordingsAsync(
                        workDir, ffmpegBin, segmentSeconds, hlsSingleFile, framerate, highlightMaxClips,
                        highlightLeadSeconds, highlightTailSeconds, config));
                    await PendingUploads.RecoverAsync(workDir, config, token);
                    await PendingMatchStats.ResendAsync(config, token);
                }
                finally
                {
                    // The stamp set when the sweep is queued marks it as started; this one
                    // measures the next interval from when it ended.
                    lastRetrySweepUtc = DateTime.UtcNow;
                }
            }

            while (!token.IsCancellationRequested)
            {
                SummonerInfo? reportSummoner = null;
                string? reportMatchId = null;
                try
                {
                    // Looks the game up by process name, without the .exe extension; only the
                    // first match is used.
                    var game = Process.GetProcessesByName(gameProcessName).FirstOrDefault();
                    if (game == null)
                    {
                        // With no game running, a held recording is either kept alive or finished
                        // on this pass.
                        if (held != null)
                        {
                            string? phase = await GetClientPhaseAsync();
                            // MatchOn gives true for a match in progress, false for one that is
                            // over and null when the phase says neither.
                            bool? matchOn = HeldRecording.MatchOn(phase);
                            // The hold is extended by HeldRecording.Wait only while the client
                            // reports the match on, or the game came back since the last pass, and
                            // never past CeilingUtc, which caps the total hold at
                            // MaxRecordingLength.
                            if ((matchOn == true || gameCameBack) && DateTime.UtcNow < held.CeilingUtc)
                            {
                                held = held with { UntilUtc = DateTime.UtcNow + HeldRecording.Wait };
                            }

                            gameCameBack = false;
                            // An unknown phase keeps the hold until UntilUtc; touching the
                            // progress file keeps it from looking stale, so the retry sweep, which
                            // skips fresh sessions, leaves this held session alone.
                            if (matchOn is not false && DateTime.UtcNow < held.UntilUtc)
                            {
                                RecordingProgressFile.Touch(held.SessionDir);
                            }
                            else
                            {
                                Log("[record] the game did not come back (client phase " + (phase ?? "unreadable") +
                                    ") — finishing the recording as it stands");
                                if (held.RiotMatchId != null)
                                {
                                    // Once finished, the held match counts as recorded, so the
                                    // game coming back later does not start a second recording of
                                    // it.
                                    lastRecordedMatchId = held.RiotMatchId;
                                }

                                FinishHeld(held);
                                held = null;
                            }
                        }

                        // The status tells apart waiting for a reconnect, plain watching and
                        // watching with uploads still running.
                        AgentState.StatusText = held != null
                            ? "감시 중 (게임 재접속 대기)"
                            : UploadQueue.Idle ? "감시 중" : "감시 중 (업로드 진행 중)";
                        // Sweeps and resends start only while the upload queue is idle; the
                        // else-if allows at most one per pass, and the sweep comes first because
                        // it also resends stats.
                        if (UploadQueue.Idle && DateTime.UtcNow - lastRetrySweepUtc >= retrySweepInterval)
                        {
                            lastRetrySweepUtc = DateTime.UtcNow;
                            UploadQueue.RunAsync(RetrySweepAsync);
                        }
                        else if (UploadQueue.Idle && DateTime.UtcNow - lastStatsResendUtc >= statsResendInterval)
                        {
                            lastStatsResendUtc = DateTime.UtcNow;
                            // Stats are resent only when some are pending and a client connection
                            // can be found.
                            if (PendingMatchStats.HasPending && LcuClient.TryGetConnection() != null)
                            {
                                UploadQueue.RunAsync(() => PendingMatchStats.ResendAsync(config, token));
                            }
                        }

                        // Cancellation makes Task.Delay throw OperationCanceledException, which
                        // the catch at the end of the loop turns into a break.
                        await Task.Delay(pollInterval, token);
                        continue;
                    }

                    Log($"game detected (pid {game.Id}), resolving summoner");
                    // Remembered before resolving the context so that a held recording sees the
                    // game came back even if this session is later skipped.
                    gameCameBack = held != null;
                    // Up to six tries with two-second waits between them.
                    var context = await ResolveGameContextAsync(platform, token);
                    if (context == null)
                    {
                        // Every skip branch below waits for the game process to exit, so the loop
                        // does not pick up the same running game again on its next pass.
                        Log("could not resolve summoner from LCU API after retries, skipping this session");
                        AgentState.StatusText = "감시 중 (소환사 확인 실패)";
                        await Uploader.ReportErrorAsync("agent",
                            "could not resolve the summoner from the League client, so this game was not recorded",
                            null, null, null, config);
                        await KeepHeldRecordingUntilMatchEndsAsync(game, pollInterval, token);
                        continue;
                    }

                    reportSummoner = context.Summoner;
                    reportMatchId = context.RiotMatchId;
                    // A different, known match id proves the held recording will not be resumed,
                    // so it is finished now; when either id is null the held recording stays in
                    // place.
                    if (held != null && held.RiotMatchId != null && context.RiotMatchId != null &&
                        held.RiotMatchId != context.RiotMatchId)
                    {
                        Log("[record] " + context.RiotMatchId + " is a new match — finishing the recording held for " +
                            held.RiotMatchId);
                        FinishHeld(held);
                        held = null;
                    }

                    // Sessions the context flags as IsTeamfightTactics are never recorded; any
                    // held recording stays held.
                    if (context.IsTeamfightTactics)
                    {
                        Log("Teamfight Tactics session (mode " + context.GameMode + ") — not recording");
                        AgentState.StatusText = "감시 중 (롤토체스는 녹화 안 함)";
                        await KeepHeldRecordingUntilMatchEndsAsync(game, pollInterval, token);
                        continue;
                    }

                    // A null match id never equals the stored one, so a match whose id is unknown
                    // is always recorded.
                    if (context.RiotMatchId != null && context.RiotMatchId == lastRecordedMatchId)
                    {
                        Log(context.RiotMatchId + " was already recorded this run — not recording it again");
                        AgentState.StatusText = "감시 중 (같은 경기는 다시 녹화하지 않음)";
                        await KeepHeldRecordingUntilMatchEndsAsync(game, pollInterval, token);
                        continue;
                    }

                    // Checked before waiting for the match to start, so a full disk skips the
                    // whole session and reports it.
                    if (!DiskSpace.HasRoom(workDir, minFreeBytes))
                    {
                        // GetValueOrDefault turns an unreadable free-space figure into 0 for the
                        // log and the status text.
                        long freeBytes = DiskSpace.FreeBytes(workDir).GetValueOrDefault();
                        Log($"[disk] only {DiskSpace.Describe(freeBytes)} free under {workDir}, " +
                            $"below the {DiskSpace.Describe(minFreeBytes)} floor — not recording this game. " +
                            "Uploads that keep failing are the usual cause; check earlier [upload] lines.");
                        AgentState.StatusText = "디스크 공간 부족 (" + DiskSpace.Describe(freeBytes) + " 남음) — 녹화 중단";
                        await Uploader.ReportErrorAsync("disk",
                            $"only {DiskSpace.Describe(freeBytes)} free under {workDir}, below the {DiskSpace.Describe(minFreeBytes)} floor",
                            reportSummoner, reportMatchId, null, config);
                        await KeepHeldRecordingUntilMatchEndsAsync(game, pollInterval, token);
                        continue;
                    }

                    AgentState.StatusText = "게임 시작 대기 중";
                    // False means the game exited or the agent was cancelled before the client
                    // reached InProgress; the held recording, if any, is left untouched.
                    if (!await WaitForMatchStartAsync(game, token))
                    {
                        AgentState.StatusText = "감시 중";
                        continue;
                    }

                    var summoner = context.Summoner;
                    AgentState.StatusText = "감시 중 (게임 창 재탐색)";
                    // Capture is null for sources that ffmpeg grabs by itself, and set for Windows
                    // Graphics Capture, whose frames this process writes into ffmpeg.
                    var (source, capture) = await WaitForCaptureSourceAsync(
                        game, framerate, maxHeight, captureInputOverride, token);
                    if (source == null)
                    {
                        AgentState.StatusText = "감시 중";
                        Log("[capture] game ended before a usable game window appeared; desktop capture was not started");
                        continue;
                    }

                    // From here on the match counts as recorded, so it is not started again this
                    // run.
                    Log($"recording for {summoner.GameName}#{summoner.TagLine} (match: {context.RiotMatchId ?? "unknown"})");
                    // The previous id is kept so it can be restored when this recording is held
                    // for a reconnect or thrown away as black.
                    string? previousRecordedMatchId = lastRecordedMatchId;
                    lastRecordedMatchId = context.RiotMatchId;
                    AgentState.StatusText = $"녹화 중 ({summoner.GameName}#{summoner.TagLine})";

                    // The first live snapshot supplies the game mode when the context has none,
                    // and feeds the fingerprint that identifies the match on disk.
                    var firstSnapshot = await LiveClientData.TryGetSnapshotAsync();
                    string? fingerprint = InterruptedRecordings.Fingerprint(
                        context.GameMode ?? firstSnapshot?.GameMode, firstSnapshot);
                    // Looks for a session on disk that this match can continue; one already handed
                    // to post-processing is ignored.
                    var interrupted = InterruptedRecordings.Find(workDir, context, fingerprint);
                    if (interrupted != null && finishedHeld.Contains(interrupted.SessionDir))
                    {
                        interrupted = null;
                    }

                    // When the held recording belongs to this match but the lookup did not land on
                    // it, the held folder is resumed directly, with the held part paths.
                    if (held != null && interrupted?.SessionDir != held.SessionDir && held.RiotMatchId != null &&
                        held.RiotMatchId == context.RiotMatchId)
                    {
                        // A cleared progress file means the held session can no longer be resumed,
                        // and it is finished below instead.
                        var resumeProgress = RecordingProgressFile.Read(held.SessionDir);
                        if (resumeProgress != null)
                        {
                            interrupted = new InterruptedRecording(held.SessionDir, resumeProgress,
                                held.Parts.Select(p => p.Path).ToList());
                        }
                    }

                    // Resuming the held folder itself reuses its in-memory part timings instead of
                    // estimating them again from the files.
                    IReadOnlyList<RestoredRecordingPart>? heldParts =
                        held != null && interrupted?.SessionDir == held.SessionDir ? held.Parts : null;
                    // A held recording that is not being resumed here belongs to another session
                    // and goes to post-processing.
                    if (held != null && heldParts == null)
                    {
                        FinishHeld(held);
                    }

                    // From here on the held recording is either being continued or has been
                    // queued, so nothing stays held.
                    held = null;

                    // A new session uses a 32-digit hex GUID ("N" format, no hyphens) both as its
                    // resume key and as its folder name under the work directory.
                    string resumeKey = interrupted?.Progress.ResumeKey ?? Guid.NewGuid().ToString("N");
                    string sessionDir = interrupted?.SessionDir ?? Path.Combine(workDir, resumeKey);
                    string audioPath = Path.Combine(sessionDir, "audio.pcm");
                    var now = DateTime.UtcNow;
                    // Last moment the old session was known alive: the saved UpdatedAtUtc when
                    // set, else recording.json's write time, else now for a new session;
                    // RestorePartsAsync counts backwards from it.
                    DateTime lastActiveUtc = interrupted?.Progress.UpdatedAtUtc is { } updatedAt && updatedAt != default
                        ? updatedAt
                        : interrupted != null
                            ? File.GetLastWriteTimeUtc(Path.Combine(sessionDir, "recording.json"))
                            : now;

                    // A resumed record keeps its original start times and overlays the newer match
                    // id and fingerprint only when they are known; a new record starts every time
                    // field at now.
                    var progressBase = interrupted != null
                        ? interrupted.Progress with
                        {
                            RiotMatchId = context.RiotMatchId ?? interrupted.Progress.RiotMatchId,
                            MatchFingerprint = fingerprint ?? interrupted.Progress.MatchFingerprint,
                            ResumeKey = interrupted.Progress.ResumeKey ?? resumeKey,
                            UpdatedAtUtc = now,
                        }
                        : new RecordingProgress(summoner, context.RiotMatchId, now, now, true, null, default, 0, 0,
                            resumeKey, fingerprint, now, default, null);
                    // Fallback video start, used whenever the supervisor has no first part start
                    // of its own.
                    DateTime startedAt = progressBase.VideoStartedAtUtc;

                    // New session: no parts; resumed held session: its in-memory parts; otherwise
                    // part starts are estimated from the files and logs on disk.
                    IReadOnlyList<RestoredRecordingPart> restoredParts = interrupted == null
                        ? Array.Empty<RestoredRecordingPart>()
                        : heldParts ?? await RestorePartsAsync(ffmpegBin, interrupted.Parts,
                            progressBase.VideoStartedAtUtc, lastActiveUtc, interrupted.Progress.CurrentPartStartedAtUtc);
                    if (interrupted != null)
                    {
                        Log($"[record] resuming {Path.GetFileName(sessionDir)} " +
                            $"({restoredParts.Count} existing part(s), key {progressBase.ResumeKey})");
                    }

                    AgentState.Recording = true;
                    // The slot owns the capture, and the using declaration disposes it at the end
                    // of this pass, including when an exception leaves the loop body.
                    using var slot = new CaptureSlot(capture);
                    var recording = new RecordingSupervisor(ffmpegBin, sessionDir, framerate, source, maxHeight,
                        encoder, minFreeBytes, restoredParts);
                    // Only a Windows Graphics Capture source feeds frames into the recording's
                    // input stream; for ffmpeg-grabbed sources Current is null and nothing is
                    // written.
                    slot.Current?.StartWriting(recording.Current.VideoInput, framerate);
                    using var audioCapture = new ProcessAudioCapture();

                    bool audioAvailable = progressBase.AudioAvailable;
                    DateTime audioStartedAt = progressBase.AudioStartedAtUtc;
                    // A resumed session continues one audio file from its original audio start;
                    // when that file or flag is missing the resumed session records no audio at
                    // all.
                    if (interrupted != null && (!audioAvailable || !File.Exists(audioPath)))
                    {
                        audioAvailable = false;
                        Log("[audio] interrupted recording has no continuous audio file; keeping resumed video audio-free");
                    }
                    else
                    {
                        try
                        {
                            if (interrupted != null)
                            {
                                // Pads the file with silence up to the time elapsed since audio
                                // began, so its timeline still follows the clock. Example: audio
                                // started at 10:00 and the game returns at 10:12, so the file is
                                // padded to 12 minutes before new audio is appended.
                                ProcessAudioCapture.PadSilenceTo(audioPath, now - audioStartedAt);
                            }

                            // The third argument asks for appending when resuming; audio is taken
                            // from the game process by its id.
                            audioCapture.Start(game.Id, audioPath, interrupted != null);
                        }
                        catch (Exception audioEx)
                        {
                            audioAvailable = false;
                            Log("[audio] could not start capture, recording video only: " + audioEx.Message);
                        }
                    }

                    // Written before supervision starts, so a crash from here on leaves a record
                    // that a later start can resume or finish.
                    progressBase = progressBase with
                    {
                        AudioAvailable = audioAvailable,
                        UpdatedAtUtc = DateTime.UtcNow,
                        CurrentPartStartedAtUtc = recording.CurrentPartStartedUtc,
                    };
                    RecordingProgressFile.Write(sessionDir, progressBase);

                    // Blocks until the game exits, the match ends, the length ceiling is hit or
                    // the token is cancelled; the callback rewrites the progress file with the
                    // current live state at each progress interval.
                    var live = await CaptureGameWindowLoopAsync(game, recording, slot,
                        TimeSpan.FromMilliseconds(liveDataPollMs), framerate, maxHeight, captureInputOverride, token,
                        current => RecordingProgressFile.Write(sessionDir, progressBase with
                        {
                            VideoStartedAtUtc = recording.FirstPartStartedUtc == DateTime.MinValue
                                ? startedAt
                                : recording.FirstPartStartedUtc,
                            Snapshot = current.Snapshot,
                            EventEpochUtc = current.EventEpochUtc,
                            EpochSamples = current.EpochSamples,
                            EpochSlackSec = current.EpochSlackSec,
                            LevelReachedUtc = current.LevelReachedUtc,
                            UpdatedAtUtc = DateTime.UtcNow,
                            CurrentPartStartedAtUtc = recording.CurrentPartStartedUtc,
                        }));

                    Log("game ended, stopping recording");
                    AgentState.StatusText = "녹화 마무리 중";
                    // The capture stops feeding frames first, then ffmpeg gets up to 15 seconds to
                    // finish its part files.
                    slot.Current?.Stop();
                    await recording.StopAsync(TimeSpan.FromSeconds(15));
                    AgentState.Recording = false;
                    // audioAvailable is false both when audio was never started and when it failed
                    // to start, so Stop runs only on a capture that started.
                    if (audioAvailable)
                    {
                        audioCapture.Stop();
                    }

                    DateTime videoStartedAt = recording.FirstPartStartedUtc == DateTime.MinValue
                        ? startedAt
                        : recording.FirstPartStartedUtc;
                    // For a resumed session the start is the first part's, so the duration spans
                    // the whole match, including the time the game was gone.
                    int durationSec = (int)(DateTime.UtcNow - videoStartedAt).TotalSeconds;

                    // The game went away without the match ending: the recording is kept open for it to come back.
                    bool keepForReturn = !token.IsCancellationRequested && !live.MatchEnded &&
                                         await GameIsBackInSameMatchAsync(token);
                    if (keepForReturn)
                    {
                        // Restoring the previous id lets the returning game pass the same-match
                        // check and continue this session.
                        lastRecordedMatchId = previousRecordedMatchId;
                    }

                    // An empty list means ffmpeg left no usable part; the ffmpeg log tail is
                    // logged and the failure reported.
                    var parts = recording.Parts();
                    if (parts.Count == 0)
                    {
                        Log("recording produced no usable video, skipping upload");
                        if (recording.LastLogPath != null)
                        {
                            LogFfmpegTail(recording.LastLogPath);
                        }

                        await Uploader.ReportErrorAsync("record", "recording produced no usable video", summoner,
                            context.RiotMatchId, null, config);
                        // Clearing the progress file keeps the retry sweep from treating this
                        // session as interrupted.
                        RecordingProgressFile.Clear(sessionDir);
                        continue;
                    }

                    // Runs later on the post-processing queue; before each heavy ffmpeg step it
                    // waits until no recording is running, so post-processing never competes with
                    // a live capture.
                    async Task PostProcessAsync()
                    {
                        await PostProcessingQueue.WaitForRecordingToStopAsync(token);
                        string capturePath = parts[0].Path;
                        if (parts.Count > 1)
                        {
                            await PostProcessingQueue.WaitForRecordingToStopAsync(token);
                            Log($"joining {parts.Count} recording parts");
                            PostProcessingQueue.SetStatus("녹화 이어붙이는 중");
                            string? joined = await Concatenator.JoinAsync(ffmpegBin, parts,
                                Path.Combine(sessionDir, "capture-joined.mp4"), framerate);
                            if (joined != null)
                            {
                                capturePath = joined;
                            }
                            else
                            {
                                Log("[join] failed, uploading only the first part");
                            }
                        }

                        // A missing capture file is reported as 0 KB rather than throwing.
                        long sizeBytes = File.Exists(capturePath) ? new FileInfo(capturePath).Length : 0;
                        Log($"recording stopped: {Path.GetFileName(capturePath)} = {sizeBytes / 1024} KB, {durationSec}s");
                        string videoPath = capturePath;

                        await PostProcessingQueue.WaitForRecordingToStopAsync(token);
                        if (audioAvailable && File.Exists(audioPath) && new FileInfo(audioPath).Length > 0)
                        {
                            Log("muxing captured audio into recording");
                            string withAudioPath = Path.Combine(sessionDir, "capture-with-audio.mp4");
                            // Seconds of audio recorded before the first video part started, never
                            // negative. Example: audio began at 12:00:00.0 and the first part at
                            // 12:00:01.5, so 1.5 s are skipped; an unset first part start
                            // (MinValue) gives a negative gap and so 0.
                            double audioHeadSeconds = Math.Max(0, (recording.FirstPartStartedUtc - audioStartedAt).TotalSeconds);
                            if (audioHeadSeconds > 0.05)
                            {
                                Log($"[audio] trimming {audioHeadSeconds:F1}s recorded before the video started");
                            }

                            string? muxed = await MuxAudioAsync(ffmpegBin, capturePath, audioPath, withAudioPath,
                                audioHeadSeconds);
                            if (muxed != null)
                            {
                                videoPath = muxed;
                            }
                            else
                            {
                                Log("[audio] mux failed, uploading video-only recording");
                            }
                        }

                        await PostProcessingQueue.WaitForRecordingToStopAsync(token);
                        Log("segmenting to HLS");
                        string hlsDir = Path.Combine(sessionDir, "hls");
                        var files = await Segmenter.ToHlsAsync(ffmpegBin, videoPath, hlsDir, segmentSeconds, hlsSingleFile);
                        // Without segments there is nothing to upload; the failure is reported and
                        // the progress file cleared.
                        if (files == null || files.Count == 0)
                        {
                            if (recording.LastLogPath != null)
                            {
                                LogFfmpegTail(recording.LastLogPath);
                            }

                            Log("segmentation produced no files, skipping upload");
                            await Uploader.ReportErrorAsync("segment", "segmentation produced no files", summoner,
                                context.RiotMatchId, null, config);
                            RecordingProgressFile.Clear(sessionDir);
                            return;
                        }

                        PostProcessingQueue.SetStatus("미니맵 위치 재는 중");
                        await PostProcessingQueue.WaitForRecordingToStopAsync(token);
                        // The minimap is measured first because the champion health-bar probe
                        // takes its result.
                        var minimap = await MinimapProbe.MeasureAsync(ffmpegBin, videoPath, durationSec);

                        PostProcessingQueue.SetStatus("챔피언 위치 분석 중");
                        await PostProcessingQueue.WaitForRecordingToStopAsync(token);
                        var championTrack = await ChampionHealthBarProbe.MeasureAsync(ffmpegBin, videoPath, durationSec, minimap);

                        PostProcessingQueue.SetStatus("하이라이트 만드는 중");
                        await PostProcessingQueue.WaitForRecordingToStopAsync(token);
                        // Highlights use the live data gathered while recording, placed on the
                        // video timeline from videoStartedAt.
                        var highlight = await BuildHighlightsAsync(ffmpegBin, videoPath, sessionDir, live, videoStartedAt,
                            durationSec, summoner, highlightMaxClips, highlightLeadSeconds, highlightTailSeconds, framerate);

                        // The pending-upload record is written before any media is deleted, so
                        // from this point an upload can be retried from the HLS files and this
                        // record alone.
                        PendingUploads.Write(sessionDir, new PendingUpload("hls", files, summoner, context.RiotMatchId,
                            durationSec, live.Snapshot,
                            highlight == null ? null : Path.GetFileName(highlight.Dir), highlight?.Files,
                            highlight?.DurationSec ?? 0, highlight?.Events,
                            highlight?.ClipsDir == null ? null : Path.GetFileName(highlight.ClipsDir), highlight?.Clips,
                            minimap, highlight?.GameClockAtStart, championTrack));
                        // The marker file is updated only once the upload is pending, so a restart
                        // skips this match from then on.
                        RememberRecordedMatch(context.RiotMatchId);
                        RecordingProgressFile.Clear(sessionDir);
                        // capturePath and videoPath can be the same file as a part; File.Delete
                        // does not throw for a file that no longer exists, so deleting one twice
                        // is harmless.
                        foreach (var part in parts)
                        {
                            DeleteFileQuietly(part.Path);
                        }

                        DeleteFileQuietly(capturePath);
                        DeleteFileQuietly(videoPath);
                        DeleteFileQuietly(audioPath);

                        string? riotMatchId = context.RiotMatchId;
                        // The session folder is deleted only after a successful upload; on failure
                        // it stays, with its pending-upload record for the recovery runs.
                        UploadQueue.RunAsync(async () =>
                        {
                            if (await Uploader.UploadHlsAsync(hlsDir, files, summoner, riotMatchId, durationSec,
                                    live.Snapshot, highlight, config, minimap, championTrack, true))
                            {
                                DeleteDirectoryQuietly(sessionDir);
                            }
                            else
                            {
                                Log("upload did not complete; keeping local files at " + sessionDir +
                                    " (retried while idle and on the next start)");
                            }
                        });
                    }

                    // Checked before deciding between hold and post-processing, so a black-only
                    // capture is never held or uploaded.
                    if (await Concatenator.IsEntirelyBlackAsync(ffmpegBin, parts))
                    {
                        Log("[record] only a black screen was recorded — discarding it" +
                            (keepForReturn ? "; the match is recorded from the start if the game comes back" : ""));
                        // The match counts as not recorded again, and the whole session folder is
                        // removed.
                        lastRecordedMatchId = previousRecordedMatchId;
                        RecordingProgressFile.Clear(sessionDir);
                        DeleteDirectoryQuietly(sessionDir);
                        AgentState.StatusText = "감시 중";
                        // Without a reconnect to wait for, control falls through to the wait for
                        // the game to exit below.
                        if (keepForReturn)
                        {
                            continue;
                        }
                    }
                    else if (keepForReturn)
                    {
                        // The held progress records where the video started and which part is
                        // current, plus the latest live data when any was gathered.
                        var heldProgress = progressBase with
                        {
                            VideoStartedAtUtc = videoStartedAt,
                            UpdatedAtUtc = DateTime.UtcNow,
                            CurrentPartStartedAtUtc = recording.CurrentPartStartedUtc,
                        };
                        if (live.Snapshot != null)
                        {
                            heldProgress = heldProgress with
                            {
                                Snapshot = live.Snapshot,
                                EventEpochUtc = live.EventEpochUtc,
                                EpochSamples = live.EpochSamples,
                                EpochSlackSec = live.EpochSlackSec,
                                LevelReachedUtc = live.LevelReachedUtc,
                            };
                        }

                        RecordingProgressFile.Write(sessionDir, heldProgress);
                        // Held until HeldRecording.Wait from now, at most MaxRecordingLength from
                        // now; if the game never returns, PostProcessAsync is what FinishHeld
                        // eventually queues.
                        held = new HeldRecording(sessionDir, context.RiotMatchId, recording.PartsForResume(),
                            DateTime.UtcNow + HeldRecording.Wait,
                            DateTime.UtcNow + RecordingSupervisor.MaxRecordingLength, PostProcessAsync);
                        Log($"[record] the game went away with the match still on — keeping {Path.GetFileName(sessionDir)} " +
                            $"({parts.Count} part(s)) open so the game coming back carries it on");
                        AgentState.StatusText = "감시 중 (게임 재접속 대기)";
                        continue;
                    }
                    else
                    {
                        // Queued without being awaited, so the watch loop goes on while
                        // post-processing runs.
                        _ = PostProcessingQueue.RunAsync(PostProcessAsync);
                    }

                    // The recording may have stopped on the client's end phase while the game is
                    // still open; waiting for it to exit keeps that same process from being taken
                    // for a new session.
                    game.Refresh();
                    if (!game.HasExited)
                    {
                        AgentState.StatusText = "감시 중 (경기 종료 화면 대기)";
                        await KeepHeldRecordingUntilMatchEndsAsync(game, pollInterval, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from any await in the pass ends the loop and moves on to the
                    // shutdown drain.
                    break;
                }
                catch (Exception loopEx)
                {
                    // Any other error clears the recording flag, reports what is known of the
                    // summoner and match from this pass, and waits one poll interval before trying
                    // again.
                    AgentState.Recording = false;
                    Log("error: " + loopEx.Message);
                    AgentState.StatusText = "오류 발생 (로그 확인)";
                    await Uploader.ReportErrorAsync("agent", loopEx.ToString(), reportSummoner, reportMatchId, null, config);
                    try
                    {
                        await Task.Delay(pollInterval, token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }

            // Each queue gets at most 20 seconds, so these waits hold shutdown for about 40
            // seconds at most.
            if (!PostProcessingQueue.Idle)
            {
                AgentState.StatusText = "마무리 작업 중";
                await PostProcessingQueue.WaitIdleAsync(TimeSpan.FromSeconds(20));
            }

            if (!UploadQueue.Idle)
            {
                AgentState.StatusText = "업로드 마무리 중";
                await UploadQueue.WaitIdleAsync(TimeSpan.FromSeconds(20));
            }

            AgentState.StatusText = "종료됨";
            // Set only after the drain, as the last step of the agent.
            AgentState.ShutdownComplete.Set();
        }
    }

    /// <summary>
    /// Estimates when each part of an interrupted recording started on this machine's clock. Only the last
    /// part's length is measured: from its ffmpeg log, else from the file itself.
    /// </summary>
    internal static async Task<IReadOnlyList<RestoredRecordingPart>> RestorePartsAsync(
        string ffmpegBin, IReadOnlyList<string> paths, DateTime videoStartedAtUtc, DateTime lastActiveAtUtc,
        DateTime lastPartStartedAtUtc = default)
    {
        // No paths, no parts; the loop below assumes at least one.
        if (paths.Count == 0)
        {
            return Array.Empty<RestoredRecordingPart>();
        }

        // Earlier parts get the video start plus their index in milliseconds, which keeps them in
        // order and distinct; only the last part's start is worked out from real data.
        var result = new List<RestoredRecordingPart>(paths.Count);
        for (var i = 0; i < paths.Count; i++)
        {
            bool isLast = i + 1 == paths.Count;
            // -1 marks an unknown length and is stored as such in the restored part.
            double recordedSeconds = -1;
            if (isLast)
            {
                // The last part's ffmpeg log is expected next to it, named "ffmpeg-" plus the
                // part's file name without extension plus ".log".
                recordedSeconds = Recorder.RecordedSecondsFromLog(Path.Combine(Path.GetDirectoryName(paths[i])!,
                    "ffmpeg-" + Path.GetFileNameWithoutExtension(paths[i]) + ".log"));
                if (recordedSeconds < 0)
                {
                    // When the log gives no length, the file's own duration is read through
                    // ffmpeg.
                    recordedSeconds = await Concatenator.ReadDurationSecondsAsync(ffmpegBin, paths[i]);
                }
            }

            // The saved start of the current part wins; otherwise it is the last active time minus
            // the recorded length. Example: last active 10:20:00 with 300 s recorded gives
            // 10:15:00.
            DateTime partStartedAt = isLast && lastPartStartedAtUtc != default
                ? lastPartStartedAtUtc
                : isLast && recordedSeconds >= 0
                    ? lastActiveAtUtc - TimeSpan.FromSeconds(recordedSeconds)
                    : videoStartedAtUtc.AddMilliseconds(i);
            // A part can never start before the video itself, which also catches a length estimate
            // longer than the session.
            if (partStartedAt < videoStartedAtUtc)
            {
                partStartedAt = videoStartedAtUtc;
            }

            result.Add(new RestoredRecordingPart(paths[i], partStartedAt, recordedSeconds));
        }

        return result;
    }

    /// <summary>
    /// Finishes recordings left behind by a process that stopped mid-match: joins their parts, adds the
    /// audio, segments them and queues them for upload.
    /// </summary>
    internal static async Task FinishInterruptedRecordingsAsync(
        string workDir, string ffmpegBin, int segmentSeconds, bool singleFile, int framerate, int highlightMaxClips,
        double highlightLeadSeconds, double highlightTailSeconds, EnvConfig config)
    {
        // A missing work folder means nothing was ever recorded there.
        if (!Directory.Exists(workDir))
        {
            return;
        }

        string[] sessionDirs;
        try
        {
            sessionDirs = Directory.GetDirectories(workDir);
        }
        catch (Exception ex)
        {
            Log("[record] could not read " + workDir + ": " + ex.Message);
            return;
        }

        foreach (string sessionDir in sessionDirs)
        {
            // Skips sessions already queued for upload and sessions whose progress file is still
            // fresh, which is the case for a running or held recording.
            if (File.Exists(Path.Combine(sessionDir, "upload.json")) || !RecordingProgressFile.IsStale(sessionDir))
            {
                continue;
            }

            // A folder without a readable progress file is not treated as a recording.
            var progress = RecordingProgressFile.Read(sessionDir);
            if (progress == null)
            {
                continue;
            }

            string name = Path.GetFileName(sessionDir);
            // A session with a progress file but no capture file cannot be recovered, so its
            // progress file is cleared and it is dropped.
            var partPaths = RecordingProgressFile.PartsOnDisk(sessionDir);
            if (partPaths.Count == 0)
            {
                Log("[record] " + name + ": interrupted recording has no capture file, dropping it");
                RecordingProgressFile.Clear(sessionDir);
                continue;
            }

            Log($"[record] {name}: finishing a recording that was interrupted " +
                $"({partPaths.Count} part(s), match {progress.RiotMatchId ?? "unknown"})");
            AgentState.StatusText = "끊긴 녹화 마무리 중";
            try
            {
                string capturePath = partPaths[0];
                if (partPaths.Count > 1)
                {
                    // Part start times and lengths are unknown here, so each is joined with a
                    // start of 0 and a length of -1.
                    string? joined = await Concatenator.JoinAsync(ffmpegBin,
                        partPaths.Select(p => new RecordingPart(p, 0, -1)).ToList(),
                        Path.Combine(sessionDir, "capture-joined.mp4"), framerate);
                    if (joined != null)
                    {
                        capturePath = joined;
                    }
                    else
                    {
                        Log("[record] " + name + ": join failed, keeping only the first part");
                    }
                }

                string videoPath = capturePath;
                string audioPath = Path.Combine(sessionDir, "audio.pcm");
                // Audio offsets come from the saved progress; a failed mux silently falls back to
                // the video alone.
                if (progress.AudioAvailable && File.Exists(audioPath) && new FileInfo(audioPath).Length > 0)
                {
                    string? muxed = await MuxAudioAsync(ffmpegBin, capturePath, audioPath,
                        Path.Combine(sessionDir, "capture-with-audio.mp4"),
                        Math.Max(0, (progress.VideoStartedAtUtc - progress.AudioStartedAtUtc).TotalSeconds));
                    if (muxed != null)
                    {
                        videoPath = muxed;
                    }
                }

                string hlsDir = Path.Combine(sessionDir, "hls");
                // Segments left by an earlier attempt are removed so the new playlist holds only
                // this run's files.
                if (Directory.Exists(hlsDir))
                {
                    Directory.Delete(hlsDir, true);
                }

                var files = await Segmenter.ToHlsAsync(ffmpegBin, videoPath, hlsDir, segmentSeconds, singleFile);
                if (files == null || files.Count == 0)
                {
                    Log("[record] " + name + ": segmentation produced no files, dropping it");
                    RecordingProgressFile.Clear(sessionDir);
                    continue;
                }

                // The wall-clock length is unknown for a recovered session, so the duration is
                // summed from the playlist.
                int durationSec = MeasureHlsDurationSeconds(hlsDir);
                var minimap = await MinimapProbe.MeasureAsync(ffmpegBin, videoPath, durationSec);
                var championTrack = await ChampionHealthBarProbe.MeasureAsync(ffmpegBin, videoPath, durationSec, minimap);
                // The live data saved in the progress file stands in for the data a live recording
                // would have gathered.
                var live = progress.ToLiveCapture();
                var highlight = await BuildHighlightsAsync(ffmpegBin, videoPath, sessionDir, live,
                    progress.VideoStartedAtUtc, durationSec, progress.Summoner, highlightMaxClips, highlightLeadSeconds,
                    highlightTailSeconds, framerate);
                PendingUploads.Write(sessionDir, new PendingUpload("hls", files, progress.Summoner, progress.RiotMatchId,
                    durationSec, live.Snapshot,
                    highlight == null ? null : Path.GetFileName(highlight.Dir), highlight?.Files,
                    highlight?.DurationSec ?? 0, highlight?.Events,
                    highlight?.ClipsDir == null ? null : Path.GetFileName(highlight.ClipsDir), highlight?.Clips,
                    minimap, highlight?.GameClockAtStart, championTrack));
                // Only the pending-upload record is written here; in a retry sweep, the
                // RecoverAsync call that follows this one picks it up.
                RecordingProgressFile.Clear(sessionDir);
                Log($"[record] {name}: recovered {durationSec}s of an interrupted recording");
            }
            catch (Exception ex)
            {
                // On error the progress file is left in place, so a later sweep tries this session
                // again.
                Log("[record] " + name + ": could not finish the interrupted recording: " + ex.Message);
            }
        }
    }

    /// <summary>Sums the segment lengths listed in an HLS playlist, in whole seconds.</summary>
    internal static int MeasureHlsDurationSeconds(string hlsDir)
    {
        try
        {
            double totalSeconds = 0;
            foreach (string line in File.ReadLines(Path.Combine(hlsDir, "index.m3u8")))
            {
                // Each "#EXTINF:" line carries one segment length. Example: lines for 8.0, 8.0 and
                // 3.4 seconds sum to 19.4, returned as 19.
                if (line.StartsWith("#EXTINF:", StringComparison.Ordinal) &&
                    double.TryParse(line.Substring("#EXTINF:".Length).TrimEnd(','), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double segmentSeconds))
                {
                    totalSeconds += segmentSeconds;
                }
            }

            // Math.Round rounds halves to even, so 20.5 seconds becomes 20.
            return (int)Math.Round(totalSeconds);
        }
        catch (Exception ex)
        {
            Log("[record] could not measure the recovered recording: " + ex.Message);
            // A missing or unreadable playlist gives a duration of 0.
            return 0;
        }
    }

    /// <summary>
    /// The marker lives under the user's local application data, so it survives updates and
    /// restarts.
    /// </summary>
    internal static string RecordedMatchMarkerPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelneLio", "last-match.txt");

    internal static string? ReadLastRecordedMatchId()
    {
        try
        {
            var path = RecordedMatchMarkerPath;
            if (!File.Exists(path))
            {
                return null;
            }

            // Surrounding whitespace and line breaks are trimmed before the id is compared.
            var id = File.ReadAllText(path).Trim();
            // The file can be truncated to nothing by an interrupted write.
            return id.Length == 0 ? null : id;
        }
        catch (Exception ex)
        {
            Log("[record] could not read the last recorded match: " + ex.Message);
            return null;
        }
    }

    internal static void RememberRecordedMatch(string? matchId)
    {
        // A match without a known id leaves the marker unchanged.
        if (matchId == null)
        {
            return;
        }

        try
        {
            var path = RecordedMatchMarkerPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Overwrites the file, so only the most recent match id is kept.
            File.WriteAllText(path, matchId);
        }
        catch (Exception ex)
        {
            Log("[record] could not remember the last recorded match: " + ex.Message);
        }
    }

    /// <summary>
    /// Tells a user who starts the agent twice that it is already running. Bounded both ways: it shows
    /// for six seconds and then leaves on its own.
    /// </summary>
    private static void ShowAlreadyRunningNotice()
    {
        try
        {
            // The notification icon needs a running message loop to show its balloon, which
            // Application.Run below supplies.
            using var tray = new NotifyIcon
            {
                Icon = TrayApplicationContext.LoadAppIcon(),
                Visible = true,
                Text = "PELBETO.GG 에이전트",
            };
            // The 5000 ms is the balloon's display time; the timer below ends the loop a second
            // later.
            tray.ShowBalloonTip(5000, "PELBETO.GG 에이전트",
                "이미 실행 중입니다. 작업 표시줄 오른쪽 아래 트레이 아이콘에서 상태를 볼 수 있습니다.",
                ToolTipIcon.Info);

            using var timer = new System.Windows.Forms.Timer { Interval = 6000 };
            // ExitThread ends only this thread's message loop, which makes Application.Run return.
            timer.Tick += delegate { Application.ExitThread(); };
            timer.Start();
            Application.Run();
            // Hidden before disposal so the icon is taken out of the notification area.
            tray.Visible = false;
        }
        catch (Exception ex)
        {
            Logger.Log("could not show the already-running notice: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks the client for the game context up to six times, two seconds apart, because its API can
    /// answer a little after the game process appears.
    /// </summary>
    private static async Task<GameContext?> ResolveGameContextAsync(string platform, CancellationToken token)
    {
        // Six tries with a two-second wait after each failure, including the last, so a client
        // that never answers takes about 12 seconds plus the time of the calls.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var context = await LcuClient.TryGetGameContextAsync(platform);
            if (context != null)
            {
                return context;
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as an unresolved context, and the caller's wait for the
                // game to exit returns at once on a cancelled token.
                return null;
            }
        }

        return null;
    }

    /// <summary>The client's current phase; null when the client cannot be asked.</summary>
    private static async Task<string?> GetClientPhaseAsync()
    {
        // Opens a fresh client connection for each call and disposes it afterwards.
        using var gameflow = LcuGameflow.TryOpen();
        return gameflow == null ? null : await gameflow.TryGetPhaseAsync();
    }

    /// <summary>Waits until the game process exits or the token is cancelled.</summary>
    private static async Task KeepHeldRecordingUntilMatchEndsAsync(Process process, TimeSpan pollInterval,
        CancellationToken token)
    {
        // Only waits for the process to exit or the token to be cancelled; it does not touch any
        // held recording.
        while (!process.HasExited && !token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(pollInterval, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            process.Refresh();
        }
    }

    /// <summary>
    /// Retries once a second until the game window can be captured. Gives up when the client says the
    /// match is over, the game exits or the token is cancelled.
    /// </summary>
    private static async Task<(CaptureSource? Source, WgcCapture? Capture)> WaitForCaptureSourceAsync(
        Process process, int framerate, int maxHeight, string overrideMode, CancellationToken token)
    {
        LcuGameflow? gameflow = null;
        try
        {
            while (!process.HasExited && !token.IsCancellationRequested)
            {
                // A client that could not be opened is tried again on every pass until it answers.
                gameflow ??= LcuGameflow.TryOpen();
                string? phase = gameflow == null ? null : await gameflow.TryGetPhaseAsync();
                // These phases mean the match is already over, so no window will come.
                if (phase is "WaitingForStats" or "PreEndOfGame" or "EndOfGame")
                {
                    Logger.Log("[capture] client phase is " + phase + "; no longer waiting for a game window");
                    return (null, null);
                }

                // Each attempt can itself take about ten seconds while it looks for the window.
                var resolved = await TryResolveCaptureAsync(process, framerate, maxHeight, overrideMode);
                if (resolved.Source != null)
                {
                    return resolved;
                }

                Logger.Log("[capture] no usable game window yet; staying on this match and retrying");
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                process.Refresh();
            }

            return (null, null);
        }
        finally
        {
            // The connection is disposed on every exit, including cancellation.
            gameflow?.Dispose();
        }
    }

    /// <summary>
    /// Looks for the game window for up to ten seconds and picks how to capture it: a CAPTURE_INPUT
    /// override, Windows Graphics Capture of the window or its monitor when frames really arrive, ddagrab
    /// for a window that fills its monitor, and gdigrab as the last resort.
    /// </summary>
    private static async Task<(CaptureSource? Source, WgcCapture? Capture)> TryResolveCaptureAsync(
        Process process, int framerate, int maxHeight, string overrideMode)
    {
        // Twenty attempts half a second apart give the ten seconds the summary names.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            process.Refresh();
            string title = process.MainWindowTitle;
            var handle = process.MainWindowHandle;

            // Both a title and a window handle are needed; a process without its main window yet
            // just waits.
            if (!string.IsNullOrWhiteSpace(title) && handle != IntPtr.Zero)
            {
                // A window under 100 by 100 pixels, which includes a minimised one, is not used.
                if (!WindowCapture.HasUsableSize(handle, 100, 100))
                {
                    Logger.Log($"[capture] window \"{title}\" found but not usably sized yet, waiting");
                    await Task.Delay(500);
                    continue;
                }

                if (overrideMode == "gdigrab")
                {
                    Logger.Log($"[capture] CAPTURE_INPUT=gdigrab override, capturing window \"{title}\" at {framerate}fps");
                    return (new CaptureSource("gdigrab", $"title={title}", VideoFilter: null), null);
                }

                if (overrideMode == "ddagrab")
                {
                    // For a forced ddagrab the monitor comes from the window when it fills one,
                    // else monitor 0.
                    int ddaIndex = WindowCapture.TryGetFullscreenMonitorIndex(handle, out int diagnosticIndex, out _)
                        ? diagnosticIndex : 0;
                    Logger.Log($"[capture] CAPTURE_INPUT=ddagrab override, capturing monitor {ddaIndex} at {framerate}fps");
                    // ddagrab delivers frames in GPU memory, so hwdownload and format=bgra bring
                    // them back to system memory for the encoder.
                    return (new CaptureSource("lavfi",
                        $"ddagrab=output_idx={ddaIndex}:framerate={framerate}:draw_mouse=0",
                        "hwdownload,format=bgra"), null);
                }

                if (WindowCapture.TryGetFullscreenMonitorIndex(handle, out int monitorIndex, out bool isPrimary))
                {
                    // A window covering its whole monitor. WGC is only used when it actually delivers
                    // frames: at least a quarter of the framerate during a two-second probe.
                    var probe = TimeSpan.FromSeconds(2);
                    // A quarter of the frames a two-second probe should see. Example: at 60 fps,
                    // 60 × 2 / 4 = 30 frames.
                    long floor = (long)(framerate * probe.TotalSeconds / 4);
                    bool monitorProbed = false;

                    // Returns null when no monitor capture could be made or it delivered too few
                    // frames; only a capture that passed the probe is returned, and a failed one
                    // is disposed here.
                    async Task<(CaptureSource? Source, WgcCapture? Capture)?> TryMonitorAsync(string how)
                    {
                        // The window's own monitor, by handle.
                        IntPtr monitorHandle = WindowCapture.GetMonitorHandle(handle);
                        WgcCapture? monitorCapture = monitorHandle == IntPtr.Zero
                            ? null : WgcCapture.TryCreateForMonitor(monitorHandle, framerate, maxHeight, process.Id);
                        if (monitorCapture == null)
                        {
                            return null;
                        }

                        await Task.Delay(probe);
                        long arrived = monitorCapture.FramesArrived;
                        if (arrived < floor)
                        {
                            Logger.Log($"[capture] {how}: WGC monitor capture saw only {arrived} frames " +
                                       $"in {probe.TotalSeconds:0.#}s (needs {floor}) — not using WGC monitor capture");
                            monitorCapture.Dispose();
                            return null;
                        }

                        Logger.Log($"[capture] {how}: capturing monitor {monitorIndex} (primary={isPrimary}) via WGC " +
                                   $"at {framerate}fps, delivering {monitorCapture.Width}x{monitorCapture.Height} " +
                                   $"({arrived} frames arrived in {probe.TotalSeconds:0.#}s) — alt+tab holds the last " +
                                   "game frame instead of restarting ffmpeg");
                        // The frames are piped to ffmpeg on standard input as raw BGRA at the
                        // capture's size, with red and blue swapped.
                        return (new CaptureSource("rawvideo", "-", null, ["-pixel_format", "bgra", "-video_size",
                            $"{monitorCapture.Width}x{monitorCapture.Height}"], ReorderRedAndBlueChannels: true),
                            monitorCapture);
                    }

                    // With the wgc override the monitor probe runs first; monitorProbed keeps it
                    // from running a second time below.
                    if (overrideMode == "wgc")
                    {
                        // CAPTURE_INPUT=wgc tries WGC monitor capture first.
                        var forced = await TryMonitorAsync("CAPTURE_INPUT=wgc override");
                        if (forced != null)
                        {
                            return forced.Value;
                        }

                        monitorProbed = true;
                    }

                    {
                        // The window capture is tried before monitor capture; for a window that
                        // fills its monitor it is kept only when it passes the same frame probe.
                        var fullscreenWindow = WgcCapture.TryCreate(
                            handle, framerate, maxHeight);
                        if (fullscreenWindow != null)
                        {
                            await Task.Delay(probe);
                            long arrived = fullscreenWindow.FramesArrived;
                            if (arrived >= floor)
                            {
                                Logger.Log($"[capture] \"{title}\" fills its monitor (index {monitorIndex}, " +
                                           $"primary={isPrimary}) — capturing the window via Windows Graphics " +
                                           $"Capture at {framerate}fps, delivering " +
                                           $"{fullscreenWindow.Width}x{fullscreenWindow.Height} " +
                                           $"({arrived} frames arrived in {probe.TotalSeconds:0.#}s)");
                                return (new CaptureSource("rawvideo", "-", null,
                                    ["-pixel_format", "bgra", "-video_size",
                                     $"{fullscreenWindow.Width}x{fullscreenWindow.Height}"],
                                    ReorderRedAndBlueChannels: true), fullscreenWindow);
                            }

                            Logger.Log($"[capture] WGC saw only {arrived} frames in {probe.TotalSeconds:0.#}s " +
                                       $"(needs {floor}) — the game is in exclusive fullscreen, using monitor " +
                                       "capture instead");
                            fullscreenWindow.Dispose();
                        }
                    }

                    // Without a hideable border, WGC monitor capture is skipped and ddagrab is
                    // used.
                    if (!WgcCapture.CanHideBorder)
                    {
                        Logger.Log("[capture] this Windows build cannot hide the WGC capture border — " +
                                   "exclusive fullscreen stays on ddagrab");
                    }
                    else if (!monitorProbed)
                    {
                        var monitorResult = await TryMonitorAsync("");
                        if (monitorResult != null)
                        {
                            return monitorResult.Value;
                        }
                    }

                    // ddagrab of the window's monitor is the fallback whenever no WGC capture
                    // passed its probe.
                    Logger.Log($"[capture] \"{title}\" fills its monitor (index {monitorIndex}, " +
                               $"primary={isPrimary}) — capturing that monitor via ddagrab at {framerate}fps, " +
                               "which draws no capture border");
                    return (new CaptureSource("lavfi",
                        $"ddagrab=output_idx={monitorIndex}:framerate={framerate}:draw_mouse=0",
                        "hwdownload,format=bgra"), null);
                }

                // A window that does not fill its monitor gets window capture without a frame
                // probe.
                var wgc = WgcCapture.TryCreate(
                    handle, framerate, maxHeight);
                if (wgc != null)
                {
                    Logger.Log($"[capture] capturing window \"{title}\" via Windows Graphics Capture at {framerate}fps, " +
                               $"delivering {wgc.Width}x{wgc.Height}");
                    return (new CaptureSource("rawvideo", "-", null,
                        ["-pixel_format", "bgra", "-video_size", $"{wgc.Width}x{wgc.Height}"],
                        ReorderRedAndBlueChannels: true), wgc);
                }

                Logger.Log($"[capture] WGC unavailable, capturing window \"{title}\" via gdigrab at {framerate}fps");
                return (new CaptureSource("gdigrab", $"title={title}", VideoFilter: null), null);
            }

            // Half a second between attempts while the window has no title or handle yet.
            await Task.Delay(500);
        }

        Logger.Log("[capture] game window title not found after 10s; not starting desktop capture");
        return (null, null);
    }

    private static async Task<bool> WaitForMatchStartAsync(Process process, CancellationToken token)
    {
        LcuGameflow? gameflow = null;
        // Starting from an empty string makes the first real phase read count as a change and get
        // logged.
        var phase = "";
        try
        {
            while (!process.HasExited && !token.IsCancellationRequested)
            {
                gameflow ??= LcuGameflow.TryOpen();
                // A failed read keeps the last known phase, so a brief gap in the client's answers
                // does not reset the wait.
                var current = gameflow is { } gf ? await gf.TryGetPhaseAsync() : null;
                if (current != null && current != phase)
                {
                    Log("[record] waiting to start: " + (phase.Length == 0 ? "(none yet)" : phase) + " -> " + current);
                    phase = current;
                }

                // The game window itself is resolved afterwards, by WaitForCaptureSourceAsync.
                if (phase == "InProgress")
                {
                    Log("[record] client phase is InProgress; resolving the game window");
                    return true;
                }

                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500), token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the wait counts as the match never starting.
                    return false;
                }

                process.Refresh();
            }

            return false;
        }
        finally
        {
            gameflow?.Dispose();
        }
    }

    /// <summary>
    /// After the game process went away: asks the client for up to six seconds whether the match is
    /// still on.
    /// </summary>
    private static async Task<bool> GameIsBackInSameMatchAsync(CancellationToken token)
    {
        LcuGameflow? gameflow = null;
        string? phase = null;
        try
        {
            // Twelve reads half a second apart give the six seconds the summary names.
            for (var attempt = 0; attempt < 12; attempt++)
            {
                gameflow ??= LcuGameflow.TryOpen();
                // A failed read keeps the last readable phase, so one failing call does not erase
                // what was already known.
                phase = (gameflow == null ? null : await gameflow.TryGetPhaseAsync()) ?? phase;
                // Stops early once the client is reconnecting or reports the match over.
                if (phase == "Reconnect" || HeldRecording.MatchOn(phase) is false)
                {
                    break;
                }

                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500), token);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }
        }
        finally
        {
            gameflow?.Dispose();
        }

        // "None" counts as over; any other phase counts as on unless MatchOn reports it false.
        bool matchOn = phase != "None" && HeldRecording.MatchOn(phase) is not false;
        Logger.Log("[record] the game process is gone and the client phase is " + (phase ?? "unreadable") +
                          " — " + (matchOn ? "the match is still on" : "the match is over"));
        return matchOn;
    }

    /// <summary>
    /// Supervises a running recording until the game exits, the match ends or the token is cancelled:
    /// replaces a capture whose window stopped feeding it, freezes the picture while the game is not on
    /// screen, and samples the Live Client Data to place events and level-ups on this machine's clock.
    /// </summary>
    private static async Task<LiveCapture> CaptureGameWindowLoopAsync(
        Process process, RecordingSupervisor recording, CaptureSlot slot, TimeSpan pollInterval, int framerate,
        int maxHeight, string captureInputOverride, CancellationToken token, Action<LiveCapture>? onProgress = null)
    {
        // The supervisor ticks every 250 ms, while live game data is read only at pollInterval.
        var supervisorPoll = TimeSpan.FromMilliseconds(250);
        LiveGameSnapshot? latest = null;
        DateTime nextProgressFlushUtc = DateTime.UtcNow + RecordingProgressFile.UpdateInterval;
        // Holds the earliest estimate of when the event clock read zero; MaxValue until a first
        // sample arrives.
        var eventEpochUtc = DateTime.MaxValue;
        var epochSamples = 0;
        // -1 until the first sample: events already listed then say nothing about when they happened.
        var seenEventCount = -1;
        // Keyed by target level, each value the estimated moment that level was reached.
        var levelReachedUtc = new Dictionary<int, DateTime>();
        var previousLevel = 0;
        var previousLevelSeenUtc = DateTime.MinValue;
        bool matchEnded = false;
        var nextLiveDataPollUtc = DateTime.UtcNow;
        using var gameflow = LcuGameflow.TryOpen();
        string lastPhase = "";
        // End-of-game phases count only after this loop has seen InProgress, so a phase read
        // before the match is under way does not stop the recording.
        bool wasInProgress = false;

        // Each sample is late by up to one poll interval, and the earliest of n such samples is
        // late by about 1/(n+1) of it on average, which is what is taken off. Example: a 2 s poll
        // with 3 samples takes 0.5 s off.
        LiveCapture CurrentLiveCapture()
        {
            if (epochSamples == 0)
            {
                // Without samples the epoch stays at MaxValue with zero samples, which makes
                // BuildHighlightsAsync skip highlights.
                return new LiveCapture(latest, DateTime.MaxValue, 0, 0, levelReachedUtc, matchEnded);
            }

            double correction = pollInterval.TotalSeconds / (epochSamples + 1);
            return new LiveCapture(latest, eventEpochUtc.AddSeconds(-correction), epochSamples, correction,
                levelReachedUtc, matchEnded);
        }

        while (!process.HasExited && !token.IsCancellationRequested)
        {
            bool gameWindowOnScreen = WindowCapture.IsProcessOnScreen(process.Id);
            var current = slot.Current;
            // A capture whose window no longer feeds it is dropped and a new source is looked for
            // while the supervisor keeps running.
            if (current is { SourceClosed: true })
            {
                Logger.Log("[capture] the game's window no longer feeds the capture — resolving a new one");
                slot.Replace(null);
                AgentState.StatusText = "녹화 복구 대기 중";

                var (source, capture) = await WaitForCaptureSourceAsync(
                    process, framerate, maxHeight, captureInputOverride, token);
                if (source == null)
                {
                    Logger.Log("[capture] game ended before a replacement window appeared; stopping without recording the desktop");
                    // No new window means the game is ending; the recording stops with a
                    // five-second grace.
                    await recording.StopAsync(TimeSpan.FromSeconds(5));
                    break;
                }

                // Starts a new part on the new source; a null stream leaves the part without
                // frames from this process.
                Stream? input = await recording.RestartWithAsync(source);
                slot.Replace(capture);
                AgentState.StatusText = "녹화 중";
                if (capture != null && input != null)
                {
                    capture.StartWriting(input, framerate);
                    Logger.Log($"[capture] recording continues at {capture.Width}x{capture.Height}");
                }
                else if (input == null)
                {
                    Logger.Log("[capture] no part could be started for the new capture — recording stops here");
                }
            }

            current = slot.Current;
            // Whole-monitor captures freeze whenever the game is not on screen; window captures
            // freeze only while the window is minimised.
            if (current is { CapturesWholeMonitor: true })
            {
                // Monitor capture records whatever is on that monitor, so it is frozen while the game is not.
                current.Freeze(!gameWindowOnScreen,
                    gameWindowOnScreen ? null : WindowCapture.DescribeForeground());
            }
            else if (current != null)
            {
                bool minimised = WindowCapture.IsMinimised(process.MainWindowHandle);
                current.Freeze(minimised, minimised ? "the game window is minimised" : null);
            }

            // Called on every tick, so the supervisor learns each 250 ms whether the game is on
            // screen.
            await recording.TickAsync(
                gameWindowOnScreen,
                gameWindowOnScreen ? null : WindowCapture.DescribeForeground());

            if (DateTime.UtcNow >= nextLiveDataPollUtc)
            {
                var snapshot = await LiveClientData.TryGetSnapshotAsync();
                var polledAtUtc = DateTime.UtcNow;
                if (snapshot != null)
                {
                    latest = snapshot;
                    // The first snapshot only sets the event count; events it already lists are
                    // not used as samples.
                    if (seenEventCount >= 0)
                    {
                        // Each event that turned up since the previous poll is one estimate of EventTime 0.
                        for (int eventIndex = seenEventCount; eventIndex < snapshot.Events.Count; eventIndex++)
                        {
                            // Poll time minus the event's game-clock time. Example: polled at
                            // 12:10:05 with EventTime 300 s gives 12:05:05; the earliest such
                            // value is kept.
                            var candidate = polledAtUtc.AddSeconds(-snapshot.Events[eventIndex].EventTime);
                            epochSamples++;
                            if (candidate < eventEpochUtc)
                            {
                                eventEpochUtc = candidate;
                            }
                        }
                    }

                    seenEventCount = snapshot.Events.Count;

                    // A level of 0 is ignored, so a snapshot without the player's data does not
                    // reset the level tracking.
                    if (snapshot.ActiveLevel > 0)
                    {
                        if (previousLevel > 0)
                        {
                            // A level-up is only noticed at the next poll, so it is placed midway between
                            // the poll that last saw the old level and this one.
                            foreach (var target in Highlights.AugmentLevels)
                            {
                                if (previousLevel < target && snapshot.ActiveLevel >= target)
                                {
                                    // Example: level 5 seen at 12:10:00 and level 6 at 12:10:02
                                    // places reaching level 6 at 12:10:01.
                                    levelReachedUtc[target] = previousLevelSeenUtc + (polledAtUtc - previousLevelSeenUtc) / 2;
                                }
                            }
                        }

                        previousLevel = snapshot.ActiveLevel;
                        previousLevelSeenUtc = polledAtUtc;
                    }
                }

                nextLiveDataPollUtc = DateTime.UtcNow + pollInterval;

                // Progress is written no more often than the update interval, and only on live
                // data ticks.
                if (onProgress != null && DateTime.UtcNow >= nextProgressFlushUtc)
                {
                    nextProgressFlushUtc = DateTime.UtcNow + RecordingProgressFile.UpdateInterval;
                    onProgress(CurrentLiveCapture());
                }

                // A GameEnd event in the snapshot ends the recording at once.
                if (snapshot != null &&
                    snapshot.Events.Any(e => string.Equals(e.EventName, "GameEnd", StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.Log("[record] the match is over — stopping without waiting for the end-of-game screen to be dismissed");
                    matchEnded = true;
                    break;
                }

                if (gameflow != null)
                {
                    string? phase = await gameflow.TryGetPhaseAsync();
                    if (phase != null && phase != lastPhase)
                    {
                        Logger.Log("[record] client phase: " + (lastPhase.Length == 0 ? "(none yet)" : lastPhase) +
                                   " → " + phase);
                        lastPhase = phase;
                        if (lastPhase == "InProgress")
                        {
                            wasInProgress = true;
                        }
                    }

                    if (wasInProgress && lastPhase is "WaitingForStats" or "PreEndOfGame" or "EndOfGame")
                    {
                        Logger.Log("[record] the client says the match is over (phase " + lastPhase +
                                   ") — stopping without waiting for the end-of-game screen to be dismissed");
                        matchEnded = true;
                        break;
                    }
                }
            }

            // Hitting the length ceiling counts as the match ending, so the recording is not held
            // for a return.
            if (recording.ExceededMaxLength)
            {
                Logger.Log($"[record] recording passed the {RecordingSupervisor.MaxRecordingLength.TotalHours:0.#}h ceiling — stopping it here");
                matchEnded = true;
                break;
            }

            try
            {
                await Task.Delay(supervisorPoll, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            process.Refresh();
        }

        // Built on every exit path, including cancellation and a missing replacement window.
        return CurrentLiveCapture();
    }

    /// <summary>
    /// Plans and cuts highlight clips around the player's kills and deaths. Null when no event time could
    /// be placed on this machine's clock.
    /// </summary>
    internal static async Task<HighlightUpload?> BuildHighlightsAsync(
        string ffmpegBin, string videoPath, string sessionDir, LiveCapture live,
        DateTime videoStartedAt, int durationSec, SummonerInfo summoner,
        int maxClips, double leadSeconds, double tailSeconds, int framerate)
    {
        // Without samples there is no way to turn event times into video times.
        if (live.EpochSamples == 0)
        {
            Log("[highlight] no event ever turned up between two polls, so kill times can't be placed in the video — skipping");
            return null;
        }

        // Seconds on the game clock at the moment the video starts. Example: video at 12:00:30 and
        // epoch 12:00:00 gives 30; a negative value means the video starts before the game clock's
        // zero.
        var eventTimeAtVideoStart = (videoStartedAt - live.EventEpochUtc).TotalSeconds;

        Log($"[highlight] event clock: the video starts at event-clock {eventTimeAtVideoStart:F1}s " +
            $"(the match starts {-eventTimeAtVideoStart:F1}s into it), from {live.EpochSamples} samples " +
            $"with {live.EpochSlackSec:F2}s of slack taken off; video is {durationSec}s long");

        // Level times are moved onto the same game clock as the events.
        Dictionary<int, double>? levelTimes = live.LevelReachedUtc == null
            ? null
            : live.LevelReachedUtc.ToDictionary(kv => kv.Key,
                kv => (kv.Value - live.EventEpochUtc).TotalSeconds);
        var plan = Highlights.Plan(
            live.Snapshot, summoner.GameName, summoner.TagLine, eventTimeAtVideoStart,
            durationSec, maxClips, leadSeconds, tailSeconds, levelTimes);

        // Without clips an upload record is still returned, with empty clip lists but the planned
        // events, so the events still travel with the full video.
        if (plan.Clips.Count == 0)
        {
            Log("[highlight] no kill or death of mine landed inside this recording, uploading the full video only");
            return new HighlightUpload(sessionDir, [], 0, plan.Events, null, [], eventTimeAtVideoStart);
        }

        string highlightDir = Path.Combine(sessionDir, "highlight");
        var build = await Highlights.BuildAsync(ffmpegBin, videoPath, highlightDir, plan.Clips, framerate);
        if (build == null)
        {
            Log("[highlight] build failed, uploading the full video only");
            return new HighlightUpload(sessionDir, [], 0, plan.Events, null, [], eventTimeAtVideoStart);
        }

        // The clip durations are summed and rounded to whole seconds.
        int totalSec = (int)Math.Round(build.Clips.Sum(c => c.DurationSeconds));
        Log($"[highlight] {build.Clips.Count} clips, {totalSec}s " +
            $"({string.Join(", ", plan.Clips.Select(c => $"{Highlights.Describe(c)} {c.StartSeconds:F1}-{c.EndSeconds:F1}s"))})");

        return new HighlightUpload(highlightDir, build.HlsFiles, totalSec, plan.Events, build.ClipsDir,
            build.Clips, eventTimeAtVideoStart);
    }

    /// <summary>ffmpeg.exe next to the agent, else the bundled copy, else ffmpeg from PATH.</summary>
    internal static string ResolveFfmpegBinary()
    {
        string next = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        // A plain "ffmpeg" is looked up on PATH when the process is started.
        return File.Exists(next)
            ? next
            : FfmpegAsset.TryExtract() ?? "ffmpeg";
    }

    internal static void DeleteFileQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            Logger.Log($"could not delete {Path.GetFileName(path)}: {ex.Message}");
        }
    }

    internal static void DeleteDirectoryQuietly(string dir)
    {
        try
        {
            Directory.Delete(dir, true);
        }
        catch (Exception ex)
        {
            Logger.Log($"cleanup failed for {dir}: {ex.Message}");
        }
    }

    /// <summary>
    /// Muxes the captured PCM audio into the video. Returns null when muxing failed, so the video-only
    /// file can be used instead.
    /// </summary>
    internal static async Task<string?> MuxAudioAsync(
        string ffmpegBin, string videoPath, string audioPcmPath, string outputPath,
        double audioHeadSeconds = 0)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegBin,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // The raw PCM is read as 16-bit little-endian stereo at 48 kHz; these options apply to the
        // audio input that follows.
        var args = new List<string> { "-y", "-i", videoPath, "-f", "s16le", "-ar", "48000", "-ac", "2" };
        if (audioHeadSeconds > 0.05)
        {
            // Skip the audio recorded before the video started.
            args.Add("-ss");
            // Invariant culture keeps a decimal point instead of a comma in the offset.
            args.Add(audioHeadSeconds.ToString("F3", CultureInfo.InvariantCulture));
        }
        // The video stream is copied, the audio encoded to AAC at 128 kbit/s, and -shortest ends
        // the output with the shorter stream.
        args.AddRange(["-i", audioPcmPath, "-c:v", "copy", "-c:a", "aac", "-b:a",
            "128k", "-shortest", outputPath]);
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        try
        {
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start ffmpeg");
            Recorder.YieldToGame(process);
            // Reading stderr starts before the wait, so a full pipe cannot stall ffmpeg.
            var stderrTask = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var stderr = await stderrTask;
            if (process.ExitCode != 0)
            {
                // Only the last 400 characters of the error output are logged.
                var tail = stderr.Length <= 400 ? stderr : stderr[^400..];
                Log($"[audio] mux failed: {tail.ReplaceLineEndings(" ")}");
                return null;
            }

            return outputPath;
        }
        catch (Exception ex)
        {
            Log($"[audio] mux error: {ex.Message}");
            return null;
        }
    }

    internal static void Log(string message)
    {
        Logger.Log(message);
    }

    /// <summary>Logs the last 600 characters of an ffmpeg log, so a failed run leaves a reason behind.</summary>
    internal static void LogFfmpegTail(string ffmpegLogPath)
    {
        try
        {
            if (!File.Exists(ffmpegLogPath))
            {
                return;
            }

            string text = File.ReadAllText(ffmpegLogPath);
            // Only the last 600 characters are logged, with line breaks turned into spaces.
            string tail = text.Length <= 600 ? text : text[^600..];
            Log("[record] ffmpeg tail: " + tail.ReplaceLineEndings(" "));
        }
        catch
        {
        }
    }
}
