using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Mdm.Dock;

public partial class MainWindow : Window
{
    private enum ConnectPage { Home, Progress }
    private enum ConnectOperation { None, Enroll }
    private enum AdeMark { Todo, Active, Done, Failed }

    private const int LogCharacterLimit = 200_000;
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelveVioConnect", "settings.json");

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly HttpClient _updateHttp = new() { Timeout = TimeSpan.FromMinutes(10) };
    private string _python = "python";
    private string[] _pythonPrefix = [];
    private readonly string _script = FindScript();
    private Uri _managementPortal = new(ConnectServerConfiguration.DefaultBaseUrl);
    private string _deviceUdid = "", _workflowSerial = "", _assignSerial = "", _assignLineId = "";
    private string _formLineId = "", _formCustomerId = "", _formDeviceSerial = "";
    private int _devicePage = 1;
    private readonly DispatcherTimer _contractSearchTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private readonly DispatcherTimer _contractScreenSearchTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private readonly DispatcherTimer _deviceChooseSearchTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private readonly DispatcherTimer _deviceSearchTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private readonly DispatcherTimer _formDeviceTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private readonly DispatcherTimer _formCustomerTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };

    public MainWindow()
    {
        InitializeComponent();
        try
        {
            _settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new AppSettings();
        }
        catch
        {
            _settings = new AppSettings();
        }
        _settings.Server = ConnectServerConfiguration.ResolveBaseUrl(_settings.Server);
        OutputBox.Text = Path.Combine(Path.GetDirectoryName(SettingsFile)!, "Screens");
        InitializeUsbNotifications();
        InitializeConnectUi();
        InitializeDeviceList();
        ShowDevicesScreen();
        RefreshCodeSelector();
        UpdateEnvironmentBadge();
        Loaded += async (_, _) =>
        {
            await DetectPythonAsync();
            if (string.IsNullOrWhiteSpace(_settings.Code)) ShowSettings(firstRun: true);
            else await LoadTenantAsync();
            await ReadDeviceAsync();
            _connectionProbeTimer.Start();
            await CheckForUpdatesAsync();
            if (_updateVersion is not null && !_updatePromptSuppressed && ShowUpdatePrompt())
                await InstallUpdateAsync();
        };
        Closed += (_, _) =>
        {
            StopUsbNotifications();
            try { _process?.Kill(entireProcessTree: true); } catch { }
        };
    }

    private static string Text(JsonElement item, string key) => GetStringProperty(item, key) ?? "";

    private static string Describe(Exception exception) => exception is TaskCanceledException
        ? "Máy chủ không phản hồi kịp (quá thời gian chờ). Kiểm tra mạng rồi thử lại."
        : exception.Message;

    private static string RegisteredAgo(JsonElement item)
    {
        if (!DateTimeOffset.TryParse(Text(item, "registeredAt"), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var registered))
        {
            return "";
        }
        var ago = DateTimeOffset.UtcNow - registered;
        return ago.TotalMinutes < 1 ? "vừa xong"
            : ago.TotalHours < 1 ? $"{(int)ago.TotalMinutes} phút trước"
            : ago.TotalDays < 1 ? $"{(int)ago.TotalHours} giờ trước"
            : $"{(int)ago.TotalDays} ngày trước";
    }

    private static string? CurrentVersion() =>
        FileVersionInfo.GetVersionInfo(Path.Combine(AppContext.BaseDirectory, "Mdm.Connect.exe")).FileVersion;

    private void AppendLog(string line)
    {
        var text = $"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}";
        LogBox.AppendText(text);
        _logCharacterCount += text.Length;
        if (_logCharacterCount > LogCharacterLimit)
        {
            LogBox.Text = LogBox.Text[^(LogCharacterLimit / 2)..];
            _logCharacterCount = LogBox.Text.Length;
        }
        LogBox.ScrollToEnd();
    }

    private void UpdateDevicePresentation()
    {
        var device = HasDevice;
        DeviceArtworkView.Visibility = device ? Visibility.Visible : Visibility.Collapsed;
        EmptyDeviceAnimation.Visibility = device ? Visibility.Collapsed : Visibility.Visible;
        DeviceGlyph.Text = _deviceReading ? "↻" : device ? "✓" : "○";
        var busy = _deviceReading || _tenantLoading || _startingOperation;
        // A run keeps "Đăng ký iPhone" enabled: it reopens the overlay on the run's progress.
        RegisterButton.IsEnabled = !busy;
        RecheckButton.IsEnabled = !busy && !_running;
    }

    private void SetRunning(bool running)
    {
        _running = running;
        StartConnectButton.IsEnabled = RetryConnectButton.IsEnabled = CodeSelector.IsEnabled = !running;
        ActivityPanel.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        UpdateDevicePresentation();
    }

    private void ShowConnectPage(ConnectPage page)
    {
        _connectPage = page;
        ConnectHomePage.Visibility = page == ConnectPage.Home ? Visibility.Visible : Visibility.Collapsed;
        ConnectProgressPage.Visibility = page == ConnectPage.Progress ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowConnectDialog()
    {
        ConnectOverlay.Visibility = Visibility.Visible;
        ShowConnectPage(_connectOperation == ConnectOperation.None ? ConnectPage.Home : ConnectPage.Progress);
    }

    private void SetConnectProgress(int step)
    {
        _activeProgressStep = step;
        SetAdeRow(ProgressPrepareIcon, ProgressPrepareText, step > 0 ? AdeMark.Done : AdeMark.Active, "Chuẩn bị thiết bị");
        SetAdeRow(ProgressFinishIcon, ProgressFinishText, step > 0 ? AdeMark.Active : AdeMark.Todo, "Hoàn thành cài đặt trên thiết bị");
    }

    private Task<bool> PromptWifiAsync()
    {
        AppDialog.Show(this, "iPhone chưa có Internet. Trên iPhone, kết nối Wi-Fi rồi bấm Đóng để Connect thử lại.",
            "Cần kết nối Wi-Fi", MessageBoxButton.OK, MessageBoxImage.Warning);
        return Task.FromResult(!_wifiPending);
    }

    private void RefreshCodeSelector()
    {
        _suppressCodeEvent = true;
        CodeSelector.ItemsSource = _settings.Codes.ToList();
        CodeSelector.SelectedItem = _settings.Codes.FirstOrDefault(c => c.Code == _settings.Code);
        _suppressCodeEvent = false;
    }

    private async void CodeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressCodeEvent || CodeSelector.SelectedItem is not CodeEntry entry || entry.Code == _settings.Code) return;
        _settings.Code = entry.Code;
        _settings.Server = ConnectServerConfiguration.ResolveBaseUrl(entry.Server);
        _settings.TenantName = entry.TenantName;
        _settings.TenantId = entry.TenantId;
        _settings.TenantSlug = entry.TenantSlug;
        await LoadTenantAsync();
    }

    private void AddCode_Click(object sender, RoutedEventArgs e) => ShowSettings(newCode: true);

    private void UpdateTenantIdentity(string? slug) =>
        _managementPortal = ConnectServerConfiguration.ManagementPortal(_settings.Server, slug);

    private async void RecheckButton_Click(object sender, RoutedEventArgs e) => await ReadDeviceAsync();

    private void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_settings.Code)) RequireCode(openConnectAfter: true);
        else ShowConnectDialog();
    }

    private void CloseConnect_Click(object sender, RoutedEventArgs e) => ConnectOverlay.Visibility = Visibility.Collapsed;

    private void LogCollapseButton_Click(object sender, RoutedEventArgs e) => SetLogExpanded(_logCollapsed);

    private async void StartConnect_Click(object sender, RoutedEventArgs e)
    {
        if (_running || _startingOperation) return;
        _startingOperation = true;
        UpdateDevicePresentation();
        var approved = await EnsureDeviceApprovedAsync();
        _startingOperation = false;
        UpdateDevicePresentation();
        if (!approved) { ResumePendingDeviceRefresh(); return; }

        _connectOperation = ConnectOperation.Enroll;
        _workflowSerial = SerialText.Text.Trim();
        _wifiPromptShown = _wifiPending = false;
        ResetAdeChecklist(true);
        ShowConnectPage(ConnectPage.Progress);
        SetConnectProgress(0);
        ConnectNoteText.Text = AutoInstallNote;
        StatusText.Text = EnrollingStatus;
        SetRunning(true);

        var tail = new Queue<string>();
        var restarting = false;
        try
        {
            _process = new Process { StartInfo = BuildPsi(["--server", _settings.Server, "--activation-code", _settings.Code, "--udid", _deviceUdid]) };
            void OnLine(string? line)
            {
                if (line is null) return;
                Dispatcher.InvokeAsync(() =>
                {
                    AppendLog(line);
                    HandleAdeStepLine(line);
                    UpdateConnectProgress(line);
                    if (line.Contains("[WIFI_REQUIRED]", StringComparison.Ordinal)) OnWifiRequired();
                    if (line.Contains("[WIFI_OK]", StringComparison.Ordinal)) _wifiPending = false;
                    restarting |= line.Contains("Đã gửi lệnh khởi động lại iPhone", StringComparison.Ordinal);
                    if (!string.IsNullOrWhiteSpace(line)) tail.Enqueue(line);
                    if (tail.Count > EngineTailLines) tail.Dequeue();
                });
            }
            _process.OutputDataReceived += (_, args) => OnLine(args.Data);
            _process.ErrorDataReceived += (_, args) => OnLine(args.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            await _process.WaitForExitAsync();
            if (_process.ExitCode == 0)
            {
                MarkAdeReady(restarting);
                SetConnectProgress(1);
            }
            else
            {
                _lastOperationError = tail.LastOrDefault() ?? $"Engine dừng với mã {_process.ExitCode}.";
                MarkAdeFailed(_lastOperationError);
            }
        }
        catch (Exception ex)
        {
            _lastOperationError = Describe(ex);
            MarkAdeFailed(_lastOperationError);
        }
        finally
        {
            _process?.Dispose();
            _process = null;
            _wifiPending = false;
            SetRunning(false);
            ResumePendingDeviceRefresh();
        }
        await RefreshDeviceStatusAsync();
    }

    private void DevicesNav_Click(object sender, RoutedEventArgs e)
    {
        ShowDevicesScreen();
        _ = LoadDevicesAsync();
    }

    private void DeviceSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        DeviceSearchPlaceholder.Visibility = DeviceSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _deviceSearchTimer.Stop();
        _deviceSearchTimer.Start();
    }

    private void DeviceFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_deviceFiltersReady) return;
        _devicePage = 1;
        _ = LoadDevicesAsync();
    }

    private void DevicePrev_Click(object sender, RoutedEventArgs e)
    {
        _devicePage = Math.Max(1, _devicePage - 1);
        _ = LoadDevicesAsync();
    }

    private void DeviceNext_Click(object sender, RoutedEventArgs e)
    {
        _devicePage++;
        _ = LoadDevicesAsync();
    }

    private int DevicePageSizeValue => DevicePageSize.SelectedItem is int size ? size : 10;

    private static DeviceRow ToDeviceRow(JsonElement item)
    {
        var contract = ToContractListRow(item);
        var enrolled = IsTrueProperty(item, "enrolled");
        return new DeviceRow
        {
            Id = Text(item, "id"),
            Name = DashIfBlankValue(Text(item, "name")),
            Model = DashIfBlankValue(Text(item, "model")),
            Serial = Text(item, "serial_number"),
            Branch = DashIfBlankValue(Text(item, "partner")),
            ContractNo = contract.ContractNo,
            Customer = contract.Customer,
            Amount = contract.Amount,
            Term = contract.Term,
            Created = contract.Created,
            HasContract = IsTrueProperty(item, "has_contract"),
            Status = enrolled ? "Đã enroll" : "Chưa enroll",
            StatusBackground = enrolled ? EnrolledBackground : PendingBackground,
            StatusForeground = enrolled ? EnrolledForeground : PendingForeground,
        };
    }

    private async Task LoadDevicesAsync()
    {
        if (string.IsNullOrWhiteSpace(_settings.Code))
        {
            DeviceList.ItemsSource = null;
            DeviceListMessage.Text = "Nhập mã Belvevio Connect để xem danh sách thiết bị.";
            DeviceListMessage.Visibility = Visibility.Visible;
            _deviceTotal = 0;
            RenderDevicePager();
            return;
        }

        var request = ++_deviceRequest;
        DeviceListMessage.Text = "Đang tải danh sách thiết bị…";
        DeviceListMessage.Visibility = DeviceList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        try
        {
            using var response = await _http.PostAsJsonAsync(_settings.Server.TrimEnd('/') + "/api/v1/dock/devices", new
            {
                code = _settings.Code,
                query = DeviceSearchBox.Text.Trim(),
                status = Selected(DeviceStatusFilter),
                branch = Selected(DeviceBranchFilter),
                payment = Selected(DevicePaymentFilter),
                page = _devicePage,
                pageSize = DevicePageSizeValue
            });
            var data = await ReadApiDataAsync(response);
            if (request != _deviceRequest) return;
            var rows = data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray().Select(ToDeviceRow).ToList()
                : [];
            _deviceTotal = data.TryGetProperty("total", out var totalElement) && totalElement.TryGetInt32(out var totalValue) ? totalValue : rows.Count;
            if (data.TryGetProperty("branches", out var branches) && branches.ValueKind == JsonValueKind.Array)
            {
                var branch = Selected(DeviceBranchFilter);
                var options = new List<FilterOption> { new("", "Đối tác") };
                options.AddRange(branches.EnumerateArray().Select(b => new FilterOption(Text(b, "id"), Text(b, "name"))));
                _deviceFiltersReady = false;   // re-filling the list must not reload it
                DeviceBranchFilter.ItemsSource = options;
                DeviceBranchFilter.SelectedItem = options.FirstOrDefault(o => o.Value == branch) ?? options[0];
                _deviceFiltersReady = true;
            }
            DeviceList.ItemsSource = rows;
            DeviceListMessage.Text = "Chưa có thiết bị nào.";
            DeviceListMessage.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            RenderDevicePager();
            DeviceListScroll.ScrollToTop();
        }
        catch (Exception exception)
        {
            if (request != _deviceRequest) return;
            DeviceList.ItemsSource = null;
            DeviceListMessage.Text = "Không tải được danh sách thiết bị: " + Describe(exception);
            DeviceListMessage.Visibility = Visibility.Visible;
        }
    }

    private void RenderDevicePager()
    {
        var size = DevicePageSizeValue;
        var first = _deviceTotal == 0 ? 0 : (_devicePage - 1) * size + 1;
        var last = Math.Min(_devicePage * size, _deviceTotal);
        DeviceRangeText.Text = $"Hiển thị {first} - {last} của {_deviceTotal}";
        DevicePrevButton.IsEnabled = _devicePage > 1;
        DeviceNextButton.IsEnabled = last < _deviceTotal;
    }
}
