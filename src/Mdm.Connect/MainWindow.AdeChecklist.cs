/*
 * Drives a four-step checklist for preparing an iPhone for automated enrollment, plus the USB
 * detection that starts device reads. The four _ade* flags decide which checklist row is done,
 * active, failed or still to do. Status arrives either as JSON objects or as engine output lines
 * tagged "[ADE_STEP] ", and the flags only move forward until ResetAdeChecklist clears them.
 * Separately, a window message hook restarts a short debounce timer on every USB change, and a
 * 30-second probe timer either looks for a device or refreshes the status of the one already
 * present.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ShapePath = System.Windows.Shapes.Path;

namespace Mdm.Dock;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checklist flags in row order. ApplyAdeStatus only ORs them upward, so once a flag is set,
    /// only ResetAdeChecklist clears it again.
    /// </summary>
    private bool _adeInAbm, _adeOnServer, _adeProfile, _adeFinished;
    private const string EnrollingStatus = "Đang đăng ký thiết bị với belvevio.example";
    private const string AutoInstallNote =
        "Luôn cắm cáp USB trong quá trình cài đặt. Chỉ thao tác kích hoạt trên iPhone khi Connect đến bước cuối “Hoàn thành cài đặt trên thiết bị”.";
    private bool _autoMode, _wifiPromptShown, _wifiPending;
    private ConnectPage _connectPage = ConnectPage.Home;
    private ConnectOperation _connectOperation = ConnectOperation.None;
    private bool _deviceReading, _startingOperation, _tenantLoading;
    private int _activeProgressStep;
    private HwndSource? _windowSource;
    private bool _pendingDeviceRefresh;
    private bool _autoRegisterPending;
    private int _contractRequest;
    private bool _contractTimerReady;
    private int _contractListRequest;
    private int _deviceChooseRequest;
    private bool _contractScreenTimerReady;
    private bool _deviceChooseTimerReady;
    private int _formDeviceReq, _formCustomerReq;
    private bool _formReady, _amountFormatting;
    private int _deviceTotal, _deviceRequest;
    private bool _deviceFiltersReady;
    private const int EngineTailLines = 14;
    private Process? _process;
    private Process? _identityProcess;
    private bool _running, _backupMismatchPromptShown, _runWillRestore, _deactivateOperation, _verifyRemovalOnly, _suppressCodeEvent;
    private string? _updateUrl, _updateVersion, _updateSha256;
    private bool _updatePromptSuppressed;
    private int _uiDrainScheduled, _diskDrainScheduled;
    private bool _logCollapsed = true;
    private int _logCharacterCount;
    private bool? _deviceInAbm;
    private bool _deviceEnrolled;
    private bool _abmSessionReady;
    private bool _scanFallback;
    private Task? _earlyMintTask;
    private bool _adeProfileAssigned;
    private bool _statusLoading;
    private int _statusRequest;
    private string? _lastStatusError, _lastOperationError;
    private bool _openConnectAfterCode;
    private AppSettings _settings = null!;
    /// <summary>
    /// Debounce timer: every device-change message restarts it, so a burst of USB notifications
    /// produces one read 1.2 s after the last message.
    /// </summary>
    private readonly DispatcherTimer _usbRefreshTimer = new() { Interval = TimeSpan.FromMilliseconds(1_200) };
    /// <summary>
    /// Periodic fallback that finds a device or refreshes its status even when no device-change
    /// message arrives.
    /// </summary>
    private readonly DispatcherTimer _connectionProbeTimer = new() { Interval = TimeSpan.FromSeconds(30) };

    private static readonly Brush AdeGreen = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly Brush AdeRed = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));

    // --- ADE prepare checklist -------------------------------------------------

    private void ResetAdeChecklist(bool show)
    {
        _adeInAbm = _adeOnServer = _adeProfile = _adeFinished = false;
        AdeChecklistPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        AdeDetailText.Visibility = Visibility.Collapsed;
        RenderAdeChecklist(null, null);
        SetAdeBanner(false, "⚠  Chưa thao tác trên iPhone. Giữ máy ở màn hình Wi-Fi và cắm cáp cho tới khi Connect báo sẵn sàng.");
    }

    private void SetAdeRow(TextBlock icon, TextBlock text, AdeMark mark, string label)
    {
        icon.Text = mark switch { AdeMark.Done => "✓", AdeMark.Active => "↻", AdeMark.Failed => "✕", _ => "○" };
        Brush brush = mark switch
        {
            AdeMark.Done => AdeGreen,
            AdeMark.Active => (Brush)FindResource("Brand"),
            AdeMark.Failed => AdeRed,
            _ => (Brush)FindResource("Muted")
        };
        icon.Foreground = brush;
        text.Foreground = mark == AdeMark.Failed ? AdeRed : mark == AdeMark.Todo ? brush : Brushes.Black;
        text.FontWeight = mark == AdeMark.Active ? FontWeights.SemiBold : FontWeights.Normal;
        text.Text = label;
    }

    private void SetAdeBanner(bool ready, string text)
    {
        AdeBanner.Background = new SolidColorBrush(ready ? Color.FromRgb(0xDC, 0xFC, 0xE7) : Color.FromRgb(0xFE, 0xE2, 0xE2));
        AdeBannerText.Foreground = ready ? AdeGreen : AdeRed;
        AdeBannerText.Text = text;
    }

    private void RenderAdeChecklist(string? stage, int? remaining, string? failure = null)
    {
        bool failed = failure is not null;
        AdeMark Mark(bool done, bool previousDone) => done ? AdeMark.Done
            : previousDone ? (failed ? AdeMark.Failed : AdeMark.Active) : AdeMark.Todo;

        // The first row has no predecessor, so it counts as "previous done" whenever any stage or
        // failure is supplied. With both null, nothing is in progress.
        bool previousDone = stage is not null || failed;
        var first = Mark(_adeInAbm, previousDone);
        SetAdeRow(AdeRowAbmIcon, AdeRowAbmText, first,
            first == AdeMark.Done ? "Đã thêm vào Apple Business Manager (ABM)"
            : first == AdeMark.Active ? "Đang thêm máy vào Apple Business Manager, chờ Apple ghi nhận…"
            : first == AdeMark.Failed ? "Chưa thêm được máy vào Apple Business Manager" : "Thêm máy vào Apple Business Manager (ABM)");
        var second = Mark(_adeOnServer, _adeInAbm);
        SetAdeRow(AdeRowServerIcon, AdeRowServerText, second,
            second == AdeMark.Done ? "Đã đăng ký vào MDM server của BelveVio"
            : second == AdeMark.Active ? "Đang đăng ký máy vào MDM server của BelveVio…"
            : second == AdeMark.Failed ? "Chưa đăng ký được máy vào MDM server của BelveVio" : "Đăng ký máy vào MDM server của BelveVio");
        var third = Mark(_adeProfile, _adeOnServer);
        SetAdeRow(AdeRowProfileIcon, AdeRowProfileText, third,
            third == AdeMark.Done ? "Đã gán hồ sơ đăng ký (DEP profile)"
            : third == AdeMark.Active ? "Đang gán hồ sơ đăng ký (DEP profile)…"
            : third == AdeMark.Failed ? "Chưa gán được hồ sơ đăng ký (DEP profile)" : "Gán hồ sơ đăng ký (DEP profile)");
        // The last row has no status flag of its own. Only MarkAdeReady completes it, and
        // otherwise it becomes active once the profile step is done.
        var final = _adeFinished ? AdeMark.Done : Mark(false, _adeProfile);
        SetAdeRow(AdeRowActivateIcon, AdeRowActivateText, final,
            final == AdeMark.Done ? "iPhone đã nhận bản ghi kích hoạt mới — sẵn sàng thiết lập"
            : final == AdeMark.Active
            ? (stage == "settling" && remaining is > 0 ? $"Chờ Apple lan truyền hồ sơ rồi mới kích hoạt: còn {remaining} giây" : "Đang làm mới kích hoạt để iPhone nhận hồ sơ…")
            : final == AdeMark.Failed ? "Chưa làm mới được kích hoạt" : "Làm mới kích hoạt để iPhone nhận hồ sơ");
    }

    private void ApplyAdeStatus(string? stage, bool inAbm, bool onServer, bool profile, string? message, int? remaining = null)
    {
        // After MarkAdeReady sets _adeFinished, any status that arrives later is ignored, so the
        // checklist cannot slide back from ready.
        if (_adeFinished) return;   // monotonic: last status poll landing late must not regress
        // Each later step implies the earlier ones. A status reporting only profile_assigned true
        // therefore marks all three flags done.
        _adeProfile |= profile;
        _adeOnServer |= onServer || _adeProfile;
        _adeInAbm |= inAbm || _adeOnServer;
        RenderAdeChecklist(stage ?? "", remaining);
        // The server message is hidden for the ready, settling and activating stages because the
        // checklist rows already describe them.
        string? detail = stage is "ready" or "settling" or "activating" ? null : message;
        AdeDetailText.Text = detail ?? "";
        AdeDetailText.Visibility = string.IsNullOrWhiteSpace(detail) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ApplyAdeStatus(JsonElement data, string? messageOverride = null)
    {
        // A remaining value that is absent or not a number resets rem to default, whose kind is
        // Undefined, so null is passed on.
        if (!data.TryGetProperty("remaining", out JsonElement rem) || rem.ValueKind != JsonValueKind.Number) rem = default;
        ApplyAdeStatus(GetStringProperty(data, "stage"), IsTrueProperty(data, "in_abm"), IsTrueProperty(data, "on_mdm_server"), IsTrueProperty(data, "profile_assigned"),
            messageOverride ?? GetStringProperty(data, "message"), rem.ValueKind == JsonValueKind.Number ? rem.GetInt32() : null);
    }

    private void HandleAdeStepLine(string line)
    {
        // The JSON starts right after the marker, and the 11 skipped characters are the length of
        // "[ADE_STEP] ".
        int idx = line.IndexOf("[ADE_STEP] ", StringComparison.Ordinal);
        // Engine lines are ignored while the checklist panel is hidden, so they cannot change
        // flags for an operation that does not show it.
        if (idx < 0 || AdeChecklistPanel.Visibility != Visibility.Visible) return;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(line[(idx + 11)..]);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            ApplyAdeStatus(doc.RootElement);
            string? message = doc.RootElement.TryGetProperty("message", out JsonElement m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            // A non-empty message also replaces both the session text and the main status text.
            if (!string.IsNullOrWhiteSpace(message)) AbmSessionText.Text = StatusText.Text = message;
        }
        catch (JsonException) { }
    }

    private void MarkAdeReady(bool restarting)
    {
        if (AdeChecklistPanel.Visibility != Visibility.Visible) return;
        // Setting _adeFinished also makes later ApplyAdeStatus and MarkAdeFailed calls return
        // early.
        _adeInAbm = _adeOnServer = _adeProfile = _adeFinished = true;
        RenderAdeChecklist("done", null);
        AdeDetailText.Visibility = Visibility.Collapsed;
        SetAdeBanner(true, restarting
            ? "✓  Sẵn sàng. iPhone đang khởi động lại; khi máy lên, kết nối Wi-Fi → “Đăng ký iPhone này” → chờ “Đang định cấu hình”. Không ấn “Xóa iPhone”."
            : "✓  Sẵn sàng. Bây giờ thao tác trên iPhone: kết nối Wi-Fi → “Đăng ký iPhone này” → chờ “Đang định cấu hình” cho tới khi vào màn hình chính.");
    }

    private void MarkAdeFailed(string? error)
    {
        if (AdeChecklistPanel.Visibility != Visibility.Visible || _adeFinished) return;
        // A null error becomes "" so the failed state still applies: the first incomplete row
        // shows as Failed even without error text.
        RenderAdeChecklist("failed", null, error ?? "");
        AdeDetailText.Text = string.IsNullOrWhiteSpace(error) ? "" : "Lỗi: " + error;
        AdeDetailText.Visibility = string.IsNullOrWhiteSpace(error) ? Visibility.Collapsed : Visibility.Visible;
        SetAdeBanner(false, "✕  iPhone chưa sẵn sàng. Không tiếp tục thiết lập trên máy (sẽ không hiện “Đăng ký iPhone này”); giữ máy ở màn hình Wi-Fi rồi bấm “Thử lại”.");
    }

    /// <summary>
    /// The em dash is the placeholder shown when no serial has been read, so it counts as no
    /// device.
    /// </summary>
    private bool HasDevice { get { return !string.IsNullOrWhiteSpace(SerialText.Text) && SerialText.Text != "—"; } }

    private void InitializeUsbNotifications()
    {
        // The window handle exists only once SourceInitialized fires, so the hook cannot be
        // attached any earlier.
        SourceInitialized += (_, _) =>
        {
            _windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _windowSource?.AddHook(OnDeviceChange);
        };

        _usbRefreshTimer.Tick += async (_, _) =>
        {
            // Stopped first so each debounce fires once. While another operation is busy, the
            // refresh is only flagged, and ResumePendingDeviceRefresh restarts the timer later.
            _usbRefreshTimer.Stop();
            if (_running || _deviceReading || _startingOperation) { _pendingDeviceRefresh = true; return; }
            _pendingDeviceRefresh = false;
            // The device is read only when a code is saved or the connect overlay is open.
            if (!string.IsNullOrWhiteSpace(_settings.Code) || ConnectOverlay.Visibility == Visibility.Visible)
                await ReadDeviceAsync();
        };

        _connectionProbeTimer.Tick += async (_, _) =>
        {
            // With no device, it tries to read one, but not while settings are open. With a
            // device, it refreshes that device's status unless a status load is already running.
            if (!HasDevice && !_running && !_deviceReading && !_startingOperation && !_tenantLoading
                && (!string.IsNullOrWhiteSpace(_settings.Code) || ConnectOverlay.Visibility == Visibility.Visible)
                && SettingsOverlay.Visibility != Visibility.Visible)
                await ReadDeviceAsync();
            else if (HasDevice && !_running && !_deviceReading && !_startingOperation && !_tenantLoading && !_statusLoading)
                await RefreshDeviceStatusAsync();
        };
    }

    private nint OnDeviceChange(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // These are the Win32 WM_DEVICECHANGE message and its DBT_DEVNODES_CHANGED,
        // DBT_DEVICEARRIVAL and DBT_DEVICEREMOVECOMPLETE events.
        const int deviceChange = 0x0219, devNodesChanged = 7, deviceArrival = 0x8000, deviceRemoveComplete = 0x8004;
        if (message == deviceChange && (wParam.ToInt64() is devNodesChanged or deviceArrival or deviceRemoveComplete))
        {
            _pendingDeviceRefresh = true;
            _usbRefreshTimer.Stop();
            _usbRefreshTimer.Start();
        }
        // handled is left false and zero is returned, so the message still reaches the window's
        // normal processing.
        return IntPtr.Zero;
    }

    private void ResumePendingDeviceRefresh()
    {
        // Called after busy work ends, this restarts the debounce only if a change was deferred
        // and nothing else is busy now.
        if (_pendingDeviceRefresh && !_running && !_deviceReading && !_startingOperation)
            _usbRefreshTimer.Start();
    }

    private void StopUsbNotifications()
    {
        _usbRefreshTimer.Stop();
        _connectionProbeTimer.Stop();
        _pendingDeviceRefresh = false;
        // Removing the hook and clearing the source stops further device messages from queuing
        // refreshes.
        _windowSource?.RemoveHook(OnDeviceChange);
        _windowSource = null;
    }

    private void InitializeConnectUi()
    {
        // LoadComponent returns the root object of the compiled Brand.xaml, which is cast to
        // ImageSource for the logo.
        BrandLogo.Source = (ImageSource)Application.LoadComponent(new Uri("/Mdm.Connect;component/Assets/Brand.xaml", UriKind.Relative));
        _logCollapsed = true;
        ShowConnectPage(ConnectPage.Home);
    }
}
