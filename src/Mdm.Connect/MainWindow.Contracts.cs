/*
 * Drives the connect window's progress steps, Wi-Fi waiting prompt, log panel and
 * management-portal links, and handles contracts: a picker overlay that assigns a contract to a
 * device serial, a contracts screen that lists them, and a create/edit form. Every server call
 * POSTs JSON carrying `_settings.Code` to a path under `_settings.Server` and reads the reply
 * through `ReadApiDataAsync`. Failures are caught and shown through `Describe`. Each list load
 * stamps a request counter so a late reply cannot overwrite a newer one. Search boxes restart
 * debounce timers whose Tick handlers are attached once, guarded by flags. `_formLineId` being
 * empty or not decides whether saving creates or updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Mdm.Dock;

public partial class MainWindow
{
    /// <summary>
    /// Maps log lines onto the two connect-progress steps. It only acts while the progress page is
    /// shown and a run is active.
    /// </summary>
    private void UpdateConnectProgress(string line)
    {
        if (_connectPage != ConnectPage.Progress || !_running) return;

        // Markers are matched ordinally, so case and diacritics must match exactly. If one line
        // held markers from both groups, it would set step 0 and then step 1, ending on 1.
        if (line.Contains("Restore metadata backup", StringComparison.Ordinal)
            || line.Contains("Verify host-side OK", StringComparison.Ordinal)
            || line.Contains("Apple đã xác nhận gán hồ sơ ADE", StringComparison.Ordinal))
            SetConnectProgress(0);

        if (line.Contains("Đã báo backend: restored", StringComparison.Ordinal)
            || line.Contains("Đã gửi lệnh khởi động lại iPhone", StringComparison.Ordinal))
            SetConnectProgress(1);
    }

    // iOS cần Internet xong mới lấy được hồ sơ ABM. Giám sát kết nối ngầm trong suốt
    // lượt kết nối; khi còn offline thì hỏi, chọn kết nối trong Settings của iPhone rồi Thử lại.
    private void OnWifiRequired()
    {
        // The pending flag is set on every call, which keeps an existing prompt loop alive. Only
        // the first call shows the waiting text and starts the loop, because `_wifiPromptShown` is
        // not cleared in this method.
        _wifiPending = true;
        if (_wifiPromptShown) return;
        _wifiPromptShown = true;
        AbmSessionText.Text = "Thiết bị chưa có Internet. Kết nối Wi-Fi trên thiết bị; Connect đang chờ.";
        // Queues the loop on the UI dispatcher and does not await it, so this handler returns at
        // once.
        _ = Dispatcher.InvokeAsync(WifiPromptLoopAsync);
    }

    /// <summary>
    /// Repeats the prompt until `PromptWifiAsync` returns true or either flag is cleared. Between
    /// attempts it waits 60 one-second steps and re-checks the flags each second, so clearing a
    /// flag ends the wait within about a second.
    /// </summary>
    private async Task WifiPromptLoopAsync()
    {
        while (_wifiPending && _running)
        {
            if (await PromptWifiAsync() || !_wifiPending || !_running) break;

            // Vẫn offline: hướng dẫn lại và thử lại sau ~60 giây
            for (var second = 0; second < 60 && _wifiPending && _running; second++)
                await Task.Delay(1000);
        }
    }

    /// <summary>
    /// The activity panel is hidden whether the log is expanded or collapsed. The log row height
    /// switches between 150 and 0.
    /// </summary>
    private void SetLogExpanded(bool expanded)
    {
        _logCollapsed = !expanded;
        ActivityPanel.Visibility = Visibility.Collapsed;
        LogContent.Visibility = LogPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        LogContentRow.Height = new GridLength(expanded ? 150 : 0);
        LogCollapseButton.Content = expanded ? "Thu gọn  ⌃" : "Mở nhật ký  ⌄";
    }

    // ----- Trang quản trị (tag = đường dẫn tương đối dưới portal, không host cứng) -----
    private void OpenManagementPage_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag is a relative path resolved against `_managementPortal` with standard
        // Uri rules. A path starting with "/" replaces the portal's whole path, while one without
        // a leading slash is resolved against the portal's last directory.
        if (sender is not Button { Tag: string path }) return;
        try
        {
            // `UseShellExecute` lets the OS open the URL with the default browser instead of
            // treating it as an executable.
            Process.Start(new ProcessStartInfo(new Uri(_managementPortal, path).AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            // An error while building the Uri or launching the browser goes to the status line
            // instead of propagating out of the click handler.
            StatusText.Text = "Không mở được trang quản trị: " + exception.Message;
            ActivityPanel.Visibility = Visibility.Collapsed;
        }
    }

    // ----- Chọn hồ sơ bán để gán (tag = serial thiết bị) -----
    private void AddContract_Click(object sender, RoutedEventArgs e)
    {
        // Ignores buttons whose serial Tag is missing or shorter than 4 characters.
        // `_assignSerial` holds the target device until a contract is chosen or the overlay
        // closes.
        if (sender is not Button { Tag: string serial } || serial.Length < 4) return;
        _assignSerial = serial;
        // Clearing the box raises TextChanged while the overlay is still collapsed. That handler
        // therefore returns before restarting the search timer, and the explicit load below is the
        // only request.
        ContractSearchBox.Text = "";
        ChooseContractOverlay.Visibility = Visibility.Visible;
        // Gắn handler cho timer 1 lần, không gắn lại mỗi lần mở (tránh lặp delegate)
        if (!_contractTimerReady)
        {
            // The Tick handler stops the timer first so it fires once per typing pause instead of
            // repeatedly.
            _contractSearchTimer.Tick += (_, _) => { _contractSearchTimer.Stop(); _ = LoadContractsAsync(); };
            _contractTimerReady = true;
        }
        // Loads immediately with the empty query; the timer is only for later typing.
        _ = LoadContractsAsync();
    }

    private void CloseChooseContract_Click(object sender, RoutedEventArgs e)
    {
        _contractSearchTimer.Stop();   // tránh 1 request tìm kiếm mọc sau khi đóng
        ChooseContractOverlay.Visibility = Visibility.Collapsed;
        // An empty serial makes `ChooseContract_Click`'s length check reject any click left over
        // from this overlay.
        _assignSerial = "";
    }

    private void ContractSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Stopping and restarting on each keystroke is a debounce: a load runs only after one full
        // timer interval passes with no typing.
        ContractSearchPlaceholder.Visibility = ContractSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (ChooseContractOverlay.Visibility != Visibility.Visible) return;
        _contractSearchTimer.Stop();
        _contractSearchTimer.Start();
    }

    /// <summary>
    /// Missing fields or fields of the wrong JSON type become "—", except documents, which default
    /// to "0". For example, an amount of 12500000 is shown as "12,500,000" with en-US grouping.
    /// `created_at` is converted to local time and shown as dd/MM/yyyy HH:mm.
    /// </summary>
    private static ContractRow ToContractRow(JsonElement item) => new()
    {
        LineId = Text(item, "line_id"),
        ContractNo = DashIfBlankValue(Text(item, "contract_no")),
        Customer = DashIfBlankValue(Text(item, "customer_name")),
        Amount = item.TryGetProperty("amount", out var amountElement) && amountElement.ValueKind == JsonValueKind.Number && amountElement.TryGetInt64(out var amount) ? amount.ToString("N0", CultureInfo.GetCultureInfo("en-US")) : "—",
        Term = item.TryGetProperty("term_months", out var termElement) && termElement.ValueKind == JsonValueKind.Number && termElement.TryGetInt32(out var term) ? $"{term} tháng" : "—",
        Documents = item.TryGetProperty("documents", out var documentElement) && documentElement.ValueKind == JsonValueKind.Number && documentElement.TryGetInt32(out var documents) ? documents.ToString() : "0",
        Created = item.TryGetProperty("created_at", out var createdElement) && createdElement.ValueKind == JsonValueKind.String && createdElement.TryGetDateTimeOffset(out var created) ? created.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "—"
    };

    private async Task LoadContractsAsync()
    {
        // Each call takes a new sequence number. After the await, only the call whose number still
        // equals `_contractRequest` touches the UI. If calls 3 and 4 overlap and 3 returns last, 3
        // sees 3 != 4 and drops its result.
        var request = ++_contractRequest;
        ContractListMessage.Text = "Đang tải danh sách hồ sơ…";
        ContractListMessage.Visibility = Visibility.Visible;
        try
        {
            // Sends the trimmed search text and asks for page 1 with up to 100 rows; later pages
            // are never requested.
            using var response = await _http.PostAsJsonAsync(_settings.Server.TrimEnd('/') + "/api/v1/dock/contracts", new { code = _settings.Code, query = ContractSearchBox.Text.Trim(), page = 1, pageSize = 100 });
            var data = await ReadApiDataAsync(response);
            if (request != _contractRequest) return;  // đã có truy vấn mới hơn
            // A reply without an `items` array is treated as an empty list.
            var rows = data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray().Select(ToContractRow).ToList()
                : [];
            ContractList.ItemsSource = rows;
            // The empty-state text is set on every success but only made visible when no rows came
            // back.
            ContractListMessage.Text = "Chưa có hồ sơ trống (hồ sơ nháp chưa gán thiết bị) để chọn.";
            ContractListMessage.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ContractListScroll.ScrollToTop();   // mở lại luôn thấy hồ sơ đầu danh sách
        }
        catch (Exception exception)
        {
            // Stale failures are dropped too, so an old error cannot replace a newer list.
            if (request != _contractRequest) return;
            ContractList.ItemsSource = null;   // lỗi thì không giữ danh sách cũ
            ContractListMessage.Text = "Không tải được danh sách hồ sơ: " + Describe(exception);
            ContractListMessage.Visibility = Visibility.Visible;
        }
    }

    private async void ChooseContract_Click(object sender, RoutedEventArgs e)
    {
        // Requires a row line id and a current target serial of at least 4 characters, which
        // `CloseChooseContract_Click` clears.
        if (sender is not Button { Tag: string lineId } || lineId.Length == 0 || _assignSerial.Length < 4) return;
        // The button is re-enabled only on failure. On success the overlay closes and the list is
        // reloaded.
        if (sender is Button row) row.IsEnabled = false;   // chống bấm gán 2 lần
        try
        {
            using var response = await _http.PostAsJsonAsync(_settings.Server.TrimEnd('/') + "/api/v1/dock/device/assign-contract", new { code = _settings.Code, serial = _assignSerial, lineId });
            // The reply data is not used; the call only serves to surface a failure as an
            // exception.
            await ReadApiDataAsync(response);
            ChooseContractOverlay.Visibility = Visibility.Collapsed;
            _assignSerial = "";
            // Refreshes the device list so the new assignment shows up.
            await LoadDevicesAsync();
        }
        catch (Exception exception)
        {
            if (sender is Button button) button.IsEnabled = true;
            AppDialog.Show(this, Describe(exception), "Gán hồ sơ thất bại", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ===== Điều hướng menu trái & màn Danh sách hồ sơ =====
    private static Brush FrozenBrush(byte r, byte g, byte b)
    {
        // A frozen brush is immutable, so one instance can be shared by static styles and used
        // from any thread.
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static void SetNavActive(Button button, bool active)
    {
        // Inactive buttons get a transparent background and the idle foreground.
        button.Background = active ? NavActiveBackground : Brushes.Transparent;
        button.Foreground = active ? NavActiveForeground : NavIdleForeground;
    }

    internal void ShowDevicesScreen()
    {
        // The devices and contracts screens are shown one at a time; these two methods swap them
        // along with the nav highlight.
        DevicesScreen.Visibility = Visibility.Visible;
        ContractsScreen.Visibility = Visibility.Collapsed;
        SetNavActive(DevicesNavButton, true);
        SetNavActive(ContractsNavButton, false);
    }

    private void ShowContractsScreen()
    {
        DevicesScreen.Visibility = Visibility.Collapsed;
        ContractsScreen.Visibility = Visibility.Visible;
        SetNavActive(DevicesNavButton, false);
        SetNavActive(ContractsNavButton, true);
    }

    private void ContractsNav_Click(object sender, RoutedEventArgs e)
    {
        ShowContractsScreen();
        // Same one-time Tick wiring as the picker timer, so repeated nav clicks do not stack
        // handlers.
        if (!_contractScreenTimerReady)
        {
            _contractScreenSearchTimer.Tick += (_, _) => { _contractScreenSearchTimer.Stop(); _ = LoadAllContractsAsync(); };
            _contractScreenTimerReady = true;
        }
        _ = LoadAllContractsAsync();
    }

    private void ContractScreenSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ContractScreenSearchPlaceholder.Visibility = ContractScreenSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Typing while the contracts screen is hidden updates the placeholder but starts no
        // search.
        if (ContractsScreen.Visibility != Visibility.Visible) return;
        _contractScreenSearchTimer.Stop();
        _contractScreenSearchTimer.Start();
    }

    /// <summary>
    /// Only ACTIVE uses the enrolled colours; every other status uses the pending colours. An
    /// unknown status is shown as its raw text, and an empty one as "—".
    /// </summary>
    private static (string Text, Brush Background, Brush Foreground) StatusStyle(string status) => status switch
    {
        "DRAFT" => ("Nháp", PendingBackground, PendingForeground),
        "PENDING_SIGNATURE" => ("Chờ ký", PendingBackground, PendingForeground),
        "ACTIVE" => ("Hiệu lực", EnrolledBackground, EnrolledForeground),
        "COMPLETED" => ("Hoàn tất", PendingBackground, PendingForeground),
        "TERMINATED" => ("Đã chấm dứt", PendingBackground, PendingForeground),
        _ => (status.Length > 0 ? status : "—", PendingBackground, PendingForeground)
    };

    /// <summary>
    /// Uses the same parsing rules as `ToContractRow`, adding device, status and flags. `HasDevice`
    /// and `CanDelete` are true only for a JSON true literal, not for strings or numbers.
    /// </summary>
    private static ContractListRow ToContractListRow(JsonElement item)
    {
        var status = StatusStyle(Text(item, "status"));
        return new ContractListRow
        {
            LineId = Text(item, "line_id"),
            ContractNo = DashIfBlankValue(Text(item, "contract_no")),
            Customer = DashIfBlankValue(Text(item, "customer_name")),
            Amount = item.TryGetProperty("amount", out var amountElement) && amountElement.ValueKind == JsonValueKind.Number && amountElement.TryGetInt64(out var amount) ? amount.ToString("N0", CultureInfo.GetCultureInfo("en-US")) : "—",
            Term = item.TryGetProperty("term_months", out var termElement) && termElement.ValueKind == JsonValueKind.Number && termElement.TryGetInt32(out var term) ? $"{term} tháng" : "—",
            DeviceSerial = DashIfBlankValue(Text(item, "device_serial")),
            DeviceModel = Text(item, "device_model"),
            HasDevice = item.TryGetProperty("has_device", out var hasDevice) && hasDevice.ValueKind == JsonValueKind.True,
            Documents = item.TryGetProperty("documents", out var documentElement) && documentElement.ValueKind == JsonValueKind.Number && documentElement.TryGetInt32(out var documents) ? documents.ToString() : "0",
            Created = item.TryGetProperty("created_at", out var createdElement) && createdElement.ValueKind == JsonValueKind.String && createdElement.TryGetDateTimeOffset(out var created) ? created.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "—",
            StatusText = status.Text,
            StatusBackground = status.Background,
            StatusForeground = status.Foreground,
            CanDelete = item.TryGetProperty("can_delete", out var canDelete) && canDelete.ValueKind == JsonValueKind.True
        };
    }

    private async Task LoadAllContractsAsync()
    {
        // Without a code, no request is sent and the list and range text are reset to zero.
        if (string.IsNullOrWhiteSpace(_settings.Code))
        {
            ContractScreenList.ItemsSource = null;
            ContractScreenMessage.Text = "Nhập mã Belvevio Connect để xem danh sách hồ sơ.";
            ContractScreenMessage.Visibility = Visibility.Visible;
            ContractScreenRangeText.Text = "Hiển thị 0 - 0 của 0";
            return;
        }

        // Uses its own counter, separate from the picker's, so the two lists cannot cancel each
        // other's replies.
        var request = ++_contractListRequest;
        ContractScreenMessage.Text = "Đang tải danh sách hồ sơ…";
        // The loading text is shown only when the list is empty, so a refresh keeps the current
        // rows visible.
        ContractScreenMessage.Visibility = ContractScreenList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        try
        {
            using var response = await _http.PostAsJsonAsync(_settings.Server.TrimEnd('/') + "/api/v1/dock/contracts/list", new { code = _settings.Code, query = ContractScreenSearchBox.Text.Trim(), page = 1, pageSize = 100 });
            var data = await ReadApiDataAsync(response);
            if (request != _contractListRequest) return;
            var rows = data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray().Select(ToContractListRow).ToList()
                : [];
            // Falls back to the row count when `total` is absent. For example, 100 rows with a
            // total of 240 give a range of 1 - 100 of 240.
            var total = data.TryGetProperty("total", out var totalElement) && totalElement.TryGetInt32(out var totalValue) ? totalValue : rows.Count;
            ContractScreenList.ItemsSource = rows;
            ContractScreenMessage.Text = "Chưa có hồ sơ nào. Bấm “Tạo hồ sơ” để thêm.";
            ContractScreenMessage.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ContractScreenRangeText.Text = rows.Count == 0 ? $"Hiển thị 0 - 0 của {total}" : $"Hiển thị 1 - {rows.Count} của {total}";
            ContractScreenScroll.ScrollToTop();
        }
        catch (Exception exception)
        {
            if (request != _contractListRequest) return;
            ContractScreenList.ItemsSource = null;
            ContractScreenMessage.Text = "Không tải được danh sách hồ sơ: " + Describe(exception);
            ContractScreenMessage.Visibility = Visibility.Visible;
        }
    }

    // Chỉ cho phép nhập chữ số (ngày tạo hồ sơ 1-28, kỳ hạn tháng).
    private void DigitsOnly_PreviewTextInput(object sender, TextCompositionEventArgs e) => e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");

    /// <summary>
    /// Runs once: it builds the payment-day options (an empty-value default plus days 1 to 28) and
    /// attaches the two form search timers' Tick handlers. Both the create path and the open-row
    /// path call it first.
    /// </summary>
    private void EnsureContractFormReady()
    {
        if (_formReady) return;
        var paymentDays = new List<FilterOption> { new("", "Ngày tạo hồ sơ") };
        for (var day = 1; day <= 28; day++) paymentDays.Add(new FilterOption(day.ToString(), $"Ngày {day}"));
        FormPaymentDay.ItemsSource = paymentDays;
        FormPaymentDay.SelectedIndex = 0;
        FormTermUnit.ItemsSource = new[] { "Tháng" };
        FormTermUnit.SelectedIndex = 0;
        _formDeviceTimer.Tick += (_, _) => { _formDeviceTimer.Stop(); _ = LoadFormDevicesAsync(); };
        _formCustomerTimer.Tick += (_, _) => { _formCustomerTimer.Stop(); _ = LoadFormCustomersAsync(); };
        _formReady = true;
    }

    // Số tiền: giữ phần số, hiển thị nhóm hàng nghìn theo vi-VN (vd 10.000.000).
    private static long DigitsToLong(string? text) => long.TryParse(Regex.Replace(text ?? "", "[^0-9]", ""), out var value) ? value : 0;

    /// <summary>
    /// Setting Text inside this handler raises TextChanged again. `_amountFormatting` makes that
    /// nested call return at once. For example, typed input "10000000" becomes "10.000.000" with
    /// vi-VN grouping, and the caret moves to the end. Zero, or a digit run too long for a long,
    /// parses to 0 and clears the box so the placeholder shows.
    /// </summary>
    private void FormAmount_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_amountFormatting) return;
        _amountFormatting = true;
        var value = DigitsToLong(FormAmountBox.Text);
        FormAmountBox.Text = value == 0 ? "" : value.ToString("N0", CultureInfo.GetCultureInfo("vi-VN"));
        FormAmountBox.CaretIndex = FormAmountBox.Text.Length;
        FormAmountPlaceholder.Visibility = FormAmountBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _amountFormatting = false;
    }

    // Bật/tắt chỉnh sửa của form hồ sơ (chỉ xem khi không có quyền can_edit).
    private void SetFormEditable(bool editable)
    {
        // In read-only mode the inputs are disabled and the clear and save buttons are hidden.
        FormAmountBox.IsEnabled = FormTermBox.IsEnabled = FormPaymentDay.IsEnabled = editable;
        FormDeviceSearchRow.IsEnabled = FormCustomerSearchRow.IsEnabled = editable;
        ClearFormDeviceButton.Visibility = ClearFormCustomerButton.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
        ContractFormSave.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClearFormDeviceState()
    {
        // An empty `_formDeviceSerial` is what gets sent on save when no device is picked.
        _formDeviceSerial = "";
        FormDeviceSelected.Visibility = Visibility.Collapsed;
        FormDeviceSearchRow.Visibility = Visibility.Visible;
        FormDeviceResults.Visibility = Visibility.Collapsed;
        FormDeviceResultsEmpty.Visibility = Visibility.Collapsed;
        FormDeviceSearchBox.Text = "";
    }

    private void ClearFormCustomerState()
    {
        // Likewise, an empty `_formCustomerId` means no customer on save.
        _formCustomerId = "";
        FormCustomerSelected.Visibility = Visibility.Collapsed;
        FormCustomerEmpty.Visibility = Visibility.Visible;
        FormCustomerResults.Visibility = Visibility.Collapsed;
        FormCustomerResultsEmpty.Visibility = Visibility.Collapsed;
        FormCustomerSearchBox.Text = "";
    }

    private void CreateContract_Click(object sender, RoutedEventArgs e)
    {
        EnsureContractFormReady();
        // An empty line id puts the form in create mode, which the save handler uses to choose the
        // create endpoint. The term defaults to 6.
        _formLineId = "";
        ContractFormTitle.Text = "Tạo hồ sơ";
        ContractFormSave.Content = "Tạo hồ sơ";
        ContractFormDeleteButton.Visibility = Visibility.Collapsed;
        ContractFormError.Visibility = Visibility.Collapsed;
        FormAmountBox.Text = "";
        FormTermBox.Text = "6";
        FormPaymentDay.SelectedIndex = 0;
        ClearFormDeviceState();
        ClearFormCustomerState();
        SetFormEditable(true);
        ContractFormOverlay.Visibility = Visibility.Visible;
    }

    private async void ContractRow_Click(object sender, MouseButtonEventArgs e)
    {
        // The row's Tag carries the line id; rows without one are ignored.
        if (sender is not FrameworkElement { Tag: string lineId } || lineId.Length == 0) return;
        EnsureContractFormReady();
        ContractFormError.Visibility = Visibility.Collapsed;
        try
        {
            using var response = await _http.PostAsJsonAsync(_settings.Server.TrimEnd('/') + "/api/v1/dock/contracts/get", new { code = _settings.Code, lineId });
            var detail = await ReadApiDataAsync(response);
            // The form opens only after the detail loads. On failure a dialog is shown and the
            // overlay state is left unchanged.
            OpenFormForDetail(detail);
        }
        catch (Exception exception)
        {
            AppDialog.Show(this, Describe(exception), "Không mở được hồ sơ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFormForDetail(JsonElement detail)
    {
        // A non-empty line id switches saving to the update endpoint.
        _formLineId = Text(detail, "line_id");
        var canEdit = detail.TryGetProperty("can_edit", out var canEditElement) && canEditElement.ValueKind == JsonValueKind.True;
        var contractNo = Text(detail, "contract_no");
        ContractFormTitle.Text = contractNo.Length > 0 ? contractNo : "Hồ sơ";
        ContractFormSave.Content = "Lưu";

        var amount = detail.TryGetProperty("amount", out var amountElement) && amountElement.ValueKind == JsonValueKind.Number && amountElement.TryGetInt64(out var amountValue) ? amountValue : 0;
        FormAmountBox.Text = amount == 0 ? "" : amount.ToString("N0", CultureInfo.GetCultureInfo("vi-VN"));
        // A missing term shows as 1, matching the minimum the save handler enforces.
        var term = detail.TryGetProperty("term_months", out var termElement) && termElement.ValueKind == JsonValueKind.Number && termElement.TryGetInt32(out var termValue) ? termValue : 1;
        FormTermBox.Text = term.ToString();
        var payment = Text(detail, "payment_day");
        // Selects the option whose Value equals `payment_day`; if none matches, it falls back to
        // the first, empty-value option.
        FormPaymentDay.SelectedItem = (FormPaymentDay.ItemsSource as List<FilterOption>)?.FirstOrDefault(o => o.Value == payment) ?? (FormPaymentDay.ItemsSource as List<FilterOption>)?[0];

        // The device and customer are cleared before refilling, so a detail without them does not
        // inherit the previous contract's selection.
        ClearFormDeviceState();
        if (detail.TryGetProperty("device", out var device) && device.ValueKind == JsonValueKind.Object)
            SetFormDevice(Text(device, "serial_number"), Text(device, "model"), Text(device, "partner"), FormatRegistered(Text(device, "registered_at")));

        ClearFormCustomerState();
        if (detail.TryGetProperty("customer", out var customer) && customer.ValueKind == JsonValueKind.Object)
            SetFormCustomer(ToCustomerRow(customer));

        // The delete button's visibility follows `can_edit`, the same flag as editing.
        ContractFormDeleteButton.Visibility = canEdit ? Visibility.Visible : Visibility.Collapsed;
        SetFormEditable(canEdit);
        ContractFormOverlay.Visibility = Visibility.Visible;
    }

    private void ContractFormCancel_Click(object sender, RoutedEventArgs e)
    {
        // Stopping both timers keeps a pending search from running after the form closes.
        _formDeviceTimer.Stop();
        _formCustomerTimer.Stop();
        ContractFormOverlay.Visibility = Visibility.Collapsed;
    }

    private async void ContractFormSave_Click(object sender, RoutedEventArgs e)
    {
        var amount = DigitsToLong(FormAmountBox.Text);
        // A term that is not a number or is below 1 is sent as 1.
        if (!int.TryParse(FormTermBox.Text.Trim(), out var termMonths) || termMonths < 1) termMonths = 1;
        var paymentDay = (FormPaymentDay.SelectedItem as FilterOption)?.Value ?? "";
        ContractFormError.Visibility = Visibility.Collapsed;
        ContractFormSave.IsEnabled = false;
        try
        {
            // An empty line id chooses create; otherwise update. The line id is sent in both
            // cases.
            var path = _formLineId.Length == 0 ? "/api/v1/dock/contracts/create" : "/api/v1/dock/contracts/update";
            using var response = await _http.PostAsJsonAsync(_settings.Server.TrimEnd('/') + path, new { code = _settings.Code, lineId = _formLineId, customerId = _formCustomerId, deviceSerial = _formDeviceSerial, amount, termMonths, paymentDay });
            await ReadApiDataAsync(response);
            ContractFormOverlay.Visibility = Visibility.Collapsed;
            // Reloads the contracts screen after a successful save; the overlay has already
            // closed.
            await LoadAllContractsAsync();
        }
        catch (Exception exception)
        {
            ContractFormError.Text = Describe(exception);
            ContractFormError.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on both success and failure so the save button never stays disabled.
            ContractFormSave.IsEnabled = true;
        }
    }
}
