/*
 * Runs a remote-screen session page: the constructor wires an eViewClientService's callbacks
 * (status, session close, password prompt, accepted, frames, tiles, keyboard state) to page
 * handlers, builds a SessionCanvas and the button grids, and stacks the canvas, a hidden text
 * Entry and the bottom bars in one content grid. OnAppearing calls OpenSessionAsync, which
 * connects. HandleAccepted then requests a full frame and schedules a poll, and each applied tile
 * schedules the next poll, so updates keep flowing while tiles arrive. Touches, taps and typed
 * text are turned into remote commands and sent through two serialized task chains, one for
 * pointer input and one for keyboard input. Int flags changed with Interlocked guard opening,
 * closing, reconnecting, the password prompt, tile processing and the session-ended view against
 * re-entry. A status that arrives while the service is disconnected, or a failed connect, disables
 * the controls and shows an overlay with reconnect and back buttons.
 */
using Microsoft.Maui.Graphics;
using SkiaSharp;
using pl.elmetix.eViewCore;
using System.Net.Sockets;
using System.Linq;
using System.Text.Json;

namespace pl.elmetix.MyDeskViewerO;

/// <summary>
/// Target of one session: Name (or MachineId when Name is null) titles the status text and password
/// prompt, and MachineId, Password and IsGuest are passed to ConnectAsync.
/// </summary>
public sealed record RemoteTarget(
    string Name,
    string MachineId,
    string Login,
    string Password,
    bool IsGuest);

/// <summary>
/// Podgląd sesji TCP eView. Ekran jest rysowany jako elementy SkiaSharp.
/// Pasek strzałki/Menu/Enter/Esc/Tab/Backspace/⌨/Debug jest u dołu; pozostałe przyciski
/// chowają się i pokazują przyciskiem Menu.
/// </summary>
public sealed partial class RemotePage : ContentPage
{
    private readonly RemoteTarget _target;
    private readonly string _host;
    private readonly int _port;
    private readonly eViewClientService _service;
    private readonly SessionCanvas _canvas;
    private readonly HorizontalStackLayout _topActions;
    private readonly Grid _toolsPanel;
    private readonly HorizontalStackLayout _zoomActions;

    /// <summary>
    /// Bottom overlay holding the reconnect and back buttons; hidden until ShowSessionEnded and
    /// hidden again by HideSessionEndedToolbarAsync.
    /// </summary>
    private readonly Grid _sessionEndOverlay;
    private readonly Button _sessionReconnect;
    private readonly Button _sessionBack;
    /// <summary>
    /// 0 or 1; ShowSessionEnded swaps in 1 so its UI changes run once per ended session, and
    /// HideSessionEndedToolbarAsync puts 0 back before a reconnect.
    /// </summary>
    private int _sessionEnded;
    /// <summary>
    /// 0 or 1 guard so a second tap on reconnect while one is running returns at once.
    /// </summary>
    private int _reconnectBusy;

    // Niewidzialny znak UTF-8 jako kotwica natywnego iOS Entry. Gdy On-Screen Keyboard
    // usuwa ten znak, wiemy dokładnie ile Backspace wysłać. To pozwala wrócić strzałką
    // w lewo, kasować usuniętą literę po powrocie do pola i nadal wysyłać poprawny Enter.
    private const string KeyboardAnchor = "\u200B";
    /// <summary>
    /// Opacity-0, 1x1 text field that holds focus while the soft keyboard is open; its text is
    /// compared against KeyboardAnchor after every change to derive what was typed or deleted.
    /// </summary>
    private readonly Entry _keyboardCapture;
    private readonly Button _menu;
    private readonly Button _connect;
    private readonly Button _disconnect;
    private readonly Button _refresh;
    private readonly Button _rightClick;
    private readonly Button _enter;
    private readonly Button _escape;
    private readonly Button _tab;
    private readonly Button _backspace;
    private readonly Button _keyboard;
    private readonly Button _quickKeyboard;
    private readonly Button _debugButton;
    private readonly Button _fit;
    private readonly Button _zoomIn;
    private readonly Button _zoomOut;
    private readonly Button _pan;
    private readonly Button _zoomMinus;
    private readonly Button _zoomPlus;
    private readonly Button _zoomFit;
    private readonly Button _zoomPan;
    /// <summary>
    /// Both queue locks only protect reading and replacing the tail task, not the sends themselves.
    /// </summary>
    private readonly object _keyboardQueueLock = new();
    /// <summary>
    /// Tail of the keyboard chain: each new send awaits this task first, so typed text, Backspace,
    /// Enter, Esc and Tab reach the service in the order they were queued.
    /// </summary>
    private Task _keyboardSendTail = Task.CompletedTask;
    /// <summary>
    /// Whether the remote keyboard is on; written by the service's KeyboardStateHandler, the Entry
    /// focus events, ToggleKeyboardAsync and HideKeyboard, and read to pick the keyboard button's
    /// look and what the toggle does.
    /// </summary>
    private bool _keyboardActive;
    /// <summary>
    /// True while the anchor text is being restored in code; HandleKeyboardCaptureTextChanged
    /// ignores every change while it is set, so restoring the anchor is never sent as input.
    /// </summary>
    private bool _keyboardResetting;
    private readonly object _pointerQueueLock = new();
    /// <summary>
    /// Tail of the pointer chain, kept apart from the keyboard chain, so pointer and keyboard
    /// commands are ordered only within their own chain.
    /// </summary>
    private Task _pointerSendTail = Task.CompletedTask;

