/*
 * Paints a simplified phone or tablet front in OnRender, scaled to the element's actual width and
 * height. ProductType and ModelName are matched as text to choose the family, the cutout and the
 * home-control style. ScreenImagePath optionally supplies a picture for the screen. All three
 * properties are registered with AffectsRender, so setting any of them redraws. Layers are drawn
 * in this order: chassis, wallpaper, image, glare, cutouts, home control, and the screen rim last.
 */
using System.Windows;
using System.Windows.Media;
using System.IO;
using System.Windows.Media.Imaging;

namespace Mdm.Dock;

/// <summary>
/// Draws a device frame: rounded bezel, a screen with a gradient wallpaper
/// or image, the island/notch/camera cutout for the family and the home
/// button or home indicator.
/// </summary>
public sealed class DeviceArtwork : FrameworkElement
{
    public static readonly DependencyProperty ProductTypeProperty =
        DependencyProperty.Register(nameof(ProductType), typeof(string), typeof(DeviceArtwork),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ModelNameProperty =
        DependencyProperty.Register(nameof(ModelName), typeof(string), typeof(DeviceArtwork),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    // Path of an image painted over the screen area, clipped to its
    // rounded corners.
    public static readonly DependencyProperty ScreenImagePathProperty =
        DependencyProperty.Register(nameof(ScreenImagePath), typeof(string), typeof(DeviceArtwork),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public string ProductType
    {
        get => (string)GetValue(ProductTypeProperty);
        set => SetValue(ProductTypeProperty, value);
    }

    public string ModelName
    {
        get => (string)GetValue(ModelNameProperty);
        set => SetValue(ModelNameProperty, value);
    }

    public string ScreenImagePath
    {
        get => (string)GetValue(ScreenImagePathProperty);
        set => SetValue(ScreenImagePathProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Nothing is drawn below 4 pixels in either dimension, which also covers the zero size
        // before layout.
        if (w < 4 || h < 4) return;

        var product = ProductType ?? "";
        var name = ModelName ?? "";
        // Anything not classed as a tablet is drawn as a phone. The SE test is a case-insensitive
        // substring check on the model name. An SE phone gets neither pill nor notch, since both
        // require !isSe.
        var isPad = product.StartsWith("iPad", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("iPad", StringComparison.OrdinalIgnoreCase);
        var isSe = name.Contains("SE", StringComparison.OrdinalIgnoreCase);
        var isPhone = !isPad;
        var dynamicIsland = isPhone && !isSe && IsDynamicIsland(product, name);
        var notch = isPhone && !isSe && !dynamicIsland;
        // padLegacy marks home-button models: SE names, and tablets whose name lacks Pro, Air and
        // mini.
        var padLegacy = isSe || (isPad && !IsModernPad(name));

        // Outer chassis: graphite slab with a subtle inner highlight.
        var rect = new Rect(0, 0, w, h);
        // Corner radius scales with width: at w = 200, a phone gets 31 and a tablet 17.
        var radius = w * (isPad ? 0.085 : 0.155);
        var chassis = new LinearGradientBrush(
            Color.FromRgb(58, 62, 70), Color.FromRgb(18, 20, 24),
            new Point(0, 0), new Point(1, 1));
        dc.DrawRoundedRectangle(chassis, new Pen(new SolidColorBrush(Color.FromRgb(120, 126, 138)), 1.2), rect, radius, radius);

        // Screen inset: top and bottom match the side bezel except on
        // home-button models.
        var sideInset = w * (isPad ? 0.045 : 0.035);
        // Example for a 200 × 400 phone: side inset 7, screen (7, 7, 186, 386), screen radius
        // max(2, 31 − 6.3) = 24.7.
        var topInset = sideInset;
        var bottomInset = sideInset;
        // Home-button phones get tall bezels: at h = 400, each is 52. The tablet check runs
        // afterwards, so a tablet whose name contains SE gets the 8.5% tablet bezels.
        if (isSe)
        {
            topInset = h * 0.13;
            bottomInset = h * 0.13;
        }
        if (padLegacy && isPad)
        {
            topInset = h * 0.085;
            bottomInset = h * 0.085;
        }
        var screen = new Rect(sideInset, topInset, w - sideInset * 2, h - topInset - bottomInset);
        var screenRadius = Math.Max(2, radius - sideInset * 0.9);

        // Gradient wallpaper, overlaid with the screen image when one is set.
        Brush wallpaper = Wallpaper(isPad, isSe);
        dc.DrawRoundedRectangle(wallpaper, null, screen, screenRadius, screenRadius);

        // The image is clipped to the same rounded screen, and UniformToFill crops rather than
        // letterboxes, so it covers the wallpaper completely.
        var overlayImage = LoadScreenImage();
        if (overlayImage is not null)
        {
            var clip = new RectangleGeometry(screen, screenRadius, screenRadius);
            dc.PushClip(clip);
            var brush = new ImageBrush(overlayImage) { Stretch = Stretch.UniformToFill };
            dc.DrawRectangle(brush, null, screen);
            dc.Pop();
        }

        // A soft radial glare keeps it from looking like a flat decal.
        var glare = new RadialGradientBrush(Color.FromArgb(120, 255, 255, 255), Color.FromArgb(0, 255, 255, 255))
        {
            Center = new Point(0.3, 0.25),
            GradientOrigin = new Point(0.3, 0.25),
            RadiusX = 0.8,
            RadiusY = 0.8,
        };
        dc.DrawRoundedRectangle(glare, null, screen, screenRadius, screenRadius);

        // Front cutouts: Dynamic Island, notch, or the iPad camera dot in
        // the top bezel.
        var topDark = new SolidColorBrush(Color.FromRgb(10, 11, 13));
        // The pill is 34% of the screen width, at least 4 high, sits 0.9 of its own height below
        // the screen top, and is fully rounded.
        if (dynamicIsland)
        {
            var pillW = screen.Width * 0.34;
            var pillH = Math.Max(4, screen.Height * 0.032);
            var pill = new Rect(screen.X + (screen.Width - pillW) / 2, screen.Y + pillH * 0.9, pillW, pillH);
            dc.DrawRoundedRectangle(topDark, null, pill, pillH / 2, pillH / 2);
        }
        else if (notch)
        {
            var notchW = screen.Width * 0.52;
            var notchH = Math.Max(5, screen.Height * 0.045);
            // The notch starts one pixel above the screen, so no line of wallpaper shows between
            // it and the bezel.
            var notchRect = new Rect(screen.X + (screen.Width - notchW) / 2, screen.Y - 1, notchW, notchH);
            dc.DrawRoundedRectangle(topDark, null, notchRect, notchH * 0.45, notchH * 0.45);
            // Speaker slot.
            var speaker = new Rect(notchRect.X + notchRect.Width / 2 - notchW * 0.11, notchRect.Y + notchH * 0.32,
                notchW * 0.22, Math.Max(1.2, notchH * 0.12));
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(40, 44, 52)), null, speaker, 1, 1);
        }
        else if (isPad)
        {
            // Camera dot centred in the top bezel.
            var dot = Math.Max(1.2, w * 0.008);
            // Only tablets reach this branch, because the pill and notch are phone-only. The dot
            // sits in the top bezel, 45% of the top inset above the screen.
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(30, 33, 40)), null,
                new Point(w / 2, screen.Y - topInset * 0.45), dot, dot);
        }

        // Home button ring on home-button models, home indicator bar on
        // the other phones.
        if (padLegacy)
        {
            // The ring is centred in the bottom bezel and relies on the tall bezels set for
            // home-button models. Modern tablets get neither a ring nor a bar.
            var ringR = Math.Max(3, w * 0.035);
            var ringC = new Point(w / 2, h - bottomInset / 2);
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromRgb(90, 96, 108)), 1), ringC, ringR, ringR);
        }
        else if (isPhone)
        {
            var barW = screen.Width * 0.36;
            var barH = Math.Max(1.6, h * 0.006);
            // The bar lies inside the screen, 3.2 bar heights above its bottom, centred across 36%
            // of its width.
            var bar = new Rect(screen.X + (screen.Width - barW) / 2, screen.Bottom - barH * 3.2, barW, barH);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(230, 245, 246, 250)), null, bar, barH / 2, barH / 2);
        }

        // Thin dark rim around the screen.
        dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), 1), screen, screenRadius, screenRadius);
    }

    /// <summary>
    /// Stamp of the file behind _screenImage: the path plus its last write time, so an image
    /// replaced at the same path is reloaded on the next render.
    /// </summary>
    private string _screenImageLoadedFrom = "";

    private ImageSource? LoadScreenImage()
    {
        var path = ScreenImagePath;
        // Blank or missing paths give no overlay. The cached bitmap is reused only while the stamp
        // matches.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        var stamp = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
        if (_screenImage is not null && _screenImageLoadedFrom == stamp) return _screenImage;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the file completely during EndInit, so the file is not held open.
            // IgnoreImageCache keeps WPF from returning an earlier decode of the same URI.
            // Freezing makes the bitmap immutable and usable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.EndInit();
            bitmap.Freeze();
            _screenImage = bitmap;
            _screenImageLoadedFrom = stamp;
            return bitmap;
        }
        catch
        {
            // Any failure, including a relative path rejected by the absolute Uri, gives no
            // overlay. The stamp stays unchanged, so the next render tries again.
            return null;
        }
    }

    private ImageSource? _screenImage;

    /// <summary>
    /// Either source alone is enough: any listed substring in the model name or any listed prefix
    /// on the product type selects the pill cutout.
    /// </summary>
    private static bool IsDynamicIsland(string product, string name) =>
        name.Contains("14 Pro", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("15 Pro", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("16", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("17", StringComparison.OrdinalIgnoreCase) ||
        product.StartsWith("iPhone15,2", StringComparison.OrdinalIgnoreCase) ||
        product.StartsWith("iPhone15,3", StringComparison.OrdinalIgnoreCase) ||
        product.StartsWith("iPhone16", StringComparison.OrdinalIgnoreCase) ||
        product.StartsWith("iPhone17", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tablet names containing Pro, Air or mini count as modern, with no home button.
    /// </summary>
    private static bool IsModernPad(string name) =>
        name.Contains("Pro", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Air", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("mini", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gradients run diagonally from top-left to bottom-right. The tablet test comes first, so a
    /// tablet with SE in its name gets the tablet colours.
    /// </summary>
    private static Brush Wallpaper(bool isPad, bool isSe)
    {
        var g = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
        };
        if (isPad)
        {
            g.GradientStops.Add(new GradientStop(Color.FromRgb(84, 96, 190), 0.0));
            g.GradientStops.Add(new GradientStop(Color.FromRgb(64, 170, 190), 0.5));
            g.GradientStops.Add(new GradientStop(Color.FromRgb(238, 146, 92), 1.0));
        }
        else if (isSe)
        {
            g.GradientStops.Add(new GradientStop(Color.FromRgb(32, 84, 170), 0.0));
            g.GradientStops.Add(new GradientStop(Color.FromRgb(60, 156, 196), 1.0));
        }
        else
        {
            g.GradientStops.Add(new GradientStop(Color.FromRgb(38, 84, 190), 0.0));
            g.GradientStops.Add(new GradientStop(Color.FromRgb(52, 170, 150), 0.55));
            g.GradientStops.Add(new GradientStop(Color.FromRgb(230, 152, 86), 1.0));
        }
        return g;
    }
}
