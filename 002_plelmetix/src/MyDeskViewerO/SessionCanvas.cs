/*
 * Shows the remote screen in a SkiaSharp canvas, backed by one retained BGRA bitmap. Full images,
 * raw buffers and tiles write into that bitmap under _lock. Painting copies it to the surface,
 * scaled to fit, then multiplied by zoom and shifted by pan. Each paint records the fit scale, the
 * surface size and the drawn top-left corner, and touch mapping, cursor following and pan clamping
 * read those values afterwards. A touch either pans the zoomed view, drives a two-finger pinch, or
 * is forwarded as normalized coordinates with long-press detection. Changes to zoom and pan mode
 * are reported through ZoomChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace pl.elmetix.MyDeskViewerO;

public enum CanvasTouchKind
{
    Pressed = 0,
    Moved = 1,
    Released = 2,
    Cancelled = 3
}

/// <summary>
/// A View that displays the remote screen with zoom/pan, renders incoming screen frames
/// (full frames or tiles blitted into the retained frame) with SkiaSharp,
/// and forwards touch events as normalized 0..1 coordinates through OnTouch.
/// </summary>
public sealed partial class SessionCanvas : ContentView
{
    readonly SKCanvasView _view;
    /// <summary>
    /// Guards _frame, _w, _h and the values recorded by painting. Paint holds it while drawing, so
    /// writers on other threads cannot swap or resize the bitmap in the middle of a paint.
    /// </summary>
    readonly Lock _lock = new();
    /// <summary>
    /// Surface positions of the fingers currently down, keyed by pointer id. Its count decides
    /// whether a pinch starts and whether a pending long press may fire.
    /// </summary>
    readonly Dictionary<long, SKPoint> _touches = new();
    SKBitmap? _frame;
    int _w, _h;
    const int MaxFrameDimension = 16384;
    /// <summary>
    /// 16384 × 16384 × 4 bytes = 1,073,741,824 bytes of BGRA pixels.
    /// </summary>
    const long MaxFrameBytes = (long)MaxFrameDimension * MaxFrameDimension * 4L;

    const float ZoomMin = 1f, ZoomMax = 6f;

    /// <summary>
    /// An exponent below 1 softens pinch zoom. Spreading the fingers to twice their starting
    /// distance multiplies zoom by 2^0.85 ≈ 1.80.
    /// </summary>
    const float PinchPower = 0.85f;
    /// <summary>
    /// Values recorded by the last paint: the fit scale, the drawn left/top and the surface size in
    /// pixels. Resizing the frame resets _lastScale to 1 until the next paint.
    /// </summary>
    float _lastScale = 1f, _lastLeft, _lastTop;
    int _lastInfoW, _lastInfoH;
    public float ZoomFactor => _zoom;
    /// <summary>
    /// _zoom multiplies the fit scale. The pan values are the offset of the image centre from the
    /// surface centre, in surface pixels.
    /// </summary>
    float _zoom = 1f, _panXpx, _panYpx;
    bool _zoomInitialized;
    /// <summary>
    /// Set when a second finger lands and cleared only once every finger has lifted, so no remote
    /// touches are sent in between.
    /// </summary>
    bool _suppressRemoteTouch;
    bool _pinchInProgress;
    float _pinchStartDist;
    float _pinchStartZoom;
    SKPoint _pinchStartCenter;
    float _pinchStartPanX;
    float _pinchStartPanY;
    bool _keyboardViewportActive;
    float _bottomInsetPx;

    /// <summary>
    /// Setting goes through SetPanMode, so enabling pan mode only takes effect while zoom is above
    /// 1.05.
    /// </summary>
    public bool PanMode { get => _panMode; set => SetPanMode(value); }
    bool _panMode;
    /// <summary>
    /// -1 means no finger currently owns the pan drag.
    /// </summary>
    long _panPointerId = -1;
    SKPoint _panLastPoint;

    public event Action<float, float, CanvasTouchKind>? OnTouch;
    public event Action<float, bool>? ZoomChanged;

    public SessionCanvas()
    {
        _view = new SKCanvasView { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
        _view.PaintSurface += View_PaintSurface;
        // SkiaSharp raises Touch only when touch events are enabled.
        _view.EnableTouchEvents = true;
        _view.Touch += View_Touch;
        Content = _view;
        BackgroundColor = Colors.Black;
    }

    void RequestSurfaceInvalidation()
    {
        // Keeping pixel scaling on makes the canvas size physical pixels. Touch locations and
        // _bottomInsetPx use the same unit. Failures during invalidation are swallowed.
        var run = () => { try { _view.IgnorePixelScaling = false; _view.InvalidateSurface(); } catch { } };
        if (MainThread.IsMainThread) run();
        else MainThread.BeginInvokeOnMainThread(run);
    }

    /// <summary>
    /// Called when the OS returns the phone to the foreground.
    /// Requests a repaint of the retained frame.
    /// </summary>
    public void InvalidateAfterResume() => RequestSurfaceInvalidation();

    public void EnsureFrame(int w, int h)
    {
        // Sizes are checked before taking the lock, and invalid sizes throw without touching the
        // current frame.
        if (w < 1 || h < 1)
            throw new InvalidOperationException("Invalid screen size: " + w + "x" + h);
        if (w > MaxFrameDimension || h > MaxFrameDimension || (long)w * h * 4L > MaxFrameBytes)
            throw new InvalidOperationException("Screen too large: " + w + "x" + h);
        lock (_lock)
        {
            // A new bitmap is allocated only when the size changes. A same-size call keeps the
            // existing pixels.
            if (_frame == null || _w != w || _h != h)
            {
                _frame?.Dispose();
                _frame = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
                _w = w; _h = h;
                _lastScale = 1f;
            }
        }
    }

    /// <summary>
    /// Decodes on the main thread, then draws at 0,0 over black so parts the image does not cover
    /// are not left showing the old frame. An undecodable or too large image is dropped; the frame
    /// keeps its previous pixels.
    /// </summary>
    public void SetImageFrame(byte[] imageBytes)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            SKBitmap? decoded = null, converted = null;
            try
            {
                decoded = SKBitmap.Decode(imageBytes);
                if (decoded == null)
                    throw new InvalidOperationException("Image frame could not be decoded");
                // A decoded bitmap that is already premultiplied BGRA is used as is. Anything else
                // is copied to BGRA first.
                converted = decoded.ColorType == SKColorType.Bgra8888 && decoded.AlphaType == SKAlphaType.Premul
                    ? decoded
                    : decoded.Copy(SKColorType.Bgra8888) ?? throw new InvalidOperationException("Image format conversion failed");
                // A too-large image makes EnsureFrame throw InvalidOperationException, which the
                // catch below swallows.
                EnsureFrame(converted.Width, converted.Height);
                lock (_lock)
                {
                    using var canvas = new SKCanvas(_frame!);
                    canvas.Clear(SKColors.Black);
                    canvas.DrawBitmap(converted, 0, 0);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException) { }
            finally
            {
                // The copy is disposed only when it is a separate bitmap, so the same bitmap is
                // never disposed twice.
                if (!ReferenceEquals(decoded, converted)) converted?.Dispose();
                decoded?.Dispose();
                // The surface is repainted even after a failure.
                _view.InvalidateSurface();
            }
        });
    }

    public void SetRawBgraFrame(int w, int h, byte[] bgra)
    {
        EnsureFrame(w, h);
        lock (_lock)
        {
            // Copies whichever is smaller, the buffer or the frame. For a 100×50 frame (20,000
            // bytes), a 12,000-byte buffer fills the first 12,000 bytes and the rest keeps its old
            // pixels. A null buffer copies nothing.
            int count = Math.Min(bgra?.Length ?? 0, _frame!.ByteCount);
            if (count > 0)
                Marshal.Copy(bgra!, 0, _frame.GetPixels(), count);
        }
        _view.InvalidateSurface();
    }

    /// <summary>
    /// Here w and h are the full screen size, not the tile size. The frame is resized to w×h if
    /// needed, and the decoded tile is drawn at x,y. An empty payload returns before any checks.
    /// </summary>
    public void BlitTile(int x, int y, int w, int h, byte[] imageBytes)
    {
        if (imageBytes.Length == 0) return;
        if (w < 1 || h < 1)
            throw new InvalidOperationException("Invalid screen size: " + w + "x" + h);
        if (w > MaxFrameDimension || h > MaxFrameDimension || (long)w * h * 4L > MaxFrameBytes)
            throw new InvalidOperationException("Screen too large: " + w + "x" + h);
        MainThread.BeginInvokeOnMainThread(() =>
        {
            SKBitmap? tile;
            // An undecodable tile only triggers a repaint and leaves the frame unchanged.
            try { tile = SKBitmap.Decode(imageBytes); } catch (ArgumentException) { tile = null; }
            if (tile == null) { _view.InvalidateSurface(); return; }
            lock (_lock)
            {
                if (_frame == null || _w != w || _h != h)
                {
                    _frame?.Dispose();
                    _frame = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
                    _w = w; _h = h;
                    _lastScale = 1f;
                }
                using (var canvas = new SKCanvas(_frame))
                    canvas.DrawBitmap(tile, x, y);
            }
            tile.Dispose();
            _view.InvalidateSurface();
        });
    }

    public void FollowRemoteCursor(int rx, int ry, int remoteW, int remoteH)
    {
        float lastScale;
        int lastW, lastH, lastInfoW, lastInfoH;
        lock (_lock)
        {
            if (_frame == null || _w <= 0 || _h <= 0) return;
            lastScale = _lastScale;
            lastW = _w;
            lastH = _h;
            lastInfoW = _lastInfoW;
            lastInfoH = _lastInfoH;
        }
        if (lastScale <= 0 || lastInfoW <= 0 || lastInfoH <= 0) return;

        // Repeats the paint geometry to find where remote pixel rx,ry appears on the surface.
        float effScale = lastScale * _zoom;
        float dispW = lastW * effScale;
        float dispH = lastH * effScale;
        float cx = lastInfoW / 2f + _panXpx;
        float cy = lastInfoH / 2f + _panYpx;
        float left = cx - dispW / 2f;
        float top = cy - dispH / 2f;
        float sx = left + rx * lastScale * _zoom;
        float sy = top + ry * lastScale * _zoom;

        float midX = lastInfoW / 2f;
        float midY = (lastInfoH - _bottomInsetPx) / 2f;
        // While zoomed, the view recentres when the cursor leaves the central band, which runs
        // from 27.5% to 72.5% of the width, and the same share of the height above the keyboard.
        // On a 1000-pixel-wide surface, a cursor drawn at x 800 triggers recentring.
        if (_zoom > 1.05f && (sx < midX - midX * 0.45f || sx > midX + midX * 0.45f
                              || sy < midY - midY * 0.45f || sy > midY + midY * 0.45f))
        {
            // Puts the cursor at the surface centre. With remoteW 2000, rx 1500, scale 0.5 and
            // zoom 2, pan X becomes -(1500 - 1000) × 0.5 × 2 = -500, before clamping.
            _panXpx = -(rx - remoteW / 2f) * lastScale * _zoom;
            _panYpx = -(ry - remoteH / 2f) * lastScale * _zoom;
            ClampPan();
        }
        RequestSurfaceInvalidation();
    }

    public void ClearFrame()
    {
        // With no frame, paint clears to black and touches are ignored. Unlike ResetZoom, this
        // raises no ZoomChanged.
        lock (_lock) { try { _frame?.Dispose(); } catch { } _frame = null; _w = _h = 0; }
        _zoom = 1f; _panXpx = _panYpx = 0;
        _panMode = false; _panPointerId = -1;
        RequestSurfaceInvalidation();
    }

    public void ResetZoom()
    {
        _zoom = 1f; _panXpx = _panYpx = 0;
        _panMode = false; _panPointerId = -1;
        ZoomChanged?.Invoke(_zoom, PanMode);
        RequestSurfaceInvalidation();
    }

    public void ZoomBy(float factor)
    {
        float newZoom = Math.Clamp(_zoom * factor, ZoomMin, ZoomMax);
        // A result within 0.01 of 1 snaps back to fit. For example, 1.25 × 0.8 = 1.0 resets zoom
        // and pan.
        if (Math.Abs(newZoom - 1f) < 0.01f)
            ResetZoom();
        else if (_panMode || newZoom > 1.05f)
        {
            _zoom = newZoom;
            _panMode = true;
            ClampPan();
            ZoomChanged?.Invoke(_zoom, PanMode);
            RequestSurfaceInvalidation();
        }
        else
            ResetZoom();
    }

    public void SetPanMode(bool enabled)
    {
        _panMode = enabled && _zoom > 1.05f;
        _panPointerId = -1;
        ZoomChanged?.Invoke(_zoom, PanMode);
        RequestSurfaceInvalidation();
    }

    public void SetKeyboardViewport(bool active, double bottomInsetDip)
    {
        // Converts the keyboard inset from device-independent units to pixels using the display
        // density, or 1 when the density is not positive.
        float insetPx = active
            ? Math.Max(0f, (float)bottomInsetDip * (float)(DeviceDisplay.MainDisplayInfo.Density > 0 ? DeviceDisplay.MainDisplayInfo.Density : 1.0))
            : 0f;
        bool changed = _keyboardViewportActive != active || Math.Abs(_bottomInsetPx - insetPx) >= 1f;
        _keyboardViewportActive = active;
        _bottomInsetPx = insetPx;
        // Finger tracking, pinch and pan ownership are reset even when nothing changed, because
        // the layout may have moved under the fingers.
        _touches.Clear();
        _pinchInProgress = false;
        _panPointerId = -1;
        // Pan is clamped and the view repainted only when the active flag flips or the inset moves
        // by at least one pixel.
        if (!changed)
            return;
        try { ClampPan(); } catch { }
        RequestSurfaceInvalidation();
    }

    void View_Touch(object? sender, SKTouchEventArgs e)
    {
        float infoW = (float)_view.CanvasSize.Width, infoH = (float)_view.CanvasSize.Height;
        int w, h;
        float lastScale, effScale, centerX, centerY, left, top;
        lock (_lock)
        {
            if (_frame == null || _w <= 0 || _h <= 0) return;
            w = _w; h = _h;
            lastScale = _lastScale;
            effScale = lastScale * _zoom;
            float dispW = w * effScale, dispH = h * effScale;
            centerX = infoW / 2f + _panXpx;
            centerY = infoH / 2f + _panYpx;
            left = centerX - dispW / 2f;
            top = centerY - dispH / 2f;
            _lastLeft = left;
            _lastTop = top;
        }
        // Maps the touch to 0..1 within the image. For a 1000-pixel-wide frame at scale 0.5, zoom
        // 2 and left -200, a touch at x 300 gives (300 + 200) / 0.5 / 2 / 1000 = 0.5. Clamping
        // pins touches outside the image to its edge.
        float nx = (e.Location.X - _lastLeft) / lastScale / _zoom / w;
        float ny = (e.Location.Y - _lastTop) / lastScale / _zoom / h;
        nx = Math.Clamp(nx, 0f, 1f);
        ny = Math.Clamp(ny, 0f, 1f);

        // In pan mode, only the first finger drags the view and nothing is forwarded to the remote
        // side. Other fingers are ignored until that one lifts.
        if (_panMode && _zoom > 1.05f)
        {
            switch (e.ActionType)
            {
                case SKTouchAction.Entered:
                case SKTouchAction.Pressed:
                    if (_panPointerId < 0)
                    {
                        _panPointerId = e.Id;
                        _panLastPoint = e.Location;
                    }
                    break;
                case SKTouchAction.Moved:
                    if (_panPointerId == e.Id)
                    {
                        _panXpx += e.Location.X - _panLastPoint.X;
                        _panYpx += e.Location.Y - _panLastPoint.Y;
                        _panLastPoint = e.Location;
                        ClampPan();
                    }
                    break;
                case SKTouchAction.Released:
                case SKTouchAction.Exited:
                    if (_panPointerId == e.Id)
                        _panPointerId = -1;
                    break;
            }
            RequestSurfaceInvalidation();
            return;
        }

        // A single finger reports Pressed, Moved and Released, and a press held still for
        // LongPressMilliseconds raises LongPressHandler. Once a second finger lands, forwarding
        // stays off until every finger has lifted.
        switch (e.ActionType)
        {
            case SKTouchAction.Entered:
            case SKTouchAction.Pressed:
                _touches[e.Id] = e.Location;
                // A second finger cancels any pending long press, starts a pinch, and silences
                // forwarding until all fingers are up.
                if (_touches.Count >= 2)
                {
                    _longPressId++;
                    StartPinch();
                    _suppressRemoteTouch = true;
                    e.Handled = true;
                }
                else if (!_suppressRemoteTouch)
                {
                    OnTouch?.Invoke(nx, ny, CanvasTouchKind.Pressed);
                    // Remote pixel coordinates are capped at w-1 and h-1, because nx = 1 would
                    // otherwise give w.
                    StartLongPress(e.Location, Math.Min((int)(nx * w), w - 1), Math.Min((int)(ny * h), h - 1));
                    e.Handled = true;
                }
                break;
            case SKTouchAction.Moved:
                if (_pinchInProgress && _touches.Count >= 2)
                {
                    UpdatePinch();
                    e.Handled = true;
                }
                else if (_suppressRemoteTouch)
                {
                    e.Handled = true;
                }
                else
                {
                    _touches[e.Id] = e.Location;
                    // Moving more than LongPressSlopPixels from the press point cancels the
                    // pending long press.
                    if (SKPoint.Distance(e.Location, _longPressAt) > LongPressSlopPixels)
                        _longPressId++;
                    OnTouch?.Invoke(nx, ny, CanvasTouchKind.Moved);
                    e.Handled = true;
                }
                break;
            case SKTouchAction.Released:
                _touches.Remove(e.Id);
                if (_pinchInProgress)
                {
                    if (_touches.Count < 2)
                        EndPinch();
                    e.Handled = true;
                }
                else if (_suppressRemoteTouch)
                {
                    if (_touches.Count == 0)
                        _suppressRemoteTouch = false;
                    e.Handled = true;
                }
                else
                {
                    // After a long press the release is a cancel, so it is no left click too.
                    OnTouch?.Invoke(nx, ny, _longPressFired ? CanvasTouchKind.Cancelled : CanvasTouchKind.Released);
                    e.Handled = true;
                }
                // Any release invalidates the pending long-press timer.
                _longPressId++;
                break;
            case SKTouchAction.Cancelled:
            case SKTouchAction.Exited:
                _touches.Remove(e.Id);
                _longPressId++;
                if (_pinchInProgress)
                {
                    if (_touches.Count < 2)
                        EndPinch();
                }
                else if (_suppressRemoteTouch)
                {
                    if (_touches.Count == 0)
                        _suppressRemoteTouch = false;
                }
                else
                {
                    OnTouch?.Invoke(nx, ny, CanvasTouchKind.Cancelled);
                }
                break;
        }
    }

    void View_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        // The lock keeps a raw copy or a clear on another thread from changing the frame mid-paint.
        lock (_lock)
        {
            var snapshot = _frame;
            if (snapshot == null) { e.Surface.Canvas.Clear(SKColors.Black); return; }
            PaintFrame(e, snapshot);
        }
    }

    void PaintFrame(SKPaintSurfaceEventArgs e, SKBitmap snapshot)
    {
        var canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Black);

        // Fit scale is the smaller of the two axis ratios. A 1920×1080 frame on a 1080×2000
        // surface gives min(0.5625, 1.85) = 0.5625, so it draws at 1080×607.5, centred with top
        // 696.25 at zoom 1 and no pan.
        float scale = Math.Min(e.Info.Width / (float)snapshot.Width, e.Info.Height / (float)snapshot.Height);
        _lastScale = scale;
        _lastInfoW = e.Info.Width;
        _lastInfoH = e.Info.Height;

        float effScale = scale * _zoom;
        float dispW = snapshot.Width * effScale, dispH = snapshot.Height * effScale;
        float centerX = e.Info.Width / 2f + _panXpx;
        float centerY = e.Info.Height / 2f + _panYpx;
        float left = centerX - dispW / 2f, top = centerY - dispH / 2f;
        _lastLeft = left;
        _lastTop = top;

        canvas.Save();
        // Translate and scale together let the bitmap be drawn in its own pixel coordinates. The
        // clip keeps the drawing inside the surface.
        canvas.ClipRect(new SKRect(0, 0, e.Info.Width, e.Info.Height));
        canvas.Translate(left, top);
        canvas.Scale(effScale);
        canvas.DrawBitmap(snapshot, 0, 0);
        canvas.Restore();

        // Listeners get the initial zoom once, on the first paint that has a frame.
        if (!_zoomInitialized) { _zoomInitialized = true; ZoomChanged?.Invoke(_zoom, PanMode); }
    }

    /// <summary>
    /// Each assignment adds another subscriber; an earlier handler is not replaced.
    /// </summary>
    public Action<float, float, CanvasTouchKind> TouchHandler { set => OnTouch += value; }
    public Action<float, bool> ZoomChangedHandler { set => ZoomChanged += value; }
    /// <summary>Called with the remote position of a press held still for LongPressMilliseconds.</summary>
    public Action<int, int>? LongPressHandler { get; set; }
    public int LongPressMilliseconds { get; set; } = 650;
    /// <summary>
    /// Measured in surface pixels from the press point.
    /// </summary>
    const float LongPressSlopPixels = 18f;
    /// <summary>
    /// Generation counter. Every press, release, cancel, second finger or move beyond the slop
    /// increments it, so a pending timer sees a different id and does nothing.
    /// </summary>
    int _longPressId;
    /// <summary>
    /// Set by the timer when it fires. The release that follows is then forwarded as Cancelled.
    /// </summary>
    bool _longPressFired;
    SKPoint _longPressAt;

    public float DisplayZoom => _zoom;
    public bool IsAtFit => Math.Abs(_zoom - 1f) < 0.01f && _panXpx == 0 && _panYpx == 0;

    public void FitDisplay() => ResetZoom();

    /// <summary>
    /// The zoom steps 1.25 and 0.8 are reciprocals, so one step in and one step out return to the
    /// same zoom unless a limit clipped the first step.
    /// </summary>
    public void ZoomInCentered() => ZoomBy(1.25f);

    public void ZoomOutCentered() => ZoomBy(0.8f);

    void StartLongPress(SKPoint at, int remoteX, int remoteY)
    {
        int id = ++_longPressId;
        _longPressFired = false;
        _longPressAt = at;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(LongPressMilliseconds), () =>
        {
            // Fires only when no newer touch event invalidated this press and exactly one finger
            // is still down. The handler gets the remote position computed at press time.
            if (id != _longPressId || _touches.Count != 1) return;
            _longPressFired = true;
            LongPressHandler?.Invoke(remoteX, remoteY);
        });
    }

    /// <summary>Keeps the zoomed frame covering the surface: pan is at most half the overhang.</summary>
    void ClampPan()
    {
        // Overhang is measured against the surface height above the keyboard. With a drawn width
        // of 2000 on a 1000-pixel surface, pan X is limited to ±500.
        float dispW = _w * _lastScale * _zoom, dispH = _h * _lastScale * _zoom;
        float maxX = Math.Max(0f, (dispW - _lastInfoW) / 2f);
        float maxY = Math.Max(0f, (dispH - (_lastInfoH - _bottomInsetPx)) / 2f);
        _panXpx = Math.Clamp(_panXpx, -maxX, maxX);
        // Upward pan may go an extra half inset so the image bottom can rise above the keyboard.
        // With drawn height 3000, surface 2000 and inset 800, maxY is 900 and the range is -1300
        // to 900.
        _panYpx = Math.Clamp(_panYpx, -maxY - _bottomInsetPx / 2f, maxY);
    }

    (float Distance, SKPoint Center) Fingers()
    {
        // Reads the first two tracked fingers. Callers only reach this with at least two entries.
        using var points = _touches.Values.Take(2).GetEnumerator();
        points.MoveNext(); SKPoint a = points.Current;
        points.MoveNext(); SKPoint b = points.Current;
        return (SKPoint.Distance(a, b), new SKPoint((a.X + b.X) / 2f, (a.Y + b.Y) / 2f));
    }

    void StartPinch()
    {
        (_pinchStartDist, _pinchStartCenter) = Fingers();
        _pinchStartZoom = _zoom;
        _pinchStartPanX = _panXpx;
        _pinchStartPanY = _panYpx;
        // Two fingers at the same point start no pinch, but forwarding stays suppressed anyway.
        _pinchInProgress = _pinchStartDist > 0;
    }

    /// <summary>Zoom follows the finger spread (softened by PinchPower); the view follows their centre.</summary>
    void UpdatePinch()
    {
        (float dist, SKPoint center) = Fingers();
        if (_pinchStartDist <= 0) return;
        // Zoom is computed from the start of the pinch, not from the previous move. So spreading
        // from 200 to 400 px at start zoom 1 gives 2^0.85 ≈ 1.80.
        _zoom = Math.Clamp(_pinchStartZoom * MathF.Pow(dist / _pinchStartDist, PinchPower), ZoomMin, ZoomMax);
        // Pan follows how far the finger centre has moved since the pinch began.
        _panXpx = _pinchStartPanX + center.X - _pinchStartCenter.X;
        _panYpx = _pinchStartPanY + center.Y - _pinchStartCenter.Y;
        ClampPan();
        ZoomChanged?.Invoke(_zoom, PanMode);
        RequestSurfaceInvalidation();
    }

    void EndPinch()
    {
        _pinchInProgress = false;
        // A pinch ending at 1.05 or below snaps back to fit; otherwise pan mode turns on. A finger
        // still down stays silenced until it lifts.
        if (_zoom <= 1.05f) ResetZoom();
        else { _panMode = true; ZoomChanged?.Invoke(_zoom, PanMode); }
    }

    public sealed record DecodedTile(int X, int Y, SKBitmap Bitmap);

    /// <summary>
    /// A tile's pixels: format 0 is an encoded image (PNG/JPEG), format 1 raw BGRA of w×h.
    /// payload starts with the three header bytes.
    /// </summary>
    public DecodedTile DecodeTile(int x, int y, int w, int h, byte[] payload, byte format, byte reserved, bool last)
    {
        SKBitmap bitmap;
        if (format == 1)
        {
            // A raw tile needs exactly 3 + w·h·4 bytes, so a 64×64 tile is 16,387 bytes. Pixels
            // are copied from offset 3.
            if (w < 1 || h < 1 || (long)w * h * 4 != payload.Length - 3)
                throw new InvalidOperationException("Raw tile size mismatch " + w + "x" + h);
            bitmap = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
            Marshal.Copy(payload, 3, bitmap.GetPixels(), payload.Length - 3);
        }
        else
        {
            // This reads no canvas state, so decoding does not depend on the current frame or the
            // lock.
            bitmap = SKBitmap.Decode(payload.AsSpan(3)) ?? throw new InvalidOperationException("Tile could not be decoded");
        }
        return new DecodedTile(x, y, bitmap);
    }

    /// <summary>Draws the tile into the retained frame; a tile before the first full frame is dropped.</summary>
    public void ApplyTile(DecodedTile tile)
    {
        lock (_lock)
        {
            if (_frame != null)
            {
                using var canvas = new SKCanvas(_frame);
                canvas.DrawBitmap(tile.Bitmap, tile.X, tile.Y);
            }
        }
        // The tile's bitmap is disposed here, so it must not be used after this call.
        tile.Bitmap.Dispose();
        RequestSurfaceInvalidation();
    }

    public void Dispose()
    {
        // Detaching the handlers stops further paints and touches from reaching this instance. No
        // zoom event is raised.
        _view.PaintSurface -= View_PaintSurface;
        _view.Touch -= View_Touch;
        lock (_lock) { try { _frame?.Dispose(); } catch { } _frame = null; _w = _h = 0; }
        _zoom = 1f; _panXpx = _panYpx = 0;
        _panMode = false; _panPointerId = -1;
    }
}
