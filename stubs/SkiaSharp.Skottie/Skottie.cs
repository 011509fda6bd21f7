// Stand-in for the SkiaSharp.Skottie and SkiaSharp.Resources packages, which are not served here.
// It holds only the members LottieView calls: Build reads a Lottie document's frame rate and
// in/out points for Duration; Render draws nothing (no Lottie renderer is rebuilt).
using System.Text.Json;

namespace SkiaSharp.Resources
{
    public sealed class DataUriResourceProvider : IDisposable
    {
        public void Dispose() { }
    }
}

namespace SkiaSharp.Skottie
{
    using SkiaSharp.Resources;

    public sealed class Animation : IDisposable
    {
        private Animation(TimeSpan duration) => Duration = duration;

        public TimeSpan Duration { get; }

        public static AnimationBuilder CreateBuilder() => new();

        internal static Animation? Read(Stream stream)
        {
            try
            {
                using var document = JsonDocument.Parse(stream);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("fr", out var rate) || rate.ValueKind != JsonValueKind.Number
                    || !root.TryGetProperty("ip", out var inPoint) || inPoint.ValueKind != JsonValueKind.Number
                    || !root.TryGetProperty("op", out var outPoint) || outPoint.ValueKind != JsonValueKind.Number
                    || rate.GetDouble() <= 0)
                {
                    return null;
                }
                return new Animation(TimeSpan.FromSeconds((outPoint.GetDouble() - inPoint.GetDouble()) / rate.GetDouble()));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public void SeekFrameTime(double seconds) { }

        public void Render(SKCanvas canvas, SKRect destination) { }

        public void Dispose() { }
    }

    public sealed class AnimationBuilder : IDisposable
    {
        public AnimationBuilder SetResourceProvider(DataUriResourceProvider provider) => this;

        public Animation? Build(Stream stream) => Animation.Read(stream);

        public void Dispose() { }
    }
}