    // Dotyk mobilny jest traktowany jak dotyk ekranu: szybkie tapnięcie to lewy klik,
    // przytrzymanie i poruszenie palcem to przeciąganie okien/plików. Kursor PC porusza się
    // podczas gestu, ale gesty ruchu NIE szyfrują każdej próbki osobno: zostaje ostatnia próbka
    // w oknie 25 ms.
    private const float GestureMoveThresholdCanvasPixels = 18f;
    /// <summary>
    /// A pressed touch that has not moved far enough becomes a drag once it has been held this long
    /// and a Moved event arrives.
    /// </summary>
    private const int HoldBeforeDragMilliseconds = 360;
    /// <summary>
    /// Handed to the canvas in OpenSessionAsync as its long-press time; the canvas's long press
    /// queues a right-click.
    /// </summary>
    private const int LongPressRightClickMilliseconds = 650;
    /// <summary>
    /// Minimum gap between two drag-move sends; moves inside the gap are not sent, but
    /// _lastX/_lastY still track the finger, so the release uses the latest point.
    /// </summary>
    private const int PointerMoveIntervalMilliseconds = 25;
    /// <summary>
    /// Gesture state for HandleTouch: pressed, dragging and moved flags, the press point in 0..1
    /// canvas units and in remote pixels, and TickCount64 stamps of the press and the last sent
    /// move; every Released or Cancelled clears the three flags.
    /// </summary>
    private bool _pointerPressed;
    private bool _pointerDragging;
    private bool _pointerMoved;
    private float _pointerStartCanvasX;
    private float _pointerStartCanvasY;
    private int _pointerStartX;
    private int _pointerStartY;
    private long _pointerPressedAt;
    private long _lastPointerMoveAt;
    /// <summary>
    /// The four int fields below are 0/1 gates changed with Interlocked; _opening is also read by
    /// HandleStatus so statuses raised while connecting do not end the session.
    /// </summary>
    private int _opening;
    private int _closing;
    private int _passwordBusy;
    private int _frameBusy;
    /// <summary>
    /// Last touch point in remote pixels, clamped to 0..RemoteW-1 and 0..RemoteH-1; the ≡ button
    /// right-clicks here as well.
    /// </summary>
    private int _lastX;
    private int _lastY;
    /// <summary>
    /// Picks the tools-panel padding in UpdatePresentation (26 left in landscape, 128 otherwise);
    /// ShowSessionEnded sets it back to false.
    /// </summary>
    private bool _landscape;
    private bool _presentationInitialized;

