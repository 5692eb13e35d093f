/*
 * Puts a notification-area icon with a context menu on screen and runs a one-second UI-thread
 * timer that copies AgentState's status into the tooltip and a disabled menu item and shows queued
 * balloon notes. Exit happens in two phases. BeginExit, called from the menu or from a tick that
 * sees the external shutdown handle set, cancels the shared token source. Later ticks wait for
 * AgentState.ShutdownComplete or 30 seconds, then hide the icon and end the message loop.
 * Unpackaged installs also get an auto-start toggle kept in a per-user registry binary value.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace BelneLio;

public sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly System.Windows.Forms.Timer _pollTimer;
    private readonly ToolStripMenuItem _statusItem;
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Optional handle that another process can set; Tick polls it with a zero timeout so the UI
    /// thread never blocks.
    /// </summary>
    private readonly EventWaitHandle? _shutdownSignal;
    /// <summary>
    /// Once set by BeginExit, Tick stops refreshing status and only waits for shutdown, timed from
    /// _exitRequestedAtUtc.
    /// </summary>
    private bool _exiting;
    private DateTime _exitRequestedAtUtc;

    private const string StartupApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    /// <summary>
    /// Also used as the agent's folder name under LocalApplicationData in OpenLogFolder.
    /// </summary>
    private const string AutoStartValueName = "BelneLio";

    public TrayApplicationContext(CancellationTokenSource cts, EventWaitHandle? shutdownSignal = null)
    {
        _cts = cts;
        _shutdownSignal = shutdownSignal;

        _statusItem = new ToolStripMenuItem("상태: 시작 중...") { Enabled = false };

        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem($"PELBETO.GG 에이전트 {Updater.CurrentVersion}") { Enabled = false });
        menu.Items.Add(_statusItem);
        menu.Items.Add(new ToolStripSeparator());
        if (!Packaged.IsPackaged)
        {
            // The registry is read once when the menu is built; after that the checkmark changes
            // only through clicks.
            var autoStartItem = new ToolStripMenuItem("Windows 시작 때 자동 실행") { Checked = IsAutoStartApproved() };
            autoStartItem.Click += (_, _) =>
            {
                var next = !autoStartItem.Checked;
                // The checkmark flips only when the registry write succeeds, so a failed write
                // leaves the previous state showing.
                if (SetAutoStartApproved(next)) autoStartItem.Checked = next;
            };
            menu.Items.Add(autoStartItem);
        }
        menu.Items.Add("로그 폴더 열기", null, (_, _) => OpenLogFolder());
        menu.Items.Add("오픈소스 라이선스", null, (_, _) => ThirdPartyNotices.Open());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("종료", null, (_, _) => BeginExit());

        _icon = new NotifyIcon
        {
            Icon = LoadAppIcon(),
            Visible = true,
            Text = "PELBETO.GG 에이전트: 시작 중...",
            ContextMenuStrip = menu
        };

        // Agent state and pending tray notes are polled on the UI thread once a second.
        _pollTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _pollTimer.Tick += (_, _) => Tick();
        _pollTimer.Start();
    }

    private void Tick()
    {
        if (!_exiting)
        {
            // Comparing with true treats a null handle as not signalled.
            if (_shutdownSignal?.WaitOne(0) == true)
            {
                Logger.Log("shutdown requested from outside the process");
                BeginExit();
                return;
            }
            RefreshStatus();
            ShowPendingBalloon();
            return;
        }
        // Exit only after the workers finish their cleanup or the maximum wait expires.
        var done = AgentState.ShutdownComplete.WaitOne(0);
        // A tick 31 seconds after BeginExit ends the app even if the workers never signal
        // completion.
        var timedOut = DateTime.UtcNow - _exitRequestedAtUtc > TimeSpan.FromSeconds(30);
        if (done || timedOut)
        {
            // Stopping the timer before ExitThread keeps another tick from running after the icon
            // is hidden.
            _pollTimer.Stop();
            _icon.Visible = false;
            ExitThread();
        }
    }

    internal static Icon LoadAppIcon()
    {
        using var stream = typeof(TrayApplicationContext).Assembly.GetManifestResourceStream("pelbeto.ico");
        // Falls back to the stock application icon when the embedded resource is absent.
        return stream is null ? SystemIcons.Application : new Icon(stream, SystemInformation.SmallIconSize);
    }

    private void RefreshStatus()
    {
        var tip = "PELBETO.GG 에이전트: " + AgentState.StatusText;
        // A tip longer than 63 characters is cut to its first 63; the menu item keeps the full
        // text.
        _icon.Text = tip.Length > 63 ? tip[..63] : tip;
        _statusItem.Text = "상태: " + AgentState.StatusText;
    }

    private void ShowPendingBalloon()
    {
        // Each tick takes at most one note, so several queued notes appear one second apart.
        var note = AgentState.TakeBalloon();
        if (note is null) return;
        _icon.ShowBalloonTip(10000, "PELBETO.GG 에이전트", note, ToolTipIcon.Info);
    }

    private static void OpenLogFolder()
    {
        // A packaged install may write its log under the redirected AppData folder; open that one when it holds agent.log.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AutoStartValueName);
        // Creating the default folder gives the shell something to open even before any log
        // exists.
        Directory.CreateDirectory(dir);
        var redirected = Packaged.RedirectedLocalAppData;
        if (redirected is not null && File.Exists(Path.Combine(redirected, AutoStartValueName, "agent.log")))
            dir = Path.Combine(redirected, AutoStartValueName);
        // With UseShellExecute, a folder path opens in the user's file browser.
        Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
    }

    private static bool IsAutoStartApproved()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupApprovedKey);
            var value = key?.GetValue(AutoStartValueName) as byte[];
            // The first byte is active when it is 02 and disabled when it is 03.
            return value is null || value.Length == 0 || (value[0] & 0x01) == 0;
        }
        catch (Exception ex)
        {
            Logger.Log("could not read the auto-start switch: " + ex.Message);
            return true; // A read error shows on so the menu does not imply the agent is disabled.
        }
    }

    private static bool SetAutoStartApproved(bool on)
    {
        try
        {
            // CreateSubKey creates the key when it does not exist, so the first toggle also works.
            using var key = Registry.CurrentUser.CreateSubKey(StartupApprovedKey, writable: true);
            // A disabled value also stores the disable time so Windows can manage the startup row.
            var value = new byte[12];
            value[0] = (byte)(on ? 0x02 : 0x03);
            if (!on)
                BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(value, 4);
            key.SetValue(AutoStartValueName, value, RegistryValueKind.Binary);
            Logger.Log(on ? "auto-start at Windows login turned on from the tray" :
                "auto-start at Windows login turned off from the tray");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log("could not change the auto-start switch: " + ex.Message);
            return false;
        }
    }

    private void BeginExit()
    {
        // Repeated clicks or signals do nothing, so the 30-second wait is not restarted.
        if (_exiting) return;
        _exiting = true;
        _exitRequestedAtUtc = DateTime.UtcNow;
        _statusItem.Text = "상태: 종료 중...";
        _icon.Text = "PELBETO.GG 에이전트: 종료 중...";
        // Cancelling only asks the workers to stop; the icon stays until Tick sees completion or
        // the timeout.
        _cts.Cancel();
    }
}
