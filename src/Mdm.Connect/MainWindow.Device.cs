/*
 * Updates the app from a manifest, checks that a connected device is approved on the server, and
 * reads the USB-attached device into the window. An update is downloaded into its own staging
 * folder, checked against the manifest SHA-256, checked for its required entries and version, then
 * extracted and handed to a PowerShell updater before the app shuts down. Device reading runs a
 * child process for identity JSON, fills the labels, resets server status and then refreshes it.
 * Status refreshes share the _statusRequest counter: every reset or new refresh increments it, and
 * a response whose sequence no longer matches is dropped.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Mdm.Dock;

public partial class MainWindow : Window
{
    private async Task InstallUpdateAsync()
    {
        var url = _updateUrl; var version = _updateVersion;
        // With no known update URL or version this returns before any window is shown or button is
        // disabled.
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(version)) { return; }
        var progress = new UpdateProgressWindow(this, $"Đang tải Belvevio Connect v{version}…");
        string? staging = null;
        try
        {
            UpdateButton.IsEnabled = false; StatusText.Text = $"Đang tải bản cập nhật v{_updateVersion}…"; progress.Show();
            // The manifest version must parse and a hash must be present. Throwing here sends
            // control to the catch block, which restores the button and shows the error.
            if (ProductVersion(version) is not { } updateVersion || string.IsNullOrWhiteSpace(_updateSha256))
                throw new InvalidDataException("Thông tin phiên bản hoặc SHA-256 trong manifest không hợp lệ.");
            // Each attempt gets its own folder, named from the version and a fresh GUID, so a
            // retry never reuses a partial download. The catch block deletes the folder on any
            // failure.
            staging = Path.Combine(UpdateStateDirectory, $"staging-{updateVersion}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(staging);
            var zip = Path.Combine(staging, "package.zip");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache, no-store");
            // ResponseHeadersRead streams the body through the 128 KiB buffer instead of holding
            // the whole package in memory.
            using (var resp = await _updateHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                await using var input = await resp.Content.ReadAsStreamAsync();
                await using var output = File.Create(zip);
                var buffer = new byte[128 * 1024]; long received = 0; int count;
                // Progress is shown only when the server sends a positive Content-Length. For
                // example, 52,428,800 of 104,857,600 bytes gives 0.5 and "50/100 MB", because the
                // integer division by 1048576 drops any fraction of a megabyte.
                var total = resp.Content.Headers.ContentLength;
                while ((count = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, count)); received += count;
                    if (total is > 0) progress.SetProgress((double)received / total.Value, $"Đang tải bản cập nhật… {received / 1048576:N0}/{total.Value / 1048576:N0} MB");
                }
            }
            // The hash is checked after the download stream is closed. FromHexString throws on
            // odd-length or non-hex text, and the catch handles that like a mismatch.
            var expectedHash = Convert.FromHexString(_updateSha256);
            await using (var hashInput = File.OpenRead(zip))
            {
                var actualHash = await SHA256.HashDataAsync(hashInput);
                // FixedTimeEquals also returns false when the lengths differ, so a truncated
                // manifest hash is rejected too.
                if (!CryptographicOperations.FixedTimeEquals(expectedHash, actualHash))
                    throw new InvalidDataException("SHA-256 gói tải về không khớp manifest. Không cài gói này.");
            }
            progress.SetProgress(1, "Đang kiểm tra gói cập nhật…");
            // Entries are checked by full name before anything is extracted. Names without a slash
            // must sit at the archive root.
            using (var archive = ZipFile.OpenRead(zip))
            {
                if (!ArchiveHasEntry("Mdm.Connect.exe") || !ArchiveHasEntry("updater.ps1"))
                    throw new InvalidDataException("Gói cập nhật thiếu Mdm.Connect.exe hoặc updater.ps1 ở thư mục gốc.");
                foreach (var required in new[] { "Mdm.Connect.dll", "Mdm.Connect.runtimeconfig.json" })
                    if (!ArchiveHasEntry(required)) throw new InvalidDataException($"Gói cập nhật không đầy đủ (thiếu {required}); không cài gói này.");
                // Either engine set is enough: the two executables under engine/, or the four
                // Python scripts at the root. The package is rejected only when both sets are
                // incomplete.
                var hasAbmEngines = ArchiveHasEntry("engine/add_mdm/add_mdm.exe") && ArchiveHasEntry("engine/provisional_enroll/provisional_enroll.exe");
                var hasAapEngines = ArchiveHasEntry("add_mdm.py") && ArchiveHasEntry("provisional_enroll.py")
                    && ArchiveHasEntry("removal_verification.py") && ArchiveHasEntry("activation_refresh.py");
                if (!hasAbmEngines && !hasAapEngines)
                    throw new InvalidDataException("Gói cập nhật không đầy đủ (thiếu engine đăng ký); không cài gói này.");

                bool ArchiveHasEntry(string name) => archive.GetEntry(name) is not null;
            }
            var source = Path.Combine(staging, "payload");
            // Overwrite is true. The payload folder sits inside the fresh staging folder, so
            // nothing from another attempt is there.
            ZipFile.ExtractToDirectory(zip, source, true);
            var extractedVersion = ProductVersion(FileVersionInfo.GetVersionInfo(Path.Combine(source, "Mdm.Connect.exe")).FileVersion);
            // The file version of the extracted executable must equal the manifest version.
            // Otherwise a package whose hash matches but whose manifest is wrong would still fail
            // here.
            if (extractedVersion != updateVersion)
                throw new InvalidDataException($"Gói tải về chứa phiên bản {extractedVersion}, manifest yêu cầu {_updateVersion}.");
            progress.SetProgress(1, "Đang cài đặt… Ứng dụng sẽ tự mở lại sau khi hoàn tất.");
            var script = Path.Combine(source, "updater.ps1"); if (!File.Exists(script)) throw new FileNotFoundException("Thiếu updater.ps1", script);
            Directory.CreateDirectory(UpdateStateDirectory);
            // A "pending" record with an ISO 8601 UTC timestamp is written before launch, and its
            // path is passed to the updater as -StatusFile.
            var statusPath = UpdateStatusPath(version);
            await File.WriteAllTextAsync(statusPath, JsonSerializer.Serialize(new
            {
                version,
                status = "pending",
                updated_at = DateTimeOffset.UtcNow.ToString("O")
            }));
            // ArgumentList quotes each argument separately, so paths with spaces reach the script
            // intact. The working directory is the staging folder, not the install folder.
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = staging
            };
            psi.ArgumentList.Add("-NoProfile"); psi.ArgumentList.Add("-ExecutionPolicy"); psi.ArgumentList.Add("Bypass");
            // The script receives this process's id, the extracted payload as source, and this
            // app's base directory as target.
            psi.ArgumentList.Add("-File"); psi.ArgumentList.Add(script); psi.ArgumentList.Add("-ProcessId"); psi.ArgumentList.Add(Environment.ProcessId.ToString());
            psi.ArgumentList.Add("-Source"); psi.ArgumentList.Add(source); psi.ArgumentList.Add("-Target"); psi.ArgumentList.Add(AppContext.BaseDirectory);
            // The expected version is passed with three components, matching the manifest value
            // that was checked above.
            psi.ArgumentList.Add("-ExpectedVersion"); psi.ArgumentList.Add(updateVersion.ToString(3)); psi.ArgumentList.Add("-StatusFile"); psi.ArgumentList.Add(statusPath);
            // A null result from Process.Start is treated as a failure and goes through the same
            // cleanup path.
            if (Process.Start(psi) is null) throw new InvalidOperationException("Không khởi chạy được trình cài cập nhật.");
            // The updater is given a short pause after launch, then the whole application shuts
            // down.
            await Task.Delay(400);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Staging cleanup is best effort. A delete error is swallowed so the dialog reports
            // the original failure.
            if (staging is not null) { try { Directory.Delete(staging, true); } catch { } }
            // The progress window closes and the button is re-enabled with a retry label for the
            // same version.
            progress.Close(); UpdateButton.IsEnabled = true; UpdateButton.Content = $"Thử lại v{version}";
            StatusText.Text = $"Không cập nhật được v{version}. Bấm để thử lại.";
            AppDialog.Show(Describe(ex), "Cập nhật thất bại", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// True when the dock may register this device: serial known and MDM approval done.
    private async Task<bool> EnsureDeviceApprovedAsync()
    {
        // Without a connection code no server call is possible, so the user is prompted for one.
        if (string.IsNullOrWhiteSpace(_settings.Code)) { RequireCode(); return false; }
        // The placeholder "—" means no serial has been read yet, so the device is read first. That
        // read also refreshes the status.
        if (string.IsNullOrWhiteSpace(SerialText.Text) || SerialText.Text == "—") { await ReadDeviceAsync(); }
        var serial = SerialText.Text.Trim();
        // A serial that is still the placeholder or shorter than four characters is treated as
        // unreadable.
        if (serial == "—" || serial.Length < 4)
        {
            AppDialog.Show("Chưa đọc được serial. Kết nối iPhone qua USB và bấm Kiểm tra lại.", "Belvevio Connect", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        try
        {
            using var check = await _http.PostAsJsonAsync(_settings.Server.TrimEnd('/') + "/api/v1/dock/device-check",
                new { code = _settings.Code, serial });
            var data = await ReadApiDataAsync(check);
            // The checks run in order: exists true means approved; expired offers a re-request; a
            // pending request means wait; anything else offers a new request.
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("exists", out var exists)
                && exists.ValueKind == JsonValueKind.True) return true;
            // Expired (purged) serial: offer to re-request instead of just saying no.
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("expired", out var expired)
                && expired.ValueKind == JsonValueKind.True)
            {
                if (AppDialog.Show($"Serial {serial} đã hết hạn chờ đăng ký (quá hạn enroll nên bị lưu trữ).\n\nGửi lại yêu cầu đăng ký serial này ngay?",
                        "Belvevio Connect", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;
                AbmSessionText.Text = "Đang gửi lại yêu cầu đăng ký thiết bị…"; UpdateDevicePresentation();
                // True is returned only if the server answers the request with exists true.
                // Otherwise the request is recorded and the user is told to retry after approval.
                if (await SendDeviceRequestAsync(serial)) return true;
                AppDialog.Show($"Đã gửi lại yêu cầu đăng ký cho serial {serial}. Chờ tenant duyệt trên belvevio.vn rồi bấm lại thao tác.", "Belvevio Connect");
                return false;
            }
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("request", out var request)
                && request.ValueKind == JsonValueKind.Object && request.TryGetProperty("status", out var status)
                && status.GetString() == "pending")
            {
                AppDialog.Show($"Serial {serial} đang chờ tenant phê duyệt trên belvevio.vn.\n\nSau khi được duyệt, bấm lại thao tác.", "Belvevio Connect");
                return false;
            }
            if (AppDialog.Show($"Serial {serial} chưa có trong danh sách thiết bị của tenant trên belvevio.vn.\n\nGửi yêu cầu thêm thiết bị tới tenant?", "Belvevio Connect", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;
            if (await SendDeviceRequestAsync(serial)) return true;
            AppDialog.Show("Đã gửi yêu cầu. Tenant vào belvevio.vn > Thiết bị > Yêu cầu thêm thiết bị để phê duyệt.\n\nSau khi duyệt, bấm lại thao tác trên máy này.", "Belvevio Connect");
            return false;
        }
        catch (Exception ex)
        {
            // Any failure, from the network or from reading the response, ends in an error dialog
            // and a false result.
            AppDialog.Show($"Không kiểm tra được thiết bị: {Describe(ex)}", "Belvevio Connect", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Posts the serial with the current label texts as extra fields. The name field takes
    /// DeviceSubText, which after a successful read holds the serial and UDID line. The result is
    /// true only when the server replies with exists true.
    /// </summary>
    private async Task<bool> SendDeviceRequestAsync(string serial)
    {
        using var req = await _http.PostAsJsonAsync(_settings.Server.TrimEnd('/') + "/api/v1/dock/device-request", new { code = _settings.Code, serial, name = DeviceSubText.Text, device = DeviceText.Text, model = ModelText.Text, ios = IosText.Text });
        var data = await ReadApiDataAsync(req);
        return data.ValueKind == JsonValueKind.Object && data.TryGetProperty("exists", out var exists) && exists.ValueKind == JsonValueKind.True;
    }

    private static Task<JsonElement> ReadApiDataAsync(HttpResponseMessage response)
        => ConnectApiResponse.ReadAsync(response);

    /// <summary>
    /// Increments _statusRequest so any refresh still in flight finds its sequence stale and
    /// discards its response. It then clears every derived flag and label. SetRunning is called
    /// with the current _running value so UI state that depends on these flags is recomputed.
    /// </summary>
    private void ResetDeviceStatus()
    {
        Interlocked.Increment(ref _statusRequest);
        _statusLoading = false;
        _deviceInAbm = null; _deviceEnrolled = false; _adeProfileAssigned = false;
        AbmText.Text = "ABM: chưa kiểm tra serial";
        AbmOrganizationText.Text = "Tổ chức ABM: —"; AbmServerText.Text = "MDM server: —";
        AdeProfileText.Text = "Profile ADE: chưa kiểm tra";
        ManagedTenantText.Text = "Tenant quản lý: chưa xác minh"; EnrollmentStateText.Text = "MDM: chưa kiểm tra";
        StatusAbmText.Text = "—"; StatusMdmServerText.Text = "—"; StatusAdeText.Text = "—";
        StatusTenantText.Text = "—"; StatusEnrollText.Text = "Chưa xác minh";
        AbmCheckedAtText.Text = "";
        EnrollmentGuidanceText.Text = "Gán hồ sơ ABM chỉ cập nhật phía Apple. "
            + "Máy đã vào màn hình chính có thể cần chạy Thêm vào MDM để quay về bước đăng ký.";
        SetRunning(_running);
    }

    private async Task RefreshDeviceStatusAsync()
    {
        var serial = SerialText.Text.Trim(); var code = _settings.Code;
        // Without a real serial and a code nothing is sent, and the current labels stay as they
        // are.
        if (serial.Length < 4 || serial == "—" || string.IsNullOrWhiteSpace(code)) { return; }
        // Example: this refresh takes sequence 5; a new device read resets to 6 and starts its own
        // refresh at 7. When this response arrives, 5 ≠ 7, so it is ignored.
        var sequence = Interlocked.Increment(ref _statusRequest);
        _statusLoading = true;
        try
        {
            using var response = await _http.PostAsJsonAsync(
                _settings.Server.TrimEnd('/') + "/api/v1/dock/device-status",
                new { code, serial });
            var data = await ReadApiDataAsync(response);
            // Connection state may legitimately change while the request is in flight.
            // Only settings and the serial should invalidate the response.
            if (sequence != _statusRequest || code != _settings.Code || serial != SerialText.Text.Trim()) { return; }

            // in_abm has three states: true, false, or missing/non-boolean, which becomes null and
            // is shown as needing approval.
            _deviceInAbm = data.TryGetProperty("in_abm", out var inAbm)
                && inAbm.ValueKind is JsonValueKind.True or JsonValueKind.False ? inAbm.GetBoolean() : null;
            _deviceEnrolled = IsTrueFlag("enrolled");
            // Only abm_source "master" is labelled Master; any other or missing value is shown as
            // the tenant's own ABM.
            var master = GetStringPropertyOrFallback("abm_source", "—") == "master" ? "Master" : "riêng của tenant";
            AbmText.Text = _deviceInAbm == true ? $"ABM {master}: đã tìm thấy serial"
                : _deviceInAbm == false ? $"ABM {master}: chưa thấy trên MDM server này"
                : $"ABM {master}: cần phê duyệt thiết bị";
            AbmOrganizationText.Text = "Tổ chức ABM: " + GetStringPropertyOrFallback("abm_organization", "—");
            AbmServerText.Text = "MDM server: " + GetStringPropertyOrFallback("abm_server_name", "—");
            var ade = GetStringPropertyOrFallback("profile_status", "unknown");
            // Unrecognised profile_status values are shown as received. Only the known ones are
            // translated.
            AdeProfileText.Text = "Profile ADE: " + ade switch {
                "empty" => "chưa được gán", "assigned" => "đã gán, chờ iPhone nhận",
                "pushed" => "đã gửi đến iPhone", "removed" => "đã gỡ gán", "unknown" => "chưa xác minh", _ => ade
            };
            var managingTenant = GetStringPropertyOrFallback("managing_tenant_name", "");
            // managed_elsewhere takes precedence over a tenant name. Without either flag or name,
            // the tenant is shown as not yet approved.
            ManagedTenantText.Text = IsTrueFlag("managed_elsewhere") ? "Tenant quản lý: thuộc tenant khác"
                : managingTenant.Length > 0 ? $"Tenant quản lý: {managingTenant} ({GetStringPropertyOrFallback("managing_tenant_code", "—")})"
                : "Tenant quản lý: chưa được phê duyệt";
            EnrollmentStateText.Text = _deviceEnrolled ? "MDM: đã enroll và check-in" : "MDM: chưa enroll/check-in";
            StatusAbmText.Text = GetStringPropertyOrFallback("abm_organization", "—");
            StatusMdmServerText.Text = GetStringPropertyOrFallback("abm_server_name", "—");
            StatusAdeText.Text = ade switch { "empty" => "Chưa gán", "assigned" => "Đã gán", "pushed" => "Đã gửi", "removed" => "Đã gỡ", _ => "—" };
            StatusTenantText.Text = managingTenant.Length > 0 ? managingTenant : "—";
            StatusEnrollText.Text = _deviceEnrolled ? "Đã enroll và check-in" : _deviceInAbm == true ? "Chưa enroll" : "Chưa xác minh";
            AbmCheckedAtText.Text = $"Đã kiểm tra {DateTime.Now:HH:mm:ss} · tự làm mới 30 giây";
            // Guidance is chosen by priority: enrolled, then not approved, then in ABM with a
            // profile assigned or pushed, then in ABM only, and finally not found on the server.
            EnrollmentGuidanceText.Text = _deviceEnrolled ? "Thiết bị đã enroll BelveVio. Các profile mặc định được gửi sau khi thiết bị check-in."
                : !IsTrueFlag("approved") ? "Thiết bị cần được tenant phê duyệt. Bấm Đăng ký iPhone để kiểm tra hoặc gửi yêu cầu."
                : _deviceInAbm == true && ade is "assigned" or "pushed" ? "Đã gán hồ sơ ABM nhưng chưa enroll. Sau bước chuẩn bị, bấm Đăng ký iPhone để làm mới kích hoạt. Giữ máy trong Setup Assistant."
                : _deviceInAbm == true ? "Máy đã có trong ABM. Nút Đăng ký iPhone sẽ gán hồ sơ và làm mới kích hoạt sau bước chuẩn bị."
                : "Chưa thấy serial trên MDM server đã chọn. Sau bước chuẩn bị, bấm Đăng ký iPhone để thêm máy vào ABM qua USB. Máy chủ cần phiên ABM còn hiệu lực.";
            // Both "assigned" and "pushed" count as a profile being assigned.
            _adeProfileAssigned = ade is "assigned" or "pushed";
            // Clearing the last error lets the next failure be logged again even if its message
            // repeats.
            _lastStatusError = null;
            SetRunning(_running);

            // An empty string counts as missing, so the fallback is used for it as well.
            string GetStringPropertyOrFallback(string name, string fallback)
                => data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    && value.GetString() is { Length: > 0 } text ? text : fallback;

            bool IsTrueFlag(string name)
                => data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex)
        {
            // Failures of stale requests are dropped by the same sequence, code and serial test as
            // successes.
            if (sequence != _statusRequest || code != _settings.Code || serial != SerialText.Text.Trim()) { return; }
            ResetDeviceStatus(); AbmText.Text = "ABM: không xác minh được, bấm Kiểm tra lại";
            // A timeout reaches here as TaskCanceledException and gets its own message. Other
            // errors show their own message.
            AbmCheckedAtText.Text = ex is TaskCanceledException ? "Yêu cầu ABM quá thời gian chờ." : ex.Message;
            // The log gets a line only when the message differs from the previous failure, so
            // periodic refreshes do not repeat the same error.
            if (_lastStatusError != ex.Message)
                AppendLog("[!] Kiểm tra ABM: " + ex.Message);
            _lastStatusError = ex.Message;
        }
        finally
        {
            // Only the newest request clears the loading flag. A newer refresh still in progress
            // keeps it set.
            if (sequence == _statusRequest)
                _statusLoading = false;
        }
    }

    /// <summary>
    /// Saves a screenshot as screen.png in a folder named after the UDID under the output folder.
    /// The image is used only when the capture exits with 0 and the file exists; otherwise the path
    /// is cleared. Any exception is swallowed.
    /// </summary>
    private async Task CaptureDeviceScreenAsync(string udid)
    {
        if (string.IsNullOrWhiteSpace(udid) || string.IsNullOrWhiteSpace(_script)) { return; }
        try
        {
            var sessionDir = Path.Combine(OutputBox.Text.Trim(), udid);
            Directory.CreateDirectory(sessionDir); var path = Path.Combine(sessionDir, "screen.png");
            var (code, _, _) = await RunCaptureAsync(new[] { "--capture-screen", path, "--udid", udid });
            DeviceArtworkView.ScreenImagePath = code == 0 && File.Exists(path) ? path : "";
            DeviceArtworkView.InvalidateVisual();
        }
        catch { /* Keep generic artwork when capture fails. */ }
    }

    private async Task ReadDeviceAsync()
    {
        // Not re-entrant: while a workflow runs or another read is in progress, the call returns
        // at once.
        if (_running || _deviceReading) { return; }
        _deviceReading = true;
        UpdateDevicePresentation();
        StatusText.Text = "Đang đọc thiết bị…";
        try
        {
            var psi = BuildPsi(new[] { "--print-identity" });
            using var process = Process.Start(psi);
            _identityProcess = process;
            // Both streams are read before waiting for exit, so a full output pipe cannot block
            // the child.
            var stdoutTask = process!.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            var identityExit = process.WaitForExitAsync();
            // After 20 seconds the whole process tree is killed and its exit awaited, then a
            // TimeoutException carries the unlock-and-trust hint to the catch.
            if (await Task.WhenAny(identityExit, Task.Delay(TimeSpan.FromSeconds(20))) != identityExit)
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                await identityExit;
                throw new TimeoutException("Quá thời gian đọc thiết bị. Mở khóa iPhone và chọn Tin Cậy.");
            }
            await identityExit;
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            if (process.ExitCode != 0)
            {
                DeviceText.Text = "Không đọc được thiết bị";
                // The last non-blank line of stderr followed by stdout becomes the sub-text.
                // Stdout comes last, so its last line wins when it has one.
                DeviceSubText.Text = (stderr + stdout).Trim().Split('\n').LastOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "Kiểm tra cáp/Trust.";
                ModelText.Text = IosText.Text = SerialText.Text = ImeiText.Text = "—";
                _deviceUdid = ""; ConnectionText.Text = "Chưa kết nối"; SupervisionText.Text = "—";
                ResetDeviceStatus(); StatusText.Text = "Chưa kết nối thiết bị";
                return;
            }
            // Only the last line that starts with '{' is parsed, so earlier log lines from the
            // tool are ignored. Invalid JSON throws into the catch.
            var jsonLine = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault(l => l.TrimStart().StartsWith('{'));
            if (jsonLine is null) { throw new InvalidDataException("Không đọc được JSON thiết bị."); }
            using var doc = JsonDocument.Parse(jsonLine);
            var r = doc.RootElement;
            var product = r.TryGetProperty("ProductType", out var p) ? p.GetString() : "";
            var ios = r.TryGetProperty("ProductVersion", out var v) ? v.GetString() : "";
            var serial = r.TryGetProperty("SerialNumber", out var s) ? s.GetString() : "";
            var udid = r.TryGetProperty("UniqueDeviceID", out var u) ? u.GetString() : "";
            var imei = r.TryGetProperty("IMEI", out var imeiNode) ? imeiNode.GetString() : ""; ImeiText.Text = string.IsNullOrWhiteSpace(imei) ? "—" : imei;
            // A new identity invalidates the ABM session and scan-fallback state kept for the
            // previous device.
            _deviceUdid = udid ?? ""; _abmSessionReady = false; _scanFallback = false;
            DeviceText.Text = $"{product} · iOS {ios}";
            DeviceSubText.Text = $"Serial {serial} · {udid}";
            ModelText.Text = string.IsNullOrWhiteSpace(product) ? "—" : product;
            IosText.Text = string.IsNullOrWhiteSpace(ios) ? "—" : ios;
            SerialText.Text = string.IsNullOrWhiteSpace(serial) ? "—" : serial!;
            // A workflow tied to another serial is cancelled and the window returns home. An empty
            // serial also counts as different.
            if (_workflowSerial.Length > 0 && _workflowSerial != serial)
            {
                _connectOperation = ConnectOperation.None; _workflowSerial = "";
                ShowConnectPage(ConnectPage.Home);
            }
            // A model name from the lookup is used when known; otherwise the raw product type, or
            // a generic label when that is null.
            FriendlyModelText.Text = product is not null && AppleModels.TryGetValue(product, out var m) ? m : product ?? "Thiết bị Apple";
            DeviceArtworkView.ProductType = product ?? "";
            DeviceArtworkView.ModelName = FriendlyModelText.Text;
            // Product types starting with "iPad" get wider, shorter artwork.
            var isTablet = (product ?? "").StartsWith("iPad", StringComparison.OrdinalIgnoreCase);
            DeviceArtworkView.Width = isTablet ? 112 : 70; DeviceArtworkView.Height = isTablet ? 140 : 150;
            // Best effort only; a failed capture keeps the generic artwork.
            _ = CaptureDeviceScreenAsync(_deviceUdid);
            ConnectionText.Text = "USB · đã tin cậy";
            // When IsSupervised is missing, sup is a default element whose kind is Undefined, so
            // the label falls through to "not verified".
            SupervisionText.Text = r.TryGetProperty("IsSupervised", out var sup) && sup.ValueKind == JsonValueKind.True ? "Đã giám sát" : sup.ValueKind == JsonValueKind.False ? "Chưa giám sát" : "Chưa xác minh";
            DeviceGlyph.Text = "✓";
            StatusText.Text = "Đã kết nối thiết bị";
            // Old server status is cleared first, then refreshed for the serial just read.
            ResetDeviceStatus();
            await RefreshDeviceStatusAsync();
        }
        catch (Exception ex)
        {
            // Timeouts, missing or invalid JSON, and process errors all reset the device labels
            // and server status.
            DeviceText.Text = "Không đọc được thiết bị";
            DeviceSubText.Text = ex.Message;
            ModelText.Text = IosText.Text = SerialText.Text = ImeiText.Text = "—"; _deviceUdid = "";
            ConnectionText.Text = "Chưa kết nối"; SupervisionText.Text = "Chưa xác minh";
            StatusText.Text = "Lỗi đọc thiết bị";
            ResetDeviceStatus();
        }
        finally
        {
            // Both flags are cleared before ResumePendingDeviceRefresh runs, so a read it starts
            // is not stopped by the re-entry guard.
            _deviceReading = false;
            _identityProcess = null;
            UpdateDevicePresentation();
            ResumePendingDeviceRefresh();
        }
    }
}