    /// <summary>
    /// Builds everything but does not connect; the connection starts from OnAppearing, so
    /// constructing the page sends nothing.
    /// </summary>
    public RemotePage(RemoteTarget target, string host, int port)
    {
        _target = target;
        _host = host;
        _port = port;
        Title = AppConfig.AppTitle;
        BackgroundColor = AppConfig.Theme.Primary;

        // The password callback is dispatched to the UI thread because it opens a prompt dialog;
        // the other handlers dispatch their own UI work where they need it.
        _service = new eViewClientService
        {
            StatusHandler = HandleStatus,
            SessionClosedHandler = HandleSessionClosed,
            TransportDisconnectedHandler = HandleTransportDisconnected,
            PasswordHandler = async part => await Dispatcher.DispatchAsync(() => RequestMachinePasswordPartAsync(target, part)),
            AcceptedHandler = HandleAccepted,
            FrameImageHandler = HandleFrameImage,
            RawFrameHandler = HandleRawFrame,
            TileHandler = HandleTile
        };
        // The flag is written on the calling thread and only the button refresh is dispatched to
        // the UI thread.
        _service.KeyboardStateHandler = active =>
        {
            _keyboardActive = active;
            Dispatcher.Dispatch(UpdateKeyboardButton);
        };

        // Long-press right-clicks go through the same pointer queue as taps and drags, so a
        // right-click cannot overtake a click queued before it.
        _canvas = new SessionCanvas
        {
            ZoomChangedHandler = (zoom, panEnabled) => Dispatcher.Dispatch(() => HandleZoomChanged(zoom, panEnabled)),
            LongPressHandler = (x, y) => QueuePointerInput(() => _service.RightClickAsync(x, y), "prawy klik"),
            TouchHandler = HandleTouch
        };
        int workspaceDark = AppConfig.Theme.WorkspaceDark;
        // Unpacks a 0xRRGGBB int into three bytes, e.g. 0x1E2A3B gives 30, 42, 59; the same colour
        // is reused for the page content grid.
        _canvas.BackgroundColor = Color.FromRgb((workspaceDark >> 16) & 0xff, (workspaceDark >> 8) & 0xff, workspaceDark & 0xff);

        // Showing the tools also asks for a full frame (the true argument) so the view is
        // refreshed at once.
        _menu = Action("☰", async (_, _) =>
        {
            _toolsPanel.IsVisible = !_toolsPanel.IsVisible;
            UpdatePresentation();
            if (_toolsPanel.IsVisible) await _service.RequestFrameAsync(true);
        });
        // One factory call yields both buttons: the icon button becomes Connect and the secondary
        // one becomes Disconnect.
        ConfiguredSvgButtons actionButtons = ConfiguredSvgButtonFactory.Create(IconKind.Monitor, null);
        _connect = actionButtons.IconButton;
        _connect.FontAttributes = FontAttributes.Bold;
        _connect.TextColor = Colors.White;
        _connect.Text = Locale.T("connect");
        // This handler asks for a full frame; connecting itself is done by OpenSessionAsync.
        _connect.Clicked += async (_, _) =>
        {
            await _service.RequestFrameAsync(true);
        };
        _disconnect = actionButtons.SecondaryButton!;
        _disconnect.Text = Locale.T("disconnect");
        // Sends a bye and shows the ended overlay; the _closing gate makes repeated taps do
        // nothing until the next open.
        _disconnect.Clicked += async (_, _) => await CloseRemoteSessionAsync(sendBye: true, showStoppedIndicator: true);
        _refresh = Action("🔄", async (_, _) => await _service.RequestFrameAsync(true));
        _fit = Action("FIT", (_, _) =>
        {
            _canvas.FitDisplay();
            UpdatePanButton();
            Toast("Podgląd dopasowany");
        });
        // The toast shows the zoom rounded to a whole percent, e.g. DisplayZoom 1.254 gives "Zoom
        // 125%".
        _zoomIn = Action("＋", (_, _) =>
        {
            _canvas.ZoomInCentered();
            UpdatePanButton();
            Toast("Zoom " + System.Math.Round(_canvas.DisplayZoom * 100) + "%");
        });
        _zoomOut = Action("−", (_, _) =>
        {
            _canvas.ZoomOutCentered();
            UpdatePanButton();
            Toast("Zoom " + System.Math.Round(_canvas.DisplayZoom * 100) + "%");
        });
        // While pan mode is on, HandleTouch clears the gesture state and sends nothing, so touches
        // only move the view.
        _pan = Action("✋", (_, _) =>
        {
            _canvas.PanMode = !_canvas.PanMode;
            UpdatePanButton();
            Toast(_canvas.PanMode ? "Tryb przesuwania podglądu" : "Tryb myszy: dotyk klika na zdalnym PC");
        });
        // Second set of zoom and pan controls for the top row; they call the same canvas methods
        // as the tools-row buttons.
        _zoomMinus = Action("−", (_, _) =>
        {
            _canvas.ZoomOutCentered();
            UpdatePanButton();
            Toast("Zoom " + System.Math.Round(_canvas.DisplayZoom * 100) + "%");
        });
        _zoomPlus = Action("＋", (_, _) =>
        {
            _canvas.ZoomInCentered();
            UpdatePanButton();
            Toast("Zoom " + System.Math.Round(_canvas.DisplayZoom * 100) + "%");
        });
        _zoomFit = Action("FIT", (_, _) =>
        {
            _canvas.FitDisplay();
            UpdatePanButton();
            Toast("Podgląd dopasowany");
        });
        _zoomPan = Action("✋", (_, _) =>
        {
            _canvas.PanMode = !_canvas.PanMode;
            UpdatePanButton();
            Toast(_canvas.PanMode ? "Tryb przesuwania podglądu" : "Tryb myszy: dotyk klika na zdalnym PC");
        });

        _keyboard = Action("⌨", async (_, _) => await ToggleKeyboardAsync());
        _quickKeyboard = CloseKeyboardButton(async (_, _) => await ToggleKeyboardAsync());
        // Special keys go through the keyboard queue rather than the pointer queue, so they stay
        // in order with text typed before them.
        _enter = Action("Enter", async (_, _) => await SendRemoteKeyWhenKeyboardReadyAsync("enter", () => _service.SendKeyCodeAsync((byte)AppConfig.Keyboard.Enter)));
        // Right-clicks at the last touched remote point, not at a point chosen for this tap.
        _rightClick = Action("≡", async (_, _) => await QueuePointerInputAsync(() => _service.RightClickAsync(_lastX, _lastY), "prawy klik"));
        _escape = Action("Esc", async (_, _) => await SendRemoteKeyWhenKeyboardReadyAsync("escape", () => _service.SendKeyCodeAsync((byte)AppConfig.Keyboard.Escape)));
        _tab = Action("Tab", async (_, _) => await SendRemoteKeyWhenKeyboardReadyAsync("tab", () => _service.SendKeyCodeAsync((byte)AppConfig.Keyboard.Tab)));
        _backspace = Action("⌫", async (_, _) => await SendRemoteKeyWhenKeyboardReadyAsync("backspace", () => _service.SendBackspaceAsync()));
        _debugButton = ConfiguredSvgButtonFactory.Create(IconKind.Debug, null).IconButton;
        _debugButton.Clicked += (_, _) => ToggleDebug();
        // The quick keyboard button starts hidden, and nothing in this constructor shows it.
        _quickKeyboard.IsVisible = false;
        _pan.IsVisible = true;
        _zoomMinus.IsVisible = true;
        _zoomPlus.IsVisible = true;
        _zoomFit.IsVisible = true;
        _zoomPan.IsVisible = true;

        // Two auto rows are declared here and two more are added just below, giving rows 0 to 3;
        // row 1 becomes the 56-point tap strip and row 2 holds the zoom tools.
        var toolLayout = _toolsPanel = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } },
            // Odsunięcie zwartych przycisków od dolnej krawędzi ułatwia ich trafianie.
            Padding = new Thickness(0, 0, 46, 9)
        };
        // The column count drives both loops below and where the quick-keyboard and debug buttons
        // land.
        int compactColumns = eViewMobileClient.CompactPrimaryColumns;
        toolLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        toolLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Seven fixed columns first; both loops then append compactColumns more, e.g.
        // compactColumns = 7 gives 7 + 7 + 7 = 21 columns before the two trailing ones.
        toolLayout.ColumnDefinitions.Add(eViewUiConstants.ColumnAutoOuterEdge);
        toolLayout.ColumnDefinitions.Add(eViewUiConstants.ColumnVerticalSpacer);
        toolLayout.ColumnDefinitions.Add(eViewUiConstants.ColumnStandard);
        toolLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52, GridUnitType.Absolute) });
        toolLayout.ColumnDefinitions.Add(eViewUiConstants.ColumnStandard);
        toolLayout.ColumnDefinitions.Add(eViewUiConstants.ColumnVerticalSpacer);
        toolLayout.ColumnDefinitions.Add(eViewUiConstants.ColumnAutoOuterEdge);

        // Position 0 is an outer edge, positions 1, 3 and 5 are spacers, and position 2 adds the
        // definition found at CompactThreeButtonWidthIndex; the rest are standard columns.
        for (int i = 0; i < compactColumns; i++)
        {
            ColumnDefinition column = i switch
            {
                0 => eViewUiConstants.ColumnAutoOuterEdge,
                1 or 3 or 5 => eViewUiConstants.ColumnVerticalSpacer,
                2 => toolLayout.ColumnDefinitions[eViewUiConstants.CompactThreeButtonWidthIndex],
                _ => eViewUiConstants.ColumnStandard
            };
            toolLayout.ColumnDefinitions.Add(column);
        }
        // Same pattern as the loop above, except the remaining positions use the secondary column
        // width.
        for (int i = 0; i < compactColumns; i++)
        {
            ColumnDefinition column = i switch
            {
                0 => eViewUiConstants.ColumnAutoOuterEdge,
                1 or 3 or 5 => eViewUiConstants.ColumnVerticalSpacer,
                2 => toolLayout.ColumnDefinitions[eViewUiConstants.CompactThreeButtonWidthIndex],
                _ => eViewUiConstants.ColumnSecondary
            };
            toolLayout.ColumnDefinitions.Add(column);
        }
        // AddTool takes (button, row, column) and maps the column itself; column 0 is the only tap
        // slot, so the menu button spans rows 0 and 1.
        AddTool(_menu, 0, 0);
        AddTool(_disconnect, 0, 3);
        AddTool(_refresh, 0, 4);
        AddTool(_rightClick, 0, 5);
        AddTool(_backspace, 0, 8);
        AddTool(_enter, 0, 7);
        AddTool(_escape, 0, 6);
        AddTool(_tab, 0, 9);
        AddTool(_keyboard, 0, 2);
        // The tap strip row is fixed at 56 points rather than sizing to its content.
        int tapRow = 1;
        GridLength keepStripHeight = new GridLength(56, GridUnitType.Absolute);
        toolLayout.RowDefinitions[tapRow].Height = keepStripHeight;
        // Fills the tap strip's first compactColumns cells with transparent buttons; its cell 0
        // spans two rows like every column-0 tool.
        for (int i = 0; i < compactColumns; i++) AddTool(SwNeutralButton(), tapRow, i);
        // With 7 or more columns the quick keyboard goes to column 12 and debug to 10; with fewer,
        // to 8 and 6.
        AddTool(_quickKeyboard, tapRow, compactColumns >= 7 ? 12 : 8);
        AddTool(_debugButton, tapRow, compactColumns >= 7 ? 10 : 6);

        // A fixed 26-point column, then a star column that takes whatever width is left.
        toolLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26, GridUnitType.Absolute) });
        toolLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        const int ExpandToolsKeyboardRow = 2;

        // Grid.Add takes (view, column, row). All of these go into row 2, columns 0 to 11. A view
        // has one cell: right-click, keyboard and debug stay where AddTool placed them, and the zoom
        // controls go to the top row below, so columns 1 and 5 to 10 stay free.
        toolLayout.Add(_fit, 0, ExpandToolsKeyboardRow);
        toolLayout.Add(_zoomIn, 2, ExpandToolsKeyboardRow);
        toolLayout.Add(_zoomOut, 3, ExpandToolsKeyboardRow);
        toolLayout.Add(_pan, 4, ExpandToolsKeyboardRow);
        // The layout switch's toggle takes column 11 of the zoom row.
        SwitchLayoutMode layoutSwitch = new();
        toolLayout.Add(layoutSwitch.CreateToggleButton(ModeControlExtensions.CanvasCameraWidth), 11, ExpandToolsKeyboardRow);
        // The panel hugs the bottom-left and sits 24 points above the bottom edge.
        _toolsPanel.IsVisible = true;
        _toolsPanel.HorizontalOptions = LayoutOptions.Start;
        // Kompaktowy wiersz jest zakotwiczony na dole i nie rozciąga się na cały ekran.
        _toolsPanel.VerticalOptions = LayoutOptions.End;
        _toolsPanel.Margin = new Thickness(0, 0, 0, 24);

        _menu.HeightRequest = eViewUiConstants.ActionRowHeight;
        _menu.WidthRequest = eViewUiConstants.MenuWidth;
        _menu.HorizontalOptions = LayoutOptions.Start;
        _menu.VerticalOptions = LayoutOptions.Center;
        // Top bar: menu in column 0, a 12-point gap, Connect in column 2, and the zoom controls in
        // column 4.
        var topGrid = new Grid
        {
            ColumnDefinitions =
            {
                eViewUiConstants.ColumnMenu,
                new ColumnDefinition { Width = new GridLength(12, GridUnitType.Absolute) },
                new ColumnDefinition { Width = eViewUiConstants.ColumnStandard.Width },
                new ColumnDefinition { Width = eViewUiConstants.ColumnStandard.Width },
                new ColumnDefinition { Width = eViewUiConstants.ColumnStandard.Width },
                new ColumnDefinition { Width = eViewUiConstants.ColumnStandard.Width },
                new ColumnDefinition { Width = eViewUiConstants.ColumnStandard.Width }
            },
            Margin = new Thickness(0, 9, 0, 9),
            HeightRequest = eViewUiConstants.ActionRowHeight,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.Transparent
        };
        _connect.HeightRequest = eViewUiConstants.ActionRowHeight;
        _connect.WidthRequest = eViewUiConstants.ColumnStandard.Width.Value;
        _connect.VerticalOptions = LayoutOptions.Center;
        topGrid.Add(_connect, 2, 0);
        topGrid.Add(_menu, 0, 0);
        _topActions = new HorizontalStackLayout
        {
            Margin = new Thickness(0),
            HorizontalOptions = LayoutOptions.Start
        };
        _topActions.Add(topGrid);

        // Przyciski zoomu żyją w tym samym poziomym wierszu co przycisk połączenia.
        foreach (VisualElement zoomControl in FifthButtonFactory.CreateZoomControls(_zoomMinus, _zoomPlus, _zoomFit, _zoomPan))
        {
            if (zoomControl is Button button)
            {
                button.HeightRequest = eViewUiConstants.ActionRowHeight;
                button.WidthRequest = eViewUiConstants.ColumnStandard.Width.Value;
                button.VerticalOptions = LayoutOptions.Center;
            }
            // Every control the factory returns is added to the same cell, column 4 of row 0.
            topGrid.Add(zoomControl, 4, 0);
        }
        _zoomActions = new HorizontalStackLayout
        {
            Margin = new Thickness(4, 0, 0, 0),
            HorizontalOptions = LayoutOptions.Start
        };
        _zoomActions.Children.Add(_topActions);

        // The overlay is hidden first because that also clears _sessionEnded; a failed reconnect
        // can then show the ended view again.
        _sessionReconnect = Action("↺", async (_, _) =>
        {
            await HideSessionEndedToolbarAsync();
            await ReconnectSessionAsync();
        });
        // Leaving the page closes the session without the stopped toast, then pops this page.
        _sessionBack = Action("←", async (_, _) => await NavigateToTargetListOnUiAsync());
        _sessionBack.FontSize = 27;
        // The reconnect and back buttons start in columns 2 and 4; ShowSessionEnded moves them to
        // column 0 and CompactEndedBackColumnIndex.
        _sessionEndOverlay = new Grid
        {
            ColumnDefinitions =
            {
                eViewUiConstants.ColumnAutoOuterEdge,
                new ColumnDefinition { Width = new GridLength(52, GridUnitType.Absolute) },
                eViewUiConstants.ColumnStandard,
                new ColumnDefinition { Width = new GridLength(12, GridUnitType.Absolute) },
                eViewUiConstants.ColumnStandard,
                eViewUiConstants.ColumnAutoOuterEdge
            },
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 0, 24),
            BackgroundColor = Colors.Transparent,
            IsVisible = false
        };
        _sessionEndOverlay.Add(_sessionReconnect, 2, 0);
        _sessionEndOverlay.Add(_sessionBack, 4, 0);
        // Runs after both buttons exist and replaces some settings made at creation, such as the
        // back button's font size of 27.
        ConfigureSessionEndOverlay();

        // Three rows: the workspace fills row 0, row 1 is a 1-point line, and row 2 sizes to the
        // bottom bars.
        Content = new Grid { RowDefinitions = { new RowDefinition(), new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) }, new RowDefinition { Height = GridLength.Auto } }, BackgroundColor = Color.FromRgb((workspaceDark >> 16) & 0xff, (workspaceDark >> 8) & 0xff, workspaceDark & 0xff), Padding = 0 };
        // Starting with the anchor means a Backspace always has a character to delete and still
        // raises TextChanged.
        _keyboardCapture = new Entry
        {
            Text = KeyboardAnchor,
            Keyboard = Keyboard.Text,
            ReturnType = ReturnType.Done,
            Opacity = 0,
            HeightRequest = 1,
            WidthRequest = 1
        };
        // Focus and unfocus keep _keyboardActive in step with the system keyboard even when it is
        // closed outside the ⌨ button.
        _keyboardCapture.TextChanged += HandleKeyboardCaptureTextChanged;
        _keyboardCapture.Focused += (_, _) => Dispatcher.Dispatch(() =>
        {
            _keyboardActive = true;
            UpdateKeyboardButton();
        });
        _keyboardCapture.Unfocused += (_, _) => Dispatcher.Dispatch(() =>
        {
            _keyboardActive = false;
            UpdateKeyboardButton();
        });
        // Canvas and capture Entry share one cell, so the invisible Entry sits over the canvas
        // without taking layout space.
        var workspace = new Grid { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
        workspace.Children.Add(_canvas);
        workspace.Children.Add(_keyboardCapture);
        ((Grid)Content).Children.Add(workspace);
        Grid.SetRow(_topActions, 0);
        // Z order: the status toast label (90) over the ended overlay (80) over the tools panel
        // (50).
        _toolsPanel.ZIndex = 50;
        _sessionEndOverlay.ZIndex = 80;
        // Tools panel and ended overlay share one cell of this grid; ShowSessionEnded and
        // HideSessionEndedToolbarAsync make only one of them visible.
        var bottomGrid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star } }, VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.Fill, BackgroundColor = Colors.Transparent };
        bottomGrid.Add(_toolsPanel, 0, 0);
        bottomGrid.Add(_sessionEndOverlay, 0, 0);
        ((Grid)Content).Add(bottomGrid, 0, 2);
        UpdatePresentation();
    }

    /// <summary>
    /// Places a button in the tools grid. The mapped (row, column) pair is used only for separator
    /// buttons. Other buttons go into the given row and span two rows only for column 0.
    /// </summary>
    private void AddTool(Button button, int row, int column)
    {
        (int fifthRow, int fifthColumn, bool tapSlot) = column switch
        {
            0 => (1, 6, true),
            1 => (0, 2, false),
            2 or 3 or 5 or 7 or 9 => (0, 4, false),
            6 => (1, 3, false),
            8 => (1, 13, false),
            10 => (1, 11, false),
            12 => (1, 9, false),
            _ => (1, 12 - (column - 6), false),
        };
        // A separator stores the mapped pair in its own properties but is placed in the grid at
        // row 0, spanning two rows, in the given column.
        if (button is QuickSeparatorButton separator)
        {
            const double separatorPoints = 10;
            separator.RowValue = fifthRow;
            separator.ColumnValue = fifthColumn;
            separator.RowSpansValue = 2;
            separator.ColumnSpansValue = 1;
            separator.SeparatorColumnLock = false;
            separator.HorizontalOptions = LayoutOptions.Center;
            separator.VerticalOptions = LayoutOptions.Fill;
            separator.WidthRequest = separatorPoints;
            separator.BorderBlurColorValue = Color.FromRgb(188, 188, 188);
            separator.BorderBlurRadiusValue = 1.2;
            separator.BackgroundColor = Color.FromRgb(188, 188, 188);
            Grid.SetRow(separator, 0);
            Grid.SetRowSpan(separator, 2);
            Grid.SetColumn(separator, column);
            Grid.SetColumnSpan(separator, 1);
            _toolsPanel.Add(separator);
            return;
        }
        button.HorizontalOptions = LayoutOptions.Center;
        button.VerticalOptions = LayoutOptions.Fill;
        // NaN clears any explicit size, so the grid cell and the fill options decide the button's
        // size.
        button.HeightRequest = double.NaN;
        button.WidthRequest = double.NaN;
        const double smallButtonOverfill = 1;
        // Columns 5 to 7 get padding of -7 left, -4 top and bottom, and 4 right; column 1 and
        // columns 8 and up get 2 all round; all others get -2.
        button.Padding = column is 5 or 6 or 7
            ? new Thickness(-7, -5 + smallButtonOverfill, smallButtonOverfill + 3, -5 + smallButtonOverfill)
            : new Thickness(column is 1 or >= 8 ? +2 : -2);
        // Switch buttons placed here are set to tap-control mode.
        if (button is SwitchButton switchButton) switchButton.TapControl = true;
        Grid.SetRow(button, row);
        Grid.SetRowSpan(button, tapSlot ? 2 : 1);
        Grid.SetColumn(button, column);
        Grid.SetColumnSpan(button, 1);
        _toolsPanel.Add(button);
    }

    /// <summary>
    /// Gives the tools panel its compact width only while it is visible and the canvas is at least
    /// 100 points wide (40 inset plus 60); e.g. width 90 gives 50 &lt; 60, so the width request is
    /// cleared to NaN.
    /// </summary>
    private void UpdatePresentation()
    {
        const double compactOuterEdge = 40;
        const double compactEdgeCluster = compactOuterEdge + 2 * 10;
        // Math.Max keeps the figure at 0 when the canvas is narrower than the inset or not yet
        // measured.
        double widthAfterRectInset = Math.Max(0, _canvas.Width - compactOuterEdge);
        bool compactPlacement = _toolsPanel.IsVisible && widthAfterRectInset >= compactEdgeCluster;
        _toolsPanel.WidthRequest = compactPlacement ? eViewMobileClient.CompactPrimaryColumnsWidth : double.NaN;
        _toolsPanel.Padding = _landscape ? new Thickness(26, 0, 38, 0) : new Thickness(128, 0, 38, 0);
    }

    private void HideTools()
    {
        _toolsPanel.IsVisible = false;
        UpdatePresentation();
    }

    /// <summary>
    /// Shows debug mode by colour: light green while enabled, the theme colour otherwise.
    /// </summary>
    private void UpdateDebugButton()
    {
        bool active = _service.GetDebug().DebugEnabled;
        ModeControlExtensions.ApplySymbol(_debugButton, IconKind.Debug);
        _debugButton.BackgroundColor = active ? Color.FromRgb(0xC8, 0xF0, 0xD2) : AppConfig.Theme.Primary;
        _debugButton.TextColor = Colors.White;
    }

    private void ToggleDebug()
    {
        _service.ToggleDebug();
        UpdateDebugButton();
        Toast(_service.GetDebug().DebugEnabled ? Locale.T("debug_on") : Locale.T("debug_off"));
    }

    /// <summary>
    /// _pan is coloured here only when ModeControlExtensions treats it as a control-state button;
    /// _zoomPan's state is always applied through ApplyControlState.
    /// </summary>
    private void UpdatePanButton()
    {
        if (ModeControlExtensions.IsControlState(_pan))
        {
            _pan.BackgroundColor = _canvas.PanMode ? Color.FromRgb(0xC8, 0xF0, 0xD2) : AppConfig.Theme.Primary;
            _pan.TextColor = Colors.White;
        }
        ModeControlExtensions.ApplyControlState(_zoomPan, _canvas.PanMode);
    }

    /// <summary>
    /// Zoom and pan flag are ignored; a zoom change only refreshes the pan buttons.
    /// </summary>
    private void HandleZoomChanged(float zoom, bool panEnabled)
    {
        UpdatePanButton();
    }

    /// <summary>
    /// The same active flag drives both the ⌨ text button and the quick keyboard button's colours.
    /// </summary>
    private void UpdateKeyboardButton()
    {
        _keyboard.Text = _keyboardActive ? Locale.T("keyboard_on") : Locale.T("keyboard_off");
        _keyboard.BackgroundColor = _keyboardActive ? Color.FromRgb(0xC8, 0xF0, 0xD2) : Color.FromRgb(0xFF, 0xF5, 0xF5);
        _keyboard.TextColor = _keyboardActive ? Colors.Black : Color.FromRgb(0x8F, 0x00, 0x30);
        _quickKeyboard.ImageSource = ConfiguredSvgButtonFactory.Button7ImageSource;
        _quickKeyboard.BackgroundColor = _keyboardActive ? Color.FromRgb(0xC8, 0xF0, 0xD2) : Color.FromRgb(0xFF, 0xF5, 0xF5);
    }

    /// <summary>
    /// Puts the Entry back to exactly the anchor with the cursor after it; _keyboardResetting stays
    /// true until the delayed callback 35 ms later, so any TextChanged before then is ignored.
    /// </summary>
    private void ResetKeyboardCapture()
    {
        _keyboardResetting = true;
        if (_keyboardCapture.Text != KeyboardAnchor) _keyboardCapture.Text = KeyboardAnchor;
        _keyboardCapture.SelectionLength = 0;
        _keyboardCapture.CursorPosition = _keyboardCapture.Text?.Length ?? 0;
        // Pojedynczy ruch kursora potrafi zostać zgubiony przez sam iOS, gdy pole właśnie wraca
        // z zamkniętej klawiatury. Drugi krótki termin kończy reset dopiero wtedy, gdy pole ma dokładnie
        // jeden niewidzialny znak kotwicy.
        _ = Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(35), () =>
        {
            // Errors from setting the cursor are swallowed so the flag is always cleared.
            try { _keyboardCapture.CursorPosition = 1; }
            catch { }
            _keyboardResetting = false;
        });
    }

    /// <summary>
    /// Closes the local keyboard and tells the service to turn its keyboard off; the Toast is shown
    /// only if the keyboard was on, while the button is refreshed in every case.
    /// </summary>
    private void HideKeyboard()
    {
        bool wasActive = _keyboardActive;
        try
        {
            if (_keyboardCapture.IsFocused)
            {
                _keyboardCapture.Unfocus();
            }
            // The anchor is restored inside the flag so this change is not taken as typed text.
            if (_keyboardCapture.Text != KeyboardAnchor)
            {
                _keyboardResetting = true;
                try { _keyboardCapture.Text = KeyboardAnchor; } finally { _keyboardResetting = false; }
            }
            ResetKeyboardCapture();
        }
        catch { }
        // Sam eViewClientService też potrafi wysłać stan OFF po ręcznym zamknięciu klawiatury.
        // Nie czekaj na to zdarzenie: lokalna ikona ⌨ wraca do OFF natychmiast.
        _keyboardActive = false;
        // The off command goes through the pointer queue, not the keyboard queue, and is not
        // awaited.
        try { _ = QueuePointerInputAsync(() => _service.SetKeyboardActiveAsync(false), "zamknięcie klawiatury"); } catch { }
        UpdateKeyboardButton();
        if (wasActive) Toast(Locale.T("keyboard_off"));
    }

    private void HandleKeyboardCaptureTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Podczas programowego ustawiania kotwicy iOS czasem jeszcze zgłosi poprzednie zdarzenie.
        if (_keyboardResetting) return;
        string previous = e.OldTextValue ?? KeyboardAnchor;
        string current = e.NewTextValue ?? string.Empty;
        // A deletion of several characters at once, e.g. 3, is sent as one call with a count of 3.
        int removed = previous.Length - current.Length;
        if (removed > 0)
        {
            QueueKeyboardInput(() => _service.SendBackspaceAsync(removed), "Backspace");
            ResetKeyboardCapture();
        }
        else if (current.Length > 1)
        {
            // Every anchor character is stripped, so only real typed text is sent.
            string text = current.Replace(KeyboardAnchor, string.Empty);
            if (text.Length > 0)
            {
                QueueKeyboardInput(() => _service.SendTextAsync(text), "wpisywanie tekstu");
            }
            ResetKeyboardCapture();
        }
        else
        {
            ResetKeyboardCapture();
        }
    }

    /// <summary>
    /// Chains the operation after the current tail on the thread pool; the catch turns any failure
    /// into a toast, so the tail task never faults and later sends still run.
    /// </summary>
    private void QueueKeyboardInput(Func<Task> operation, string action)
    {
        // Każde zdarzenie klawiatury jest wysyłane osobno, w kolejności zgłoszonej przez iOS.
        lock (_keyboardQueueLock)
        {
            Task previous = _keyboardSendTail;
            _keyboardSendTail = Task.Run(async () =>
            {
                try
                {
                    await previous.ConfigureAwait(false);
                    await operation().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Dispatcher.Dispatch(() => Toast("Nie wysłano: " + action + ". " + ex.Message));
                }
            });
        }
    }

    /// <summary>
    /// Polecenia wejścia są wysyłane po kolei, jedno po drugim, w ramach tego samego połączenia.
    /// </summary>
    private void QueuePointerInput(Func<Task> operation, string actionName)
    {
        lock (_pointerQueueLock)
        {
            Task previous = _pointerSendTail;
            _pointerSendTail = Task.Run(async () =>
            {
                try
                {
                    await previous.ConfigureAwait(false);
                    await operation().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Dispatcher.Dispatch(() => Toast("Nie wysłano: " + actionName + ". " + ex.Message));
                }
            });
        }
    }

    /// <summary>
    /// Styles both ended-session buttons to the action-row height and a standard column width:
    /// reconnect light green with localized text, back in the theme colour.
    /// </summary>
    private void ConfigureSessionEndOverlay()
    {
        _sessionEndOverlay.BackgroundColor = Colors.Transparent;

        _sessionReconnect.BackgroundColor = Color.FromRgb(0xC8, 0xF0, 0xD2);
        _sessionReconnect.TextColor = Colors.Black;
        _sessionReconnect.FontAttributes = FontAttributes.Bold;
        _sessionReconnect.FontSize = 12;
        _sessionReconnect.Text = Locale.T("reconnect");
        _sessionReconnect.Padding = new Thickness(2);
        _sessionReconnect.HeightRequest = eViewUiConstants.ActionRowHeight;
        _sessionReconnect.WidthRequest = eViewUiConstants.ColumnStandard.Width.Value;
        _sessionReconnect.VerticalOptions = LayoutOptions.Center;
        _sessionReconnect.BorderWidth = 0;
        _sessionReconnect.CornerRadius = 4;

        _sessionBack.BackgroundColor = AppConfig.Theme.Primary;
        _sessionBack.TextColor = Colors.White;
        _sessionBack.FontAttributes = FontAttributes.Bold;
        _sessionBack.FontSize = 28;
        _sessionBack.Text = "←";
        _sessionBack.Padding = new Thickness(2);
        _sessionBack.HeightRequest = eViewUiConstants.ActionRowHeight;
        _sessionBack.WidthRequest = eViewUiConstants.ColumnStandard.Width.Value;
        _sessionBack.VerticalOptions = LayoutOptions.Center;
        _sessionBack.BorderWidth = 0;
        _sessionBack.CornerRadius = 4;
    }

    /// <summary>
    /// Zamknięcie sesji przez peera pokazuje przyczynę w statusie.
    /// </summary>
    private void HandleSessionClosed(string reason)
    {
        string value = reason ?? string.Empty;
        // Komunikaty transportu i bezczynności nie są pokazywane.
        if (value.Contains("Transport", StringComparison.OrdinalIgnoreCase)
            || value.Contains("PollQueue", StringComparison.OrdinalIgnoreCase)
            || value.Contains("idle", StringComparison.OrdinalIgnoreCase)) {
            return;
        }
        HandleStatus(value);
    }

    /// <summary>
    /// Zerwanie transportu jest obsługiwane jak zamknięcie sesji.
    /// </summary>
    private void HandleTransportDisconnected(string message)
    {
        HandleSessionClosed(message);
    }

    /// <summary>
    /// The Interlocked swap makes this run once until HideSessionEndedToolbarAsync resets the flag;
    /// it disables eleven controls, turns pan mode off, closes the keyboard and swaps the tools
    /// panel for the overlay.
    /// </summary>
    private void ShowSessionEnded(string reason)
    {
        if (Interlocked.Exchange(ref _sessionEnded, 1) != 0) return;
        try
        {
            _refresh.IsEnabled = false;
            _rightClick.IsEnabled = false;
            _enter.IsEnabled = false;
            _escape.IsEnabled = false;
            _tab.IsEnabled = false;
            _backspace.IsEnabled = false;
            _keyboard.IsEnabled = false;
            _fit.IsEnabled = false;
            _pan.IsEnabled = false;
            _zoomIn.IsEnabled = false;
            _zoomOut.IsEnabled = false;
            _canvas.PanMode = false;
            // Failures while disabling controls or hiding the keyboard are swallowed so the
            // overlay is still shown.
            HideKeyboard();
        }
        catch { }
        // The reason is shown after HideKeyboard, so its "⌨ OFF" does not cover why the session ended.
        Toast(reason);
        _landscape = false;
        _menu.WidthRequest = eViewUiConstants.MenuWidth;
        _menu.IsVisible = true;
        Grid.SetRow(_sessionReconnect, 0);
        Grid.SetColumn(_sessionReconnect, 0);
        Grid.SetRow(_sessionBack, 0);
        Grid.SetColumn(_sessionBack, ModeControlExtensions.CompactEndedBackColumnIndex);

        _toolsPanel.IsVisible = false;
        _sessionEndOverlay.IsVisible = true;
        UpdatePresentation();

        // Unfocused again at the end so the Entry cannot keep the keyboard open behind the
        // overlay.
        if (_keyboardCapture.IsFocused) _keyboardCapture.Unfocus();
    }

    /// <summary>
    /// Fire-and-forget: one PollQueue(false) runs after the refresh interval, while a full frame is
    /// requested at once.
    /// </summary>
    private void HandleAccepted(int sid)
    {
        _ = MainThread.InvokeOnMainThreadAsync(async () => await Task.Delay(AppConfig.RemoteRefreshIntervalMilliseconds).ContinueWith(_ => _service.PollQueue(false), CancellationToken.None).Unwrap());

        HandleStatus(Locale.T("waiting"));
        _ = _service.RequestFrameAsync(true);
    }

    /// <summary>
    /// A non-zero swap means a tile is still being handled, and this one is dropped rather than
    /// queued.
    /// </summary>
    private void HandleTile(int x, int y, int w, int h, byte[] payload)
    {
        // Gdy poprzedni kafel jest jeszcze przetwarzany, nadchodzący kafel jest odrzucany;
        // bramka jest zwalniana zaraz po nałożeniu kafla.
        if (Interlocked.Exchange(ref _frameBusy, 1) != 0) return;
        try
        {
            // A payload shorter than three bytes is dropped; the gate must be reopened here, or
            // every later tile would be refused.
            if (payload.Length < 3) { Interlocked.Exchange(ref _frameBusy, 0); return; }
            // The first three payload bytes go to DecodeTile as two values and a flag (third byte
            // non-zero).
            var tile = _canvas.DecodeTile(x, y, w, h, payload, payload[0], payload[1], payload[2] != 0);
            _canvas.ApplyTile(tile);
            // The gate is released once the tile is applied, so the next tiles of the same update
            // are applied too. Each applied tile schedules one more poll.
            Interlocked.Exchange(ref _frameBusy, 0);
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                UpdatePanButton();
                HandleStatus("Live");
                await Task.Delay(AppConfig.RemoteRefreshIntervalMilliseconds);
                await _service.PollQueue();
            });
        }
        catch (Exception ex)
        {
            // Reopened on failure too, so one bad tile does not block the rest.
            Interlocked.Exchange(ref _frameBusy, 0);
            MainThread.BeginInvokeOnMainThread(() => HandleStatus("Nie udało się odczytać kafla: " + ex.Message));
        }
    }

    /// <summary>
    /// Created on first Toast and then reused; it stays on screen with the last text.
    /// </summary>
    private Label? _statusLabel;

    /// <summary>
    /// Each appearance starts a connect without awaiting it; the _opening gate drops overlapping
    /// attempts.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _ = OpenSessionAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Closes with a bye and does not wait for the close to finish.
        _ = _service.CloseAsync(true, null);
    }

    /// <summary>Opens the session with the target through the relay; a failure ends it on screen.</summary>
    private async Task OpenSessionAsync()
    {
        // A second call while one is still connecting returns at once.
        if (Interlocked.Exchange(ref _opening, 1) == 1) return;
        try
        {
            // Clearing _closing here lets a later disconnect or back navigation close the new
            // session.
            Interlocked.Exchange(ref _closing, 0);
            _canvas.LongPressMilliseconds = LongPressRightClickMilliseconds;
            HandleStatus("Connecting to " + (_target.Name ?? _target.MachineId) + "…");
            await _service.ConnectAsync(_host, _port, _target.MachineId, _target.Password, _target.IsGuest);
        }
        catch (Exception ex) when (ex is IOException || ex is SocketException || ex is OperationCanceledException || ex is InvalidOperationException)
        {
            Dispatcher.Dispatch(() =>
            {
                ShowSessionEnded("Connection failed: " + ex.Message);
            });
        }
        finally
        {
            // Cleared in every case; until then HandleStatus cannot end the session, so statuses
            // raised while connecting only show as toasts.
            Interlocked.Exchange(ref _opening, 0);
        }
    }

    /// <summary>
    /// Creates a bold white-on-theme button with its click handler attached.
    /// </summary>
    private Button Action(string text, EventHandler clicked)
    {
        var button = new Button { Text = text, BackgroundColor = AppConfig.Theme.Primary, TextColor = Colors.White, FontAttributes = FontAttributes.Bold };
        button.Clicked += clicked;
        return button;
    }

    /// <summary>
    /// Creates the quick keyboard switch button with its icon, the ⌨ text and its off colour.
    /// </summary>
    private Button CloseKeyboardButton(EventHandler clicked)
    {
        var button = new SwitchButton { ImageSource = ConfiguredSvgButtonFactory.Button7ImageSource, Text = "⌨", BackgroundColor = Color.FromRgb(0xFF, 0xF5, 0xF5) };
        button.Clicked += clicked;
        return button;
    }

    /// <summary>An empty button that fills a cell of the tap strip.</summary>
    private Button SwNeutralButton() => new SwitchButton { BackgroundColor = Colors.Transparent, BorderWidth = 0 };

    /// <summary>A short message over the screen.</summary>
    private void Toast(string text)
    {
        // The label is added to the content grid's first row on first use.
        if (_statusLabel == null)
        {
            _statusLabel = new Label { TextColor = Colors.White, BackgroundColor = Color.FromRgba(0, 0, 0, 0.6), Padding = new Thickness(8, 4), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Start, ZIndex = 90 };
            ((Grid)Content).Children.Add(_statusLabel);
        }
        _statusLabel.Text = text;
    }

    /// <summary>Shows the session's state; once the service is no longer connected the session has ended.</summary>
    private void HandleStatus(string status)
    {
        // Runs on the UI thread; e.g. "Live" while connected only updates the toast, but any
        // status after the service disconnects, outside a connect attempt, ends the session with
        // that status as reason.
        Dispatcher.Dispatch(() =>
        {
            Toast(status);
            // CompareExchange(0, 0) only reads _opening atomically and never changes it.
            if (!_service.IsConnected && Interlocked.CompareExchange(ref _opening, 0, 0) == 0)
                ShowSessionEnded(status);
        });
    }

    private void HandleFrameImage(byte[] image)
    {
        // Whole-frame updates, encoded or raw BGRA, go straight to the canvas without the tile
        // gate.
        _canvas.SetImageFrame(image);
        HandleStatus("Live");
    }

    private void HandleRawFrame(int w, int h, byte[] bgra)
    {
        _canvas.SetRawBgraFrame(w, h, bgra);
        HandleStatus("Live");
    }

    /// <summary>Asks the user for the session password; null when cancelled.</summary>
    private async Task<string?> RequestMachinePasswordPartAsync(RemoteTarget target, string part)
    {
        // A second prompt requested while one is open returns null at once instead of stacking
        // dialogs.
        if (Interlocked.Exchange(ref _passwordBusy, 1) == 1) return null;
        try
        {
            return await DisplayPromptAsync(target.Name ?? target.MachineId, part, "OK", "Cancel");
        }
        finally
        {
            Interlocked.Exchange(ref _passwordBusy, 0);
        }
    }

    /// <summary>Keys go through the keyboard queue, so they stay in order with typed text.</summary>
    private Task SendRemoteKeyWhenKeyboardReadyAsync(string key, Func<Task> send)
    {
        // The returned task is the queue tail read after queuing, so awaiting it waits until this
        // key and everything queued before it have been sent or failed.
        QueueKeyboardInput(send, key);
        lock (_keyboardQueueLock) return _keyboardSendTail;
    }

    private Task QueuePointerInputAsync(Func<Task> operation, string actionName)
    {
        // Same pattern as the keyboard variant, on the pointer chain.
        QueuePointerInput(operation, actionName);
        lock (_pointerQueueLock) return _pointerSendTail;
    }

    /// <summary>
    /// When on, this just calls HideKeyboard; when off, it resets the Entry before focusing it, so
    /// typing starts from the anchor, then tells the service and updates the button after that call
    /// completes.
    /// </summary>
    private async Task ToggleKeyboardAsync()
    {
        if (_keyboardActive)
        {
            HideKeyboard();
            return;
        }
        ResetKeyboardCapture();
        _keyboardCapture.Focus();
        _keyboardActive = true;
        await _service.SetKeyboardActiveAsync(true);
        UpdateKeyboardButton();
        Toast(Locale.T("keyboard_on"));
    }

    private async Task CloseRemoteSessionAsync(bool sendBye, bool showStoppedIndicator)
    {
        // Runs once per open session; only OpenSessionAsync clears _closing again.
        if (Interlocked.Exchange(ref _closing, 1) == 1) return;
        await _service.CloseAsync(sendBye, null);
        if (showStoppedIndicator)
            ShowSessionEnded(Locale.T("disconnect"));
    }

    /// <summary>
    /// Re-enables the same eleven controls ShowSessionEnded disabled and clears _sessionEnded so
    /// the ended view can appear again.
    /// </summary>
    private Task HideSessionEndedToolbarAsync()
    {
        _sessionEndOverlay.IsVisible = false;
        _toolsPanel.IsVisible = true;
        foreach (Button button in new[] { _refresh, _rightClick, _enter, _escape, _tab, _backspace, _keyboard, _fit, _pan, _zoomIn, _zoomOut })
            button.IsEnabled = true;
        Interlocked.Exchange(ref _sessionEnded, 0);
        UpdatePresentation();
        return Task.CompletedTask;
    }

    private async Task ReconnectSessionAsync()
    {
        // The old frame is cleared before connecting, and the guard stays set until the connect
        // attempt returns.
        if (Interlocked.Exchange(ref _reconnectBusy, 1) == 1) return;
        try
        {
            _canvas.ClearFrame();
            await OpenSessionAsync();
        }
        finally
        {
            Interlocked.Exchange(ref _reconnectBusy, 0);
        }
    }

    /// <summary>
    /// Runs on the main thread, closes without the stopped overlay, and pops only if this page is
    /// still on the navigation stack.
    /// </summary>
    private Task NavigateToTargetListOnUiAsync() => MainThread.InvokeOnMainThreadAsync(async () =>
    {
        await CloseRemoteSessionAsync(sendBye: true, showStoppedIndicator: false);
        if (Navigation.NavigationStack.Contains(this))
            await Navigation.PopAsync();
    });
}
