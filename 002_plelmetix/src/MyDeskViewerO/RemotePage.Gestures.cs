using Microsoft.Maui.Graphics;

namespace pl.elmetix.MyDeskViewerO;

public sealed partial class RemotePage
{
    /// <summary>
    /// In pan mode touches only move the view. The gesture state is cleared and nothing is sent to
    /// the remote computer.
    /// </summary>
    private void HandleTouch(float px, float py, CanvasTouchKind kind)
    {
        if (_canvas.PanMode)
        {
            _pointerPressed = false;
            _pointerDragging = false;
            _pointerMoved = false;
            return;
        }
        // px, py are 0..1 of the remote screen; the touch mapped onto it is where clicks and
        // drag moves land.
        _lastX = Math.Max(0, Math.Min((int)(px * _service.RemoteW), _service.RemoteW - 1));
        _lastY = Math.Max(0, Math.Min((int)(py * _service.RemoteH), _service.RemoteH - 1));
        switch (kind)
        {
            case CanvasTouchKind.Pressed:
                _pointerPressed = true;
                _pointerDragging = false;
                _pointerMoved = false;
                _pointerStartCanvasX = px;
                _pointerStartCanvasY = py;
                // The drag starts from the remote position at touch-down, not the one at the
                // moment the hold or movement threshold is reached.
                _pointerStartX = _lastX;
                _pointerStartY = _lastY;
                _pointerPressedAt = Environment.TickCount64;
                // Zero lets the first move after a drag starts pass the 25 ms throttle at once.
                _lastPointerMoveAt = 0;
                break;
            case CanvasTouchKind.Moved:
                if (_pointerPressed)
                {
                    float dx = (px - _pointerStartCanvasX) * _service.RemoteW;
                    float dy = (py - _pointerStartCanvasY) * _service.RemoteH;
                    // The squared distance is compared with 18² = 324. For example, dx 12 and dy
                    // 14 give 144 + 196 = 340, which counts as moved.
                    if (!_pointerMoved && dx * dx + dy * dy >= GestureMoveThresholdCanvasPixels * GestureMoveThresholdCanvasPixels)
                    {
                        _pointerMoved = true;
                    }
                    bool timeToStartDrag = Environment.TickCount64 - _pointerPressedAt >= HoldBeforeDragMilliseconds;
                    if (!_pointerDragging && (_pointerMoved || timeToStartDrag))
                    {
                        // Dopiero przytrzymanie albo realny ruch zmienia dotyk w prawdziwe przeciąganie.
                        QueuePointerInput(() => _service.SendPointerAsync(_pointerStartX, _pointerStartY, 1, true), "start przeciągania");
                        _pointerDragging = true;
                    }
                    if (_pointerDragging)
                    {
                        long now = Environment.TickCount64;
                        if (now - _lastPointerMoveAt >= PointerMoveIntervalMilliseconds)
                        {
                            _lastPointerMoveAt = now;
                            // Tylko jeden update ruchu na okno czasowe jest szyfrowany i wysyłany.
                            QueuePointerInput(() => _service.SendPointerAsync(_lastX, _lastY, 1, false), "ruch podczas przeciągania");
                        }
                    }
                }
                break;
            case CanvasTouchKind.Released:
                // The state is copied before the fields are reset, because the queued lambda runs
                // later and must see the gesture as it ended.
                bool wasDragging = _pointerDragging;
                bool wasMoved = _pointerMoved;
                _pointerPressed = false;
                _pointerDragging = false;
                _pointerMoved = false;
                QueuePointerInput(async () =>
                {
                    if (wasDragging)
                    {
                        // A held drag with no real movement skips the final move and only releases
                        // at the start point; a moved drag releases where the finger lifted.
                        if (wasMoved)
                        {
                            // Przeciąganie może wymagać aktualnego kursora podczas puszczenia (drag & drop).
                            await _service.SendPointerAsync(_lastX, _lastY, 0, false, 0);
                        }
                        await _service.SendPointerAsync(wasMoved ? _lastX : _pointerStartX, wasMoved ? _lastY : _pointerStartY, 0);
                        // Puszczenie przytrzymanego dotyku to koniec przeciągania, nie drugi lewy klik.
                        return;
                    }
                    // A tap sends a move, then button down, then button up, all at the same remote
                    // position.
                    if (!wasDragging)
                    {
                        await _service.SendPointerAsync(_lastX, _lastY, 0, false, 0);
                        await _service.SendPointerAsync(_lastX, _lastY, 1);
                        await _service.SendPointerAsync(_lastX, _lastY, 0);
                    }
                }, wasDragging ? "puszczenie przeciągania" : "klik");
                break;
            case CanvasTouchKind.Cancelled:
                bool cancelledDrag = _pointerDragging;
                _pointerPressed = false;
                _pointerDragging = false;
                _pointerMoved = false;
                // A cancelled touch sends only the same pointer update that comes before a click,
                // with no down; a drag already started is released there.
                QueuePointerInput(async () =>
                {
                    await _service.SendPointerAsync(_lastX, _lastY, 0, false, 0);
                    if (cancelledDrag)
                        await _service.SendPointerAsync(_lastX, _lastY, 0);
                }, "anulowanie dotyku");
                break;
        }
    }
}
