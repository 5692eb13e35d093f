using System.Runtime.InteropServices;

namespace BelneLio;

/// <summary>
/// One-time consent screen for a public recording. Shown on the first run,
/// before any recording starts: uploaded videos are visible to everyone.
/// Recording starts only on an explicit yes, so no match is ever captured without
/// consent. The accepted answer is kept as a marker file under
/// %LocalAppData%\BelneLio.
/// </summary>
public static class RecordingNotice
{
    private const string Caption = "화면 녹화 안내";
    private const string Notice =
        "이 프로그램은 리그 오브 레전드를 플레이하는 동안 화면을 녹화해 서버에 올립니다.\r\n\r\n" +
        "  - 녹화에는 게임 화면만 담깁니다. 다른 창으로 전환해도 그 창은 녹화되지 않습니다.\r\n" +
        "  - 소리는 게임 소리만 녹음합니다. 마이크와 다른 프로그램 소리는 녹음하지 않습니다.\r\n" +
        "  - 다만 디스코드처럼 게임 화면 위에 그려지는 다른 프로그램의 오버레이는\r\n" +
        "    게임 화면의 일부라 함께 녹화됩니다(통화 상대 이름 등). 원하지 않으면\r\n" +
        "    해당 프로그램의 인게임 오버레이를 꺼 주세요.\r\n" +
        "  - 올라간 영상은 로그인 여부와 관계없이 누구나 볼 수 있습니다(비공개 전환 기능 없음).\r\n" +
        "  - 트레이 아이콘에서 언제든 종료할 수 있습니다.\r\n\r\n" +
        "동의하시면 [예]를 누르세요.\r\n" +
        "[아니오]를 누르면 아무것도 녹화하지 않고 종료합니다.";

    // %LocalAppData%\BelneLio; written only when the answer is yes.
    private static readonly string AcceptedPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelneLio",
        "recording-notice-accepted.txt");

    /// <summary>
    /// MessageBoxW returns IDYES (6) for the Yes button; any other value, including a 0 from a
    /// failed call, is treated as a decline.
    /// </summary>
    private const int IdYes = 6;
    private const uint MbYesNo = 0x00000004;
    private const uint MbIconInformation = 0x00000040;
    private const uint MbSetForeground = 0x00010000;
    private const uint MbTopmost = 0x00040000;

    // CharSet.Unicode so the Korean text survives the hop into the system modal.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// Blocks (synchronously, on the launch thread) until the user accepts or
    /// declines. True means "record"; false means "do not record".
    ///
    /// The marker file is the single source of truth: if it exists the answer is
    /// true, else the one-time dialog decides and an accepted answer is written
    /// back.
    /// </summary>
    public static bool EnsureAccepted()
    {
        // The mere existence of the file counts as consent; its content, the acceptance time, is
        // never read.
        if (File.Exists(AcceptedPath))
            return true;

        if (Ask() != IdYes)
        {
            Logger.Log("[notice] recording notice declined - exiting without recording");
            return false;
        }

        // A failed save still returns true for this run, so the dialog appears again on the next
        // launch.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AcceptedPath)!);
            File.WriteAllText(AcceptedPath, DateTime.Now.ToString("o"));
        }
        catch (Exception ex) { Logger.Log("[notice] accepted but could not be saved: " + ex.Message); }
        Logger.Log("[notice] recording notice accepted");
        return true;
    }

    private static int Ask()
    {
        try
        {
            // Unowned top-most box: it activates itself without waiting on the hidden app window.
            return MessageBoxW(IntPtr.Zero, Notice, Caption,
                MbYesNo | MbIconInformation | MbSetForeground | MbTopmost);
        }
        catch (Exception ex)
        {
            // No dialog means no consent: do not record.
            Logger.Log("[notice] could not show the recording notice: " + ex.Message);
            // 0 never equals IdYes, so a dialog that cannot be shown counts as a decline.
            return 0;
        }
    }
}
