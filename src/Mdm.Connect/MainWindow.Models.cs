/*
 * Holds the display models and shared helpers for the main window. The row classes are flat,
 * string-based view models with init-only properties, built once per row and bound from XAML.
 * Boolean flags on the rows are turned into paired Visibility values, so the bindings need no
 * converters. Static brushes give shared colours for navigation, avatars and status badges. The
 * small JSON helpers read optional fields from API responses without throwing. The settings
 * classes and a modal-style progress window finish the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Mdm.Dock;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once, when the type is first used, from an embedded resource. The null-forgiving
    /// operators only silence warnings. If the resource is missing, Deserialize gets a null stream
    /// and the static initializer throws, which makes MainWindow unusable through a
    /// TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, string> AppleModels = JsonSerializer.Deserialize<Dictionary<string, string>>(
        typeof(MainWindow).Assembly.GetManifestResourceStream("Mdm.Dock.apple-models.json")!)!;

    internal sealed class AvailableDeviceRow
    {
        public string Name { get; init; } = "";
        public string Model { get; init; } = "";
        public string Serial { get; init; } = "";
        public string Partner { get; init; } = "";
        public string RegisteredAt { get; init; } = "";
    }

    internal sealed class CustomerRow
    {
        public string Id { get; init; } = "";
        public string FullName { get; init; } = "";
        public string Phone { get; init; } = "";
        public string Cccd { get; init; } = "";
        public string Dob { get; init; } = "";
        public string Address { get; init; } = "";
        public string Occupation { get; init; } = "";
        public string Initials { get; init; } = "";
        /// <summary>
        /// Light gray is the fallback when the code that builds the row assigns no colour.
        /// </summary>
        public Brush AvatarBrush { get; init; } = Brushes.LightGray;
    }

    internal sealed class ScheduleRow
    {
        public string Period { get; init; } = "";
        public string DueDate { get; init; } = "";
        public string Amount { get; init; } = "";
    }

    internal sealed class ContractRow
    {
        public string LineId { get; init; } = "";
        public string ContractNo { get; init; } = "";
        public string Customer { get; init; } = "";
        public string Amount { get; init; } = "";
        public string Term { get; init; } = "";
        public string Documents { get; init; } = "";
        public string Created { get; init; } = "";
    }

    /// <summary>
    /// HasDevice drives two complementary visibilities, so exactly one of the device details and
    /// the add-device action is shown per row. Documents starts at "0" rather than empty, so a row
    /// built without a count still shows a number.
    /// </summary>
    internal sealed class ContractListRow
    {
        public bool HasDevice { get; init; }
        public Visibility DeviceVisibility => HasDevice ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AddDeviceVisibility => HasDevice ? Visibility.Collapsed : Visibility.Visible;
        public bool CanDelete { get; init; }
        public Visibility DeleteVisibility => CanDelete ? Visibility.Visible : Visibility.Collapsed;
        public string LineId { get; init; } = "";
        public string ContractNo { get; init; } = "";
        public string Customer { get; init; } = "";
        public string Amount { get; init; } = "";
        public string Term { get; init; } = "";
        public string DeviceSerial { get; init; } = "";
        public string DeviceModel { get; init; } = "";
        public string Documents { get; init; } = "0";
        public string Created { get; init; } = "";
        public string StatusText { get; init; } = "";
        public Brush StatusBackground { get; init; } = Brushes.Transparent;
        public Brush StatusForeground { get; init; } = Brushes.Black;
    }

    /// <summary>
    /// IsSelected is the only settable property, so a two-way checkbox binding can write it. The
    /// class raises no change notifications, so setting it from code does not refresh a bound
    /// control.
    /// </summary>
    internal sealed class DeviceRow
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Model { get; init; } = "";
        public string Serial { get; init; } = "";
        public string Branch { get; init; } = "";
        public string ContractNo { get; init; } = "";
        public string Customer { get; init; } = "";
        public string Amount { get; init; } = "";
        public string Term { get; init; } = "";
        public bool HasContract { get; init; }
        /// <summary>
        /// Same complementary pattern as ContractListRow: the contract details and the add-contract
        /// action never show together.
        /// </summary>
        public Visibility ContractVisibility => HasContract ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AddContractVisibility => HasContract ? Visibility.Collapsed : Visibility.Visible;
        public string Created { get; init; } = "";
        public string Status { get; init; } = "";
        public bool IsSelected { get; set; }
        public Brush StatusBackground { get; init; } = Brushes.Transparent;
        public Brush StatusForeground { get; init; } = Brushes.Black;
    }

    /// <summary>
    /// ToString returns Label, so a ComboBox with no DisplayMemberPath shows the label, while Value
    /// stays available as the filter key.
    /// </summary>
    private sealed record FilterOption(string Value, string Label)
    {
        public override string ToString() => Label;
    }

    private static readonly Brush NavActiveBackground = FrozenBrush(0xe5, 0xe5, 0xea);
    private static readonly Brush NavActiveForeground = FrozenBrush(0x17, 0x19, 0x1d);
    private static readonly Brush NavIdleForeground = FrozenBrush(0x56, 0x61, 0x71);
    /// <summary>
    /// A fixed palette of six colours for customer avatars.
    /// </summary>
    private static readonly Brush[] AvatarBrushes =
    [
        FrozenBrush(0x00, 0xc8, 0xb3), FrozenBrush(0xff, 0x2d, 0x55), FrozenBrush(0xff, 0x95, 0x00),
        FrozenBrush(0x5a, 0xc8, 0xfa), FrozenBrush(0xaf, 0x52, 0xde), FrozenBrush(0xff, 0xcc, 0x00)
    ];
    /// <summary>
    /// Background and foreground pairs for the enrolled and pending status badges.
    /// </summary>
    private static readonly Brush EnrolledBackground = Frozen(Color.FromRgb(0xe3, 0xf7, 0xe9));
    private static readonly Brush EnrolledForeground = Frozen(Color.FromRgb(0x2e, 0x9e, 0x55));
    private static readonly Brush PendingBackground = Frozen(Color.FromRgb(0xf1, 0xf2, 0xf6));
    private static readonly Brush PendingForeground = Frozen(Color.FromRgb(0x56, 0x61, 0x71));

    /// <summary>
    /// Only a JSON literal true counts. A missing key, the string "true" or the number 1 all give
    /// false.
    /// </summary>
    internal static bool IsTrueProperty(JsonElement node, string key) => node.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Gives null when the key is missing, the value is JSON null, or the value is a non-string
    /// such as the number 5, so callers must handle null.
    /// </summary>
    internal static string? GetStringProperty(JsonElement node, string key) => node.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Only an empty string becomes the em dash. A space-only string passes through unchanged, and
    /// a null argument throws because Length is read.
    /// </summary>
    internal static string DashIfBlankValue(string value) => value.Length > 0 ? value : "—";
    private sealed class CodeEntry
    {
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        public string TenantName { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string TenantSlug { get; set; } = "";
        public string Server { get; set; } = "";
        /// <summary>
        /// Falls back in order: the slug as a subdomain, then TenantName, then Name, then a fixed
        /// placeholder. Whitespace-only values count as blank. For example, slug "" with TenantName
        /// "abc" shows "abc".
        /// </summary>
        public override string ToString() => !string.IsNullOrWhiteSpace(TenantSlug)
            ? $"{TenantSlug}.portal.example"
            : !string.IsNullOrWhiteSpace(TenantName) ? TenantName : !string.IsNullOrWhiteSpace(Name) ? Name : "Tổ chức đã lưu";
    }
    /// <summary>
    /// A fresh instance has the default server address and an empty, non-null Codes list, so
    /// callers can add entries without a null check.
    /// </summary>
    private sealed class AppSettings
    {
        public string Server { get; set; } = "https://portal.example";
        public string Code { get; set; } = "";
        public string TenantName { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string TenantSlug { get; set; } = "";
        public List<CodeEntry> Codes { get; set; } = [];
    }

    private sealed class UpdateProgressWindow : Window
    {
        private readonly TextBlock _message;
        private readonly ProgressBar _bar;
        public UpdateProgressWindow(Window owner, string message)
        {
            Owner = owner;
            Title = "Cập nhật Belvevio Connect";
            Width = 440;
            Height = 165;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.ToolWindow;
            var panel = new StackPanel { Margin = new Thickness(22) };
            _message = new TextBlock { Text = message, Margin = new Thickness(0, 0, 0, 16) };
            // Maximum is 1, so progress is a fraction: 0.5 fills half the bar.
            _bar = new ProgressBar { Height = 14, Minimum = 0, Maximum = 1 };
            panel.Children.Add(_message); panel.Children.Add(_bar); Content = panel;
        }
        /// <summary>
        /// Dispatcher.Invoke runs the update on the window's UI thread and blocks the caller until
        /// it is done, so a background download can call this directly. The bar clamps values
        /// outside 0 to 1.
        /// </summary>
        public void SetProgress(double value, string message) => Dispatcher.Invoke(() => { _bar.Value = value; _message.Text = message; });
    }
}
