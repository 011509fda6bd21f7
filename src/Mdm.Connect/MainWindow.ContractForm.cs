/*
 * Runs the contract-draft form and its side panels in the main window. It covers deleting a draft,
 * picking a device and a customer through debounced searches, creating a customer inline,
 * previewing a payment schedule, assigning a free device to a contract line from a chooser
 * overlay, and setting up the device-list filters. Every server call posts JSON carrying
 * `_settings.Code` to a path under `_settings.Server` and passes the response to
 * `ReadApiDataAsync`. The code after that call runs only when it returns normally, so any
 * exception lands in the local catch. Search loads tag each request with an incremented counter,
 * and a response is applied only if its number is still the latest. The Visibility of the
 * "selected" device and customer panels also serves as the flag that keeps late search results
 * from reopening the lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Mdm.Dock;

public partial class MainWindow : Window
{
    /// <summary>
    /// Deletes the draft that is open in the form, identified by `_formLineId`. An empty id means
    /// no saved draft is loaded, so nothing is sent. The overlay closes and the contract list
    /// reloads only after the server call returns normally. On any failure the form stays open and
    /// the error is shown in a dialog.
    /// </summary>
    private async void ContractFormDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_formLineId.Length == 0)
        {
            return;
        }
        if (AppDialog.Show(this, "Xoá hồ sơ nháp này?", "Xoá hồ sơ", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            using var response = await _http.PostAsJsonAsync(
                _settings.Server.TrimEnd('/') + "/api/v1/dock/contracts/delete",
                new { code = _settings.Code, lineId = _formLineId });
            await ReadApiDataAsync(response);
            ContractFormOverlay.Visibility = Visibility.Collapsed;
            await LoadAllContractsAsync();
        }
        catch (Exception error)
        {
            AppDialog.Show(this, Describe(error), "Xoá hồ sơ thất bại", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------- Gán thiết bị vào khoản ----------
    private void FormDeviceSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Stop followed by Start restarts the timer's interval. A burst of keystrokes therefore
        // leaves a single pending tick, measured from the last key.
        FormDeviceSearchPlaceholder.Visibility = FormDeviceSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _formDeviceTimer.Stop();
        _formDeviceTimer.Start();
    }

    private async Task LoadFormDevicesAsync()
    {
        // The counter stamps this request. For example, typing "A" starts request 1 and "AB"
        // starts request 2. If the reply to 1 arrives late, 1 no longer equals `_formDeviceReq`
        // (2), so that reply is dropped.
        var request = ++_formDeviceReq;
        try
        {
            using var response = await _http.PostAsJsonAsync(
                _settings.Server.TrimEnd('/') + "/api/v1/dock/contracts/available-devices",
                new { code = _settings.Code, @ref = FormDeviceSearchBox.Text.Trim() });
            var data = await ReadApiDataAsync(response);
            // The check runs after the await, on the UI thread. It also drops results once a
            // device has been picked, so a slow reply cannot show the list over the
            // selected-device card.
            if (request != _formDeviceReq || FormDeviceSelected.Visibility == Visibility.Visible)
            {
                return;
            }
            // A missing or non-array "items" property becomes an empty list. That case shows the
            // empty-result message rather than failing.
            var items = data.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray().Select(item => new AvailableDeviceRow
                {
                    Serial = Text(item, "deviceSerial"),
                    Model = Text(item, "model"),
                    Partner = Text(item, "partnerName"),
                    RegisteredAt = RegisteredAgo(item),
                }).ToList()
                : new List<AvailableDeviceRow>();
            FormDeviceResultsList.ItemsSource = items;
            FormDeviceResults.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            FormDeviceResultsEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            // Errors hide the result list without a message. A stale request's error is ignored so
            // it does not hide results from a newer request.
            if (request != _formDeviceReq)
            {
                return;
            }
            FormDeviceResults.Visibility = Visibility.Collapsed;
        }
    }

    private void PickDevice_Click(object sender, RoutedEventArgs e)
    {
        // The row button's Tag carries the serial; a blank or non-string Tag does nothing.
        if (sender is not Button { Tag: string serial } || serial.Length == 0)
        {
            return;
        }
        // Details come from the row in the current ItemsSource. If that row is no longer there,
        // the serial is still selected, with blank model, partner and time fields.
        var row = (FormDeviceResultsList.ItemsSource as List<AvailableDeviceRow>)?.FirstOrDefault(r => r.Serial == serial);
        SetFormDevice(serial, row?.Model ?? "", row?.Partner ?? "", row?.RegisteredAt ?? "");
    }

    /// <summary>
    /// Stores the chosen serial and swaps the search row and result lists for the selected-device
    /// card. That visible card is what makes later search replies and focus events skip loading.
    /// </summary>
    private void SetFormDevice(string serial, string model, string partner, string registeredAt)
    {
        _formDeviceSerial = serial;
        // An empty model falls back to a generic device label so the card's title is never blank.
        FormDeviceModelText.Text = model.Length > 0 ? model : "Thiết bị";
        FormDeviceSerialText.Text = serial;
        FormDevicePartnerText.Text = partner;
        FormDeviceRegisteredText.Text = registeredAt;
        FormDeviceSelected.Visibility = Visibility.Visible;
        FormDeviceSearchRow.Visibility = Visibility.Collapsed;
        FormDeviceResults.Visibility = Visibility.Collapsed;
        FormDeviceResultsEmpty.Visibility = Visibility.Collapsed;
    }

    private void ClearFormDevice_Click(object sender, RoutedEventArgs e)
    {
        ClearFormDeviceState();
    }

    // ---------- Chọn khách hàng ----------
    private void FormCustomerSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        FormCustomerSearchPlaceholder.Visibility = FormCustomerSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _formCustomerTimer.Stop();
        _formCustomerTimer.Start();
    }

    private async Task LoadFormCustomersAsync()
    {
        // Uses the same latest-request-wins counter as the device search, with its own field
        // `_formCustomerReq`.
        var request = ++_formCustomerReq;
        try
        {
            using var response = await _http.PostAsJsonAsync(
                _settings.Server.TrimEnd('/') + "/api/v1/dock/customers/list",
                new { code = _settings.Code, search = FormCustomerSearchBox.Text.Trim() });
            var data = await ReadApiDataAsync(response);
            if (request != _formCustomerReq)
            {
                return;
            }
            var items = data.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray().Select(ToCustomerRow).ToList()
                : new List<CustomerRow>();
            FormCustomerResultsList.ItemsSource = items;
            // The results open only when no customer is selected and the box either has focus or
            // holds text. A reply that arrives after the user has left an empty box therefore
            // stays closed.
            var open = FormCustomerSelected.Visibility != Visibility.Visible
                       && (FormCustomerSearchBox.IsKeyboardFocusWithin || FormCustomerSearchBox.Text.Trim().Length > 0);
            FormCustomerResults.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // The empty-result indicator is always kept hidden by this load, even when the list is
            // empty.
            FormCustomerResultsEmpty.Visibility = Visibility.Collapsed;
        }
        catch
        {
            if (request != _formCustomerReq)
            {
                return;
            }
            FormCustomerResults.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Splits on spaces only and takes the first letter of the first and last words, upper-cased
    /// with invariant rules. For example, "nguyen van an" gives "NA", a single word "an" gives "A",
    /// and an empty or all-space name gives "KH".
    /// </summary>
    private static string InitialsOf(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return "KH";
        }
        var first = words[0][0];
        var last = words[^1][0];
        return words.Length == 1 ? char.ToUpperInvariant(first).ToString() : $"{char.ToUpperInvariant(first)}{char.ToUpperInvariant(last)}";
    }

    /// <summary>
    /// Blank fields are replaced by an em dash for display. The initials are computed from an empty
    /// string when the name was blank, so they fall back to "KH" instead of using the dash.
    /// </summary>
    private static CustomerRow ToCustomerRow(JsonElement item)
    {
        var id = Text(item, "id");
        var name = Text(item, "full_name") is { Length: > 0 } n ? n : "—";
        // A string hash of the id gives each customer a stable avatar colour. unchecked lets the
        // multiply wrap, and masking with `int.MaxValue` keeps the value non-negative so the
        // modulo index is valid. For example, id "ab" gives 97, then 97*31+98 = 3105, which
        // selects `AvatarBrushes[3105 % AvatarBrushes.Length]`.
        var hash = 0;
        foreach (var ch in id)
        {
            hash = unchecked(hash * 31 + ch) & int.MaxValue;
        }
        return new CustomerRow
        {
            Id = id,
            FullName = name,
            Phone = Text(item, "phone") is { Length: > 0 } p ? p : "—",
            Cccd = Text(item, "cccd") is { Length: > 0 } c ? c : "—",
            Dob = Text(item, "dob") is { Length: > 0 } d ? d : "—",
            Address = Text(item, "address") is { Length: > 0 } a ? a : "—",
            Occupation = Text(item, "occupation") is { Length: > 0 } o ? o : "—",
            Initials = InitialsOf(name == "—" ? "" : name),
            AvatarBrush = AvatarBrushes[hash % AvatarBrushes.Length],
        };
    }

    /// <summary>
    /// Parses with the invariant culture and treats a timestamp without an offset as UTC before
    /// converting it to local time. Text that cannot be parsed yields an empty string rather than
    /// an error.
    /// </summary>
    private static string FormatRegistered(string iso)
    {
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return "";
        }
        return parsed.ToLocalTime().ToString("HH:mm:ss dd/MM/yyyy");
    }

    /// <summary>
    /// Unlike the device picker, nothing is selected when the clicked id is not found in the
    /// current result list.
    /// </summary>
    private void PickCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id } || id.Length == 0)
        {
            return;
        }
        var row = (FormCustomerResultsList.ItemsSource as List<CustomerRow>)?.FirstOrDefault(r => r.Id == id);
        if (row != null)
        {
            SetFormCustomer(row);
        }
    }

    /// <summary>
    /// The order of steps matters. Marking the selected panel visible before clearing the search
    /// box means the TextChanged and debounced load caused by that clearing see a selected customer
    /// and keep the list closed.
    /// </summary>
    private void SetFormCustomer(CustomerRow row)
    {
        _formCustomerId = row.Id;
        FormCustomerNameText.Text = row.FullName;
        FormCustomerPhoneText.Text = row.Phone;
        FormCustomerCccdText.Text = row.Cccd;
        FormCustomerDobText.Text = row.Dob;
        FormCustomerAddressText.Text = row.Address;
        FormCustomerOccupationText.Text = row.Occupation;
        FormCustomerSelected.Visibility = Visibility.Visible;
        FormCustomerEmpty.Visibility = Visibility.Collapsed;
        FormCustomerResults.Visibility = Visibility.Collapsed;
        FormCustomerResultsEmpty.Visibility = Visibility.Collapsed;
        FormCustomerSearchBox.Text = "";
    }

    private void ClearFormCustomer_Click(object sender, RoutedEventArgs e)
    {
        ClearFormCustomerState();
    }

    /// <summary>
    /// Focusing the box loads results at once, without the debounce delay, unless a device is
    /// already chosen.
    /// </summary>
    private void FormDeviceSearch_GotFocus(object sender, RoutedEventArgs e)
    {
        if (FormDeviceSelected.Visibility != Visibility.Visible)
        {
            _ = LoadFormDevicesAsync();
        }
    }

    /// <summary>
    /// Same immediate load on focus for customers, skipped once a customer is selected.
    /// </summary>
    private void FormCustomerSearch_GotFocus(object sender, RoutedEventArgs e)
    {
        if (FormCustomerSelected.Visibility != Visibility.Visible)
        {
            _ = LoadFormCustomersAsync();
        }
    }

    /// <summary>
    /// Opens the create-customer overlay with the name prefilled from the current search text.
    /// Focus goes to the name box if it is empty, otherwise to the phone box.
    /// </summary>
    private void OpenCreateCustomer_Click(object sender, RoutedEventArgs e)
    {
        CustNameBox.Text = FormCustomerSearchBox.Text.Trim();
        // The chained assignment clears the five remaining input boxes in one statement.
        CustPhoneBox.Text = CustCccdBox.Text = CustDobBox.Text = CustAddressBox.Text = CustJobBox.Text = "";
        CreateCustomerError.Visibility = Visibility.Collapsed;
        FormCustomerResults.Visibility = Visibility.Collapsed;
        CreateCustomerOverlay.Visibility = Visibility.Visible;
        (CustNameBox.Text.Length == 0 ? CustNameBox : CustPhoneBox).Focus();
    }

    private void CloseCreateCustomer_Click(object sender, RoutedEventArgs e)
    {
        CreateCustomerOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The box's Tag selects which placeholder to toggle. Boxes with an unknown or missing Tag are
    /// ignored.
    /// </summary>
    private void CustField_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox { Tag: string key } box)
        {
            return;
        }
        TextBlock? placeholder = key switch
        {
            "name" => CustNamePh,
            "phone" => CustPhonePh,
            "cccd" => CustCccdPh,
            "dob" => CustDobPh,
            "address" => CustAddressPh,
            "job" => CustJobPh,
            _ => null,
        };
        if (placeholder != null)
        {
            placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Name and phone are required, and this is checked before any request. The button is disabled
    /// during the call so it cannot be submitted twice, and the finally block re-enables it on both
    /// success and failure. The server's reply is turned into a customer row and placed straight
    /// into the form.
    /// </summary>
    private async void SaveCustomer_Click(object sender, RoutedEventArgs e)
    {
        var name = CustNameBox.Text.Trim();
        var phone = CustPhoneBox.Text.Trim();
        if (name.Length == 0 || phone.Length == 0)
        {
            CreateCustomerError.Text = "Nhập họ tên và số điện thoại.";
            CreateCustomerError.Visibility = Visibility.Visible;
            return;
        }
        CreateCustomerError.Visibility = Visibility.Collapsed;
        SaveCustomerButton.IsEnabled = false;
        try
        {
            using var response = await _http.PostAsJsonAsync(
                _settings.Server.TrimEnd('/') + "/api/v1/dock/customers/create",
                new
                {
                    code = _settings.Code,
                    fullName = name,
                    phone,
                    cccd = CustCccdBox.Text.Trim(),
                    dob = CustDobBox.Text.Trim(),
                    address = CustAddressBox.Text.Trim(),
                    occupation = CustJobBox.Text.Trim(),
                });
            var created = await ReadApiDataAsync(response);
            SetFormCustomer(ToCustomerRow(created));
            CreateCustomerOverlay.Visibility = Visibility.Collapsed;
        }
        catch (Exception error)
        {
            CreateCustomerError.Text = Describe(error);
            CreateCustomerError.Visibility = Visibility.Visible;
        }
        finally
        {
            SaveCustomerButton.IsEnabled = true;
        }
    }

    // ---------- Xem trước lịch thanh toán ----------
    private void SchedulePreview_Click(object sender, RoutedEventArgs e)
    {
        // An unparsable term, or one below 1, becomes a single period. Each period shows the same
        // amount.
        var installmentTotal = DigitsToLong(FormAmountBox.Text);
        if (!int.TryParse(FormTermBox.Text.Trim(), out var term) || term < 1)
        {
            term = 1;
        }
        var day = (FormPaymentDay.SelectedItem as FilterOption)?.Value ?? "";
        var vn = CultureInfo.GetCultureInfo("vi-VN");
        // The preview starts today, so period 1 falls in the current month.
        var start = DateTime.Today;
        var rows = new List<ScheduleRow>();
        for (var i = 1; i <= term; i++)
        {
            var due = start.AddMonths(i - 1);
            // A numeric payment day is clamped to the month's length. For example, day 31 in a
            // 28-day February becomes the 28th. An empty or non-numeric day keeps today's day of
            // month, clamped by AddMonths itself.
            if (int.TryParse(day, out var d) && d >= 1)
            {
                due = new DateTime(due.Year, due.Month, Math.Min(d, DateTime.DaysInMonth(due.Year, due.Month)));
            }
            rows.Add(new ScheduleRow
            {
                Period = $"Kỳ {i}",
                DueDate = due.ToString("dd/MM/yyyy"),
                Amount = $"{installmentTotal.ToString("N0", vn)} đ",
            });
        }
        SchedulePreviewList.ItemsSource = rows;
        // The total is the amount times the term, formatted with vi-VN digit grouping. For
        // example, 12 periods of 1500000 read "12 kỳ × 1.500.000 đ = 18.000.000 đ".
        SchedulePreviewSummary.Text =
            $"{term} kỳ × {installmentTotal.ToString("N0", vn)} đ = {(installmentTotal * term).ToString("N0", vn)} đ. " +
            "Bản xem trước tính từ hôm nay; lịch chính thức sinh khi kích hoạt hồ sơ.";
        SchedulePreviewOverlay.Visibility = Visibility.Visible;
    }

    private void CloseSchedulePreview_Click(object sender, RoutedEventArgs e)
    {
        SchedulePreviewOverlay.Visibility = Visibility.Collapsed;
    }

    private void FormDocument_Click(object sender, RoutedEventArgs e)
    {
        AppDialog.Show(this, "Tải ảnh và tài liệu chứng từ sẽ có ở bản cập nhật sau.", "Chứng từ", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Deletes a draft from a row button in the contract list, using the same endpoint as the
    /// form's delete but taking the line id from the button's Tag. It leaves the form overlay alone
    /// and only reloads the list.
    /// </summary>
    private async void DeleteContract_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string lineId } || lineId.Length == 0)
        {
            return;
        }
        if (AppDialog.Show(this, "Xoá hồ sơ nháp này?", "Xoá hồ sơ", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            using var response = await _http.PostAsJsonAsync(
                _settings.Server.TrimEnd('/') + "/api/v1/dock/contracts/delete",
                new { code = _settings.Code, lineId });
            await ReadApiDataAsync(response);
            await LoadAllContractsAsync();
        }
        catch (Exception error)
        {
            AppDialog.Show(this, Describe(error), "Xoá hồ sơ thất bại", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Records the target line in `_assignLineId` for `ChooseDevice_Click`, then loads devices
    /// immediately.
    /// </summary>
    private void AddDevice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string lineId } || lineId.Length == 0)
        {
            return;
        }
        _assignLineId = lineId;
        DeviceChooseSearchBox.Text = "";
        ChooseDeviceOverlay.Visibility = Visibility.Visible;
        // The Tick handler is attached only once, guarded by a flag. Reopening the overlay would
        // otherwise stack handlers and run several loads per tick.
        if (!_deviceChooseTimerReady)
        {
            _deviceChooseSearchTimer.Tick += (_, _) =>
            {
                _deviceChooseSearchTimer.Stop();
                _ = LoadAvailableDevicesAsync();
            };
            _deviceChooseTimerReady = true;
        }
        _ = LoadAvailableDevicesAsync();
    }

    /// <summary>
    /// Stops any pending debounce and clears the target line, so a click arriving after closing is
    /// refused by `ChooseDevice_Click`.
    /// </summary>
    private void CloseChooseDevice_Click(object sender, RoutedEventArgs e)
    {
        _deviceChooseSearchTimer.Stop();
        ChooseDeviceOverlay.Visibility = Visibility.Collapsed;
        _assignLineId = "";
    }

    /// <summary>
    /// The placeholder always updates, but a search is queued only while the overlay is visible.
    /// This is why clearing the box in `AddDevice_Click` before showing the overlay does not queue
    /// an extra load.
    /// </summary>
    private void DeviceChooseSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        DeviceChooseSearchPlaceholder.Visibility = DeviceChooseSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (ChooseDeviceOverlay.Visibility != Visibility.Visible)
        {
            return;
        }
        _deviceChooseSearchTimer.Stop();
        _deviceChooseSearchTimer.Start();
    }

    /// <summary>
    /// Shows a loading message first. After a current reply, the message is replaced by the
    /// no-free-devices text, which stays visible only when the list is empty. Errors from the
    /// current request clear the list and show the error text instead.
    /// </summary>
    private async Task LoadAvailableDevicesAsync()
    {
        var request = ++_deviceChooseRequest;
        DeviceChooseMessage.Text = "Đang tải danh sách thiết bị…";
        DeviceChooseMessage.Visibility = Visibility.Visible;
        try
        {
            using var response = await _http.PostAsJsonAsync(
                _settings.Server.TrimEnd('/') + "/api/v1/dock/contracts/available-devices",
                new { code = _settings.Code, @ref = DeviceChooseSearchBox.Text.Trim() });
            var data = await ReadApiDataAsync(response);
            if (request != _deviceChooseRequest)
            {
                return;
            }
            var rows = data.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray().Select(item => new AvailableDeviceRow
                {
                    Serial = Text(item, "deviceSerial"),
                    Model = Text(item, "model"),
                    Partner = Text(item, "partnerName"),
                    RegisteredAt = RegisteredAgo(item),
                }).ToList()
                : new List<AvailableDeviceRow>();
            DeviceChooseList.ItemsSource = rows;
            DeviceChooseMessage.Text =
                "Không có thiết bị trống để gán. Thiết bị phải đăng ký bằng mã này và chưa thuộc hồ sơ nào.";
            DeviceChooseMessage.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DeviceChooseScroll.ScrollToTop();
        }
        catch (Exception error)
        {
            if (request != _deviceChooseRequest)
            {
                return;
            }
            DeviceChooseList.ItemsSource = null;
            DeviceChooseMessage.Text = "Không tải được danh sách thiết bị: " + Describe(error);
            DeviceChooseMessage.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Ignores serials shorter than 4 characters, and does nothing when no target line is set, for
    /// example after the overlay was closed.
    /// </summary>
    private async void ChooseDevice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string serial } || serial.Length < 4 || _assignLineId.Length == 0)
        {
            return;
        }
        // The button is disabled for the duration of the request. It is re-enabled only on
        // failure, because on success the overlay closes and the contracts reload.
        if (sender is Button btn)
        {
            btn.IsEnabled = false;
        }
        try
        {
            using var response = await _http.PostAsJsonAsync(
                _settings.Server.TrimEnd('/') + "/api/v1/dock/device/assign-contract",
                new { code = _settings.Code, serial, lineId = _assignLineId });
            await ReadApiDataAsync(response);
            ChooseDeviceOverlay.Visibility = Visibility.Collapsed;
            _assignLineId = "";
            await LoadAllContractsAsync();
        }
        catch (Exception error)
        {
            if (sender is Button reEnable)
            {
                reEnable.IsEnabled = true;
            }
            AppDialog.Show(this, Describe(error), "Gán thiết bị thất bại", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Each filter's first option has an empty value and shows the filter's label. `Selected`
    /// returns "" for it, and every combo box starts on that first entry. The partner filter holds
    /// only that first option here.
    /// </summary>
    private void InitializeDeviceList()
    {
        DeviceStatusFilter.ItemsSource = new[]
        {
            new FilterOption("", "Trạng thái"),
            new FilterOption("enrolled", "Đã enroll"),
            new FilterOption("pending", "Chưa enroll"),
        };
        DeviceBranchFilter.ItemsSource = new[] { new FilterOption("", "Đối tác") };
        DevicePaymentFilter.ItemsSource = new[]
        {
            new FilterOption("", "Trạng thái thanh toán"),
            new FilterOption("ON_TIME", "Đúng hạn"),
            new FilterOption("OVERDUE", "Quá hạn"),
            new FilterOption("PAID", "Đã thanh toán"),
        };
        DevicePageSize.ItemsSource = new[] { 10, 20, 50 };
        DeviceStatusFilter.SelectedIndex = DeviceBranchFilter.SelectedIndex = DevicePaymentFilter.SelectedIndex = DevicePageSize.SelectedIndex = 0;
        // A debounced device search always goes back to page 1 before reloading.
        _deviceSearchTimer.Tick += (_, _) =>
        {
            _deviceSearchTimer.Stop();
            _devicePage = 1;
            _ = LoadDevicesAsync();
        };
        // The flag is set only after the initial SelectedIndex assignments above have run.
        _deviceFiltersReady = true;
        RenderDevicePager();
    }

    /// <summary>
    /// Freezing makes the brush unmodifiable, which lets one instance be shared as a static value
    /// and used from any thread in WPF.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns "" when nothing is selected or the selected item is not a FilterOption.
    /// </summary>
    private static string Selected(ComboBox box)
    {
        return (box.SelectedItem as FilterOption)?.Value ?? "";
    }
}
