/*
 * Stand-in for the package SkiaSharp.Views.Maui.Controls, which is not served here.
 * Only the members SessionCanvas uses. SKCanvasView raises PaintSurface with a real SKSurface of
 * its CanvasSize (the phone screen) on InvalidateSurface; the host (stubs/PhoneHost, tests)
 * delivers touches with SendTouch and reads the last drawn surface with Snapshot.
 */
using Microsoft.Maui.Controls;
using SkiaSharp.Views.Maui;

namespace SkiaSharp.Views.Maui
{
    public enum SKTouchAction
    {
        Entered,
        Pressed,
        Moved,
        Released,
        Cancelled,
        Exited
    }

    public sealed class SKTouchEventArgs : EventArgs
    {
        public SKTouchEventArgs(long id, SKTouchAction type, SKPoint location)
        {
            Id = id;
            ActionType = type;
            Location = location;
        }

        public long Id { get; }
        public SKTouchAction ActionType { get; }
        public SKPoint Location { get; }
        public bool Handled { get; set; }
    }

    public sealed class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }
}

namespace SkiaSharp.Views.Maui.Controls
{
    public class SKCanvasView : View
    {
        private readonly object _gate = new();
        private SKImage? _last;

        public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;
        public event EventHandler<SKTouchEventArgs>? Touch;

        public bool EnableTouchEvents { get; set; }
        public bool IgnorePixelScaling { get; set; }

        /// <summary>Surface size in pixels: the phone screen's 1080×1920.</summary>
        public SKSize CanvasSize { get; } = new(1080, 1920);

        public void InvalidateSurface()
        {
            var info = new SKImageInfo((int)CanvasSize.Width, (int)CanvasSize.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using SKSurface surface = SKSurface.Create(info);
            PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
            SKImage image = surface.Snapshot();
            lock (_gate)
            {
                _last?.Dispose();
                _last = image;
            }
        }


        /// <summary>Host side: a touch, delivered only while touch events are enabled.</summary>
        public void SendTouch(SKTouchEventArgs e)
        {
            if (EnableTouchEvents)
                Touch?.Invoke(this, e);
        }

        /// <summary>Host side: the last drawn surface encoded as PNG, or null before the first paint.</summary>
        public byte[]? Snapshot()
        {
            lock (_gate)
                return _last?.Encode(SKEncodedImageFormat.Png, 100)?.ToArray();
        }
    }
}
