/*
 * Shows a message box as a borderless window with a transparent background: a white rounded card
 * with a coloured top stripe, a title, a scrolling body and a right-aligned row of buttons. Every
 * public Show overload goes through ShowCore and fills in an OK button, an information image and,
 * in the shortest form, a fixed title. ShowCore picks an owner and builds the visual tree. It then
 * wires each button to set a shared result and close, blocks in ShowDialog, and returns whatever
 * result was last written.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Mdm.Dock;

public static class AppDialog
{
    /// <summary>
    /// A message box drawn as a borderless window in the app's palette,
    /// centred on its owner.
    /// </summary>
    public static MessageBoxResult Show(string message)
    {
        return ShowCore(null, message, "Belvevio Connect", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static MessageBoxResult Show(string message, string title)
    {
        return ShowCore(null, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// A null owner here lets ShowCore choose one through DefaultOwner.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string message, string title)
    {
        return ShowCore(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static MessageBoxResult Show(string message, string title, MessageBoxButton button, MessageBoxImage image)
    {
        return ShowCore(null, message, title, button, image);
    }

    public static MessageBoxResult Show(Window owner, string message, string title, MessageBoxButton button, MessageBoxImage image)
    {
        return ShowCore(owner, message, title, button, image);
    }

    private static MessageBoxResult ShowCore(Window? owner, string message, string title, MessageBoxButton button, MessageBoxImage image)
    {
        // The owner is looked up before the dialog exists, so the dialog is never its own
        // candidate. When no owner is found, the window centres on the screen instead.
        owner ??= DefaultOwner();

        // No window style plus transparency removes the system chrome, so only the rounded card
        // and its shadow show. Height follows the content while width stays at 480.
        var dialog = new Window
        {
            Title = title,
            Owner = owner,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.Height,
            Width = 480,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
        };
        // Error maps to red and Warning to amber. Every other image, including Question and None,
        // gets the blue used for the stripe and the primary button.
        var accent = image switch
        {
            MessageBoxImage.Error => Color.FromRgb(188, 38, 54),
            MessageBoxImage.Warning => Color.FromRgb(214, 149, 25),
            _ => Color.FromRgb(23, 71, 255),
        };

        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(23, 25, 29)),
            TextWrapping = TextWrapping.Wrap,
        };
        var bodyText = new TextBlock
        {
            Text = message,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(61, 70, 85)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // Scroll instead of growing: a server/message can be several lines
        // long and must never be clipped.
        var bodyScroll = new ScrollViewer
        {
            Content = bodyText,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 430,
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0),
        };
        var cancelable = button is MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel;
        // This is the value returned when the window closes without a button press: Cancel when a
        // cancel button exists, No for YesNo, otherwise OK. Example: a YesNo dialog closed with
        // Escape returns No.
        var dismissed = cancelable ? MessageBoxResult.Cancel : button == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.OK;
        // The click handlers capture result and overwrite it before closing. ShowDialog returns
        // only after the close, so the value returned is the last one written.
        var result = dismissed;
        // Cancel is added first, so it sits leftmost in the right-aligned row and the primary
        // button stays at the right edge.
        if (cancelable)
        {
            var cancel = CreateButton("Huỷ", false, accent);
            cancel.Margin = new Thickness(0, 0, 10, 0);
            cancel.Click += (_, _) => { result = MessageBoxResult.Cancel; dialog.Close(); };
            buttons.Children.Add(cancel);
        }
        // YesNoCancel passes both tests, so it shows three buttons in the order Cancel, No, Yes.
        if (button is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel)
        {
            var no = CreateButton("Không", false, accent);
            no.Click += (_, _) => { result = MessageBoxResult.No; dialog.Close(); };
            buttons.Children.Add(no);
            var yes = CreateButton("Đồng ý", true, accent);
            yes.Margin = new Thickness(10, 0, 0, 0);
            yes.Click += (_, _) => { result = MessageBoxResult.Yes; dialog.Close(); };
            buttons.Children.Add(yes);
        }
        else
        {
            // For OKCancel the primary button reuses the Yes label; a plain OK dialog gets the
            // close label.
            var ok = CreateButton(cancelable ? "Đồng ý" : "Đóng", true, accent);
            ok.Click += (_, _) => { result = MessageBoxResult.OK; dialog.Close(); };
            buttons.Children.Add(ok);
        }

        var layout = new StackPanel();
        layout.Children.Add(titleText);
        layout.Children.Add(bodyScroll);
        layout.Children.Add(buttons);
        var surface = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(26, 22, 26, 20),
            Effect = new DropShadowEffect
            {
                BlurRadius = 30,
                ShadowDepth = 4,
                Opacity = 0.22,
                Color = Colors.Black,
            },
            Child = layout,
        };
        dialog.Content = surface;
        // The negative margins cancel the card padding on the left, top and right (26, 22, 26), so
        // the 4-pixel stripe runs edge to edge. Its 14-pixel top corners match the card radius,
        // and 16 pixels separate it from the title.
        var stripe = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(14, 14, 0, 0),
            Background = new SolidColorBrush(accent),
            Margin = new Thickness(-26, -22, -26, 16),
        };
        // Inserting at index 0 places the stripe above the title, which was added first.
        layout.Children.Insert(0, stripe);

        // Escape closes with the same value as an unanswered close.
        dialog.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape)
            {
                result = dismissed;
                dialog.Close();
            }
        };
        dialog.ShowDialog();
        return result;
    }

    /// <summary>
    /// Returns null when no Application is running or no window is both visible and loaded. The
    /// order of preference is the active window, then the main window if it is visible and loaded,
    /// then the last candidate in the application's window list.
    /// </summary>
    private static Window? DefaultOwner()
    {
        var app = Application.Current;
        if (app is null) return null;

        var candidates = app.Windows.OfType<Window>()
            .Where(w => w.IsVisible && w.IsLoaded)
            .ToList();

        var active = candidates.FirstOrDefault(w => w.IsActive);
        if (active is not null) return active;

        if (app.MainWindow is { IsVisible: true, IsLoaded: true } main)
            return main;

        return candidates.LastOrDefault();
    }

    private static Button CreateButton(string text, bool primary, Color accent)
    {
        // If the resource is missing, Style stays null and the button keeps the default look.
        var style = Application.Current?.TryFindResource(primary ? "PrimaryButton" : "LinkButton") as Style;
        var button = new Button
        {
            Content = text,
            MinWidth = primary ? 112 : 90,
            Height = 38,
            Style = style,
            Cursor = Cursors.Hand,
        };
        // These are local values, so the accent background, white text and zero border override
        // whatever the found style sets.
        if (primary)
        {
            button.Background = new SolidColorBrush(accent);
            button.Foreground = Brushes.White;
            button.BorderThickness = new Thickness(0);
        }
        return button;
    }
}
