/*
 * A WPF element that plays a Lottie animation from an embedded JSON resource by drawing each frame
 * with Skia into a WriteableBitmap. A DispatcherTimer only requests repaints, and OnRender seeks
 * the animation to the stopwatch time looped over its duration. Loaded and IsVisibleChanged start
 * or pause the timer and stopwatch, while Unloaded disposes the animation and its resources. If
 * loading throws, a dark rounded bar is drawn instead and loading is not tried again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp;
using SkiaSharp.Skottie;

namespace Mdm.Dock
{
    public sealed class LottieView : FrameworkElement
    {
        /// <summary>
        /// A 40 ms interval gives about 25 repaints per second.
        /// </summary>
        private readonly DispatcherTimer _timer = new(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(40)
        };
        private readonly Stopwatch _elapsed = new();
        private Animation? _animation;
        private SkiaSharp.Resources.DataUriResourceProvider? _resources;
        private WriteableBitmap? _bitmap;
        /// <summary>
        /// Once set, EnsureAnimationLoaded returns at once for the life of this instance, and
        /// Unloaded does not clear it.
        /// </summary>
        private bool _loadFailed;

        public LottieView()
        {
            IsHitTestVisible = false;
            _timer.Tick += (_, _) => InvalidateVisual();
            Loaded += (_, _) => UpdatePlayback();
            IsVisibleChanged += (_, _) => UpdatePlayback();
            Unloaded += (_, _) =>
            {
                _timer.Stop();
                _elapsed.Reset();
                _animation?.Dispose();
                _animation = null;
                _resources?.Dispose();
                _resources = null;
                // Clearing the bitmap makes OnRender allocate a new one if the element is loaded
                // again.
                _bitmap = null;
            };
        }

        private void UpdatePlayback()
        {
            // The stopwatch is stopped, not reset, so playback resumes at the same frame when the
            // element is shown again.
            if (!IsLoaded || !IsVisible)
            {
                _timer.Stop();
                _elapsed.Stop();
                return;
            }

            EnsureAnimationLoaded();
            if (_animation is not null)
            {
                _elapsed.Start();
                _timer.Start();
            }
            InvalidateVisual();
        }

        private void EnsureAnimationLoaded()
        {
            // Both UpdatePlayback and OnRender call this, so the guard keeps it to one successful
            // build or one failed attempt.
            if (_animation is not null || _loadFailed)
            {
                return;
            }

            try
            {
                using var stream = Application.GetResourceStream(
                    new Uri("/Mdm.Connect;component/Assets/EmptyDevice.json", UriKind.Relative)).Stream;
                _resources = new SkiaSharp.Resources.DataUriResourceProvider();
                using var builder = Animation.CreateBuilder();
                builder.SetResourceProvider(_resources);
                _animation = builder.Build(stream)
                    ?? throw new InvalidOperationException("Invalid Lottie animation.");
            }
            catch (Exception ex)
            {
                _loadFailed = true;
                _resources?.Dispose();
                _resources = null;
                Trace.TraceWarning("Connect animation: {0}", ex.Message);
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (ActualWidth < 1 || ActualHeight < 1)
            {
                return;
            }

            EnsureAnimationLoaded();
            if (_animation is null)
            {
                // For example, a 100×120 element gets a bar at x 28, y 12, 44 wide and 80 high.
                var bounds = new Rect(ActualWidth / 2 - 22, 12, 44, ActualHeight - 40);
                drawingContext.DrawRoundedRectangle(
                    new SolidColorBrush(Color.FromRgb(28, 30, 34)),
                    null,
                    bounds,
                    7,
                    7);
                return;
            }

            var dpi = VisualTreeHelper.GetDpi(this);
            // Layout size is scaled by DPI and rounded up, so 100.5 DIPs at 150% becomes 151
            // pixels.
            var pixelWidth = Math.Max(1, (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX));
            var pixelHeight = Math.Max(1, (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY));
            // The bitmap is only reallocated when the pixel size changes, so ordinary frames reuse
            // one buffer.
            if (_bitmap is null ||
                _bitmap.PixelWidth != pixelWidth ||
                _bitmap.PixelHeight != pixelHeight)
            {
                _bitmap = new WriteableBitmap(
                    pixelWidth,
                    pixelHeight,
                    dpi.PixelsPerInchX,
                    dpi.PixelsPerInchY,
                    PixelFormats.Pbgra32,
                    null);
            }

            _bitmap.Lock();
            try
            {
                // Skia draws straight into the locked back buffer, because premultiplied Bgra8888
                // has the same byte layout as Pbgra32.
                using var surface = SKSurface.Create(new SKImageInfo(
                    pixelWidth,
                    pixelHeight,
                    SKColorType.Bgra8888,
                    SKAlphaType.Premul), _bitmap.BackBuffer, _bitmap.BackBufferStride);
                surface.Canvas.Clear(SKColors.Transparent);
                var elapsed = _elapsed.Elapsed.TotalSeconds;
                // The modulo loops playback, so 5.3 s into a 2 s animation seeks to 1.3 s. The
                // 0.001 floor avoids taking a modulo by zero.
                _animation.SeekFrameTime(elapsed % Math.Max(0.001, _animation.Duration.TotalSeconds));
                _animation.Render(surface.Canvas, SKRect.Create(pixelWidth, pixelHeight));
                surface.Canvas.Flush();
                // Marking the whole area dirty makes WPF pick up the new pixels after Unlock.
                _bitmap.AddDirtyRect(new Int32Rect(0, 0, pixelWidth, pixelHeight));
            }
            finally
            {
                _bitmap.Unlock();
            }

            // The image is drawn at RenderSize in DIPs, so a high-DPI bitmap is scaled to fit the
            // layout box.
            drawingContext.DrawImage(_bitmap, new Rect(RenderSize));
        }
    }
}
