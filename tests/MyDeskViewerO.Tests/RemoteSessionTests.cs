/*
 * Tests remote sessions opened from the phone to the fixture relay's machines, 111111111 without a
 * password and 222222222 with password 4321. Input goes in through Host.Touch, typing and tool
 * buttons. What the machine received is read from its Log and Text, and what the phone shows is
 * read by decoding CanvasPng with SkiaSharp. The helpers convert remote pixel coordinates to
 * canvas coordinates: the frame is scaled to the full 1080-pixel width and centred in the
 * 1920-pixel height.
 */
using EViewRelay;
using Microsoft.Maui.Controls;
using PhoneHost;
using pl.elmetix.MyDeskViewerO;
using SkiaSharp;
using Xunit;
using static MyDeskViewerO.Tests.ViewerFixture;

namespace MyDeskViewerO.Tests;

[Collection("viewer")]
public class RemoteSessionTests
{
    private readonly ViewerFixture _f;

    public RemoteSessionTests(ViewerFixture fixture) => _f = fixture;

    private static void Connect(Host host, string machineId, string password = "")
    {
        host.Type("Machine ID", machineId);
        host.Type("Session password (optional)", password);
        host.Tap("Connect");
        Wait(host, () => host.CurrentPage is RemotePage && Shows(host, "Live"));
    }

    /// <summary>The colour the viewer shows at remote pixel x,y (the frame fills the 1080-wide surface).</summary>
    private static SKColor Shown(Host host, int x, int y)
    {
        using SKBitmap shot = SKBitmap.Decode(host.CanvasPng());
        // Example: an 800×600 frame would give a scale of 1.35 and a top of (1920 − 810) / 2 =
        // 555, so remote pixel 400,300 is read at canvas pixel 540,960.
        float scale = 1080f / RemoteMachine.Width, top = (1920 - RemoteMachine.Height * scale) / 2;
        return shot.GetPixel((int)(x * scale), (int)(top + y * scale));
    }

    private static (float X, float Y) Surface(int x, int y)
    {
        float scale = 1080f / RemoteMachine.Width;
        // The mapping is the same as in Shown, but kept as floats for Touch. With the 800×600
        // example, remote 100,200 maps to 135,825.
        return (x * scale, (1920 - RemoteMachine.Height * scale) / 2 + y * scale);
    }

    private static void Tap(Host host, int x, int y)
    {
        (float sx, float sy) = Surface(x, y);
        // A down and up at the same point with no pause reaches the machine as a click, as V10
        // checks.
        host.Touch("down", sx, sy);
        host.Touch("up", sx, sy);
    }

    [Fact]
    public void V2_GuestConnectRefusesEmptyIdAndRemembersMachine()
    {
        string data = Directory.CreateTempSubdirectory("phone-").FullName;
        Host host = _f.Start(data);
        host.Tap("Connect");
        Wait(host, () => host.Dialog?.Message == "Enter a Machine ID.");
        host.Answer("OK");
        // CurrentPage is read through OnUi, on the UI thread, and the page must still be MainPage
        // after the refused connect.
        Assert.IsType<MainPage>(host.OnUi(() => host.CurrentPage));
        host.Tap("Settings");
        host.Toggle("Remember machine");
        host.Tap("GUEST");
        Connect(host, "111111111");
        // The colour at 400,300 shows the machine's frame drawn on the canvas.
        Assert.Equal(new SKColor(0x1E, 0x3A, 0x5F), Shown(host, 400, 300));
        using var restarted = new PhoneProcess(data);
        // Remember machine was switched on before connecting, so the restarted phone fills in the
        // id.
        restarted.Expect("<Machine ID: 111111111>");
    }

    [Fact]
    public void V9_ScreenShowsLiveAndZoomsFitsPans()
    {
        Host host = _f.Start();
        Connect(host, "111111111");
        RemoteMachine machine = _f.Relay.Machines["111111111"];
        byte[] first = host.CanvasPng()!;
        // This changes the remote screen, and the canvas must follow without any tap.
        machine.Apply([40, .. "live"u8]);
        Wait(host, () => !host.CanvasPng()!.SequenceEqual(first));
        host.Tap("🔄");
        Wait(host, () => Shows(host, "Live"));
        byte[] fit = host.CanvasPng()!;

        host.Tap("＋");
        // ＋ zooms from fit to 125%, and − must give back exactly the fit pixels.
        Wait(host, () => Shows(host, "Zoom 125%") && !host.CanvasPng()!.SequenceEqual(fit));
        host.Tap("−");
        Wait(host, () => host.CanvasPng()!.SequenceEqual(fit));
        host.Tap("＋");
        byte[] zoomed = host.CanvasPng()!;
        machine.Log.Clear();
        // A drag while zoomed pans the view: the canvas changes, but the machine gets neither a
        // click nor a drag.
        host.Touch("down", 500, 900);
        host.Touch("move", 600, 950);
        host.Touch("up", 600, 950);
        Wait(host, () => !host.CanvasPng()!.SequenceEqual(zoomed));
        Assert.DoesNotContain(machine.Log, l => l.StartsWith("click") || l.StartsWith("drag"));
        host.Tap("FIT");
        Wait(host, () => host.CanvasPng()!.SequenceEqual(fit));
    }

    [Fact]
    public void V10_TouchesKeysAndTypingReachRemoteInOrder()
    {
        Host host = _f.Start();
        RemoteMachine machine = _f.Relay.Machines["111111111"];
        Connect(host, "111111111");
        // Each tool is the top view of its own cell in the tools grid, which holds it once: taps reach it.
        host.OnUi(() =>
        {
            static IEnumerable<Element> Tree(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Tree));
            static bool Covers(BindableObject v, int row, int column) =>
                Grid.GetRow(v) <= row && row < Grid.GetRow(v) + Grid.GetRowSpan(v) && Grid.GetColumn(v) <= column && column < Grid.GetColumn(v) + Grid.GetColumnSpan(v);
            // Later children in a Grid cover earlier ones. For each tool, the last child covering
            // its row and column must be the tool itself, and no child may be listed twice.
            // SwitchButtons are left out. OnUi needs a return value, hence the 0.
            var tools = (Grid)Tree(host.CurrentPage).OfType<Button>().First(b => b.Text == "Esc").Parent;
            Assert.Equal(tools.Children.Count, tools.Children.Distinct().Count());
            foreach (Button tool in tools.Children.OfType<Button>().Where(b => b is not SwitchButton))
                Assert.Same(tool, tools.Children.Cast<BindableObject>().Last(v => Covers(v, Grid.GetRow(tool), Grid.GetColumn(tool))));
            return 0;
        });
        machine.Log.Clear();
        Tap(host, 400, 300);
        Wait(host, () => machine.Log.Contains("click 400,300"));
        // The frame the machine sends back after the click must make that pixel strongly red.
        Wait(host, () => Shown(host, 400, 300).Red > 200);

        (float sx, float sy) = Surface(100, 200);
        host.Touch("down", sx, sy);
        // The pause after the press comes before any move, and this drag must reach the machine as
        // a drag starting at 100,200.
        Thread.Sleep(400);
        host.Touch("move", sx + 60, sy + 30);
        Thread.Sleep(50);
        host.Touch("move", sx + 120, sy + 60);
        host.Touch("up", sx + 120, sy + 60);
        Wait(host, () => machine.Log.Any(l => l.StartsWith("drag 100,200 -> ")));

        host.Touch("down", sx, sy + 200);
        // A long press gives a right-click. With the 800×600 example, the point 200 canvas pixels
        // lower is remote y 200 + 200 / 1.35 ≈ 348, hence the "100,3" prefix. ≡ then sends a
        // second right-click.
        Thread.Sleep(900);
        host.Touch("up", sx, sy + 200);
        Wait(host, () => machine.Log.Any(l => l.StartsWith("right-click 100,3")));
        host.Tap("≡");
        Wait(host, () => machine.Log.Count(l => l.StartsWith("right-click")) == 2);

        machine.Log.Clear();
        // The phone keyboard types only into a focused field: ⌨ opens it.
        Assert.Throws<InvalidOperationException>(() => host.Keyboard("x"));
        host.Tap("⌨");
        Wait(host, () => host.Describe().Contains("[⌨ ON]"));
        Thread.Sleep(100);
        // One keystroke at a time, as a user types: the field ignores events while it resets.
        foreach (Action keystroke in new Action[]
        {
            () => host.Keyboard("ab"), () => host.Keyboard(null, 1), () => host.Tap("Enter"), () => host.Keyboard("cd"),
            () => host.Tap("Tab"), () => host.Tap("⌫"), () => host.Tap("Esc"), () => host.Keyboard("ef")
        })
        {
            keystroke();
            Thread.Sleep(100);
        }
        // If fewer than eight events arrive, the assert message lists the whole log.
        bool all = host.WaitFor(() => machine.Log.Count >= 8);
        Assert.True(all, string.Join(" | ", machine.Log));
        // Deleting one character and ⌫ both send key 8; Enter, Tab and Esc send 13, 9 and 27. Only
        // the first eight entries are compared.
        Assert.Equal(new[] { "text ab", "key 8", "key 13", "text cd", "key 9", "key 8", "key 27", "text ef" }, machine.Log.Take(8));
        Assert.EndsWith("a\nef", machine.Text);
    }

    [Fact]
    public void V11_SessionPasswordIsAskedAndWrongOneRefused()
    {
        Host host = _f.Start();
        host.Type("Machine ID", "222222222");
        host.Tap("Connect");
        // 222222222 needs password 4321, so connecting without one asks for it, and 1111 is
        // refused with a retry prompt.
        Wait(host, () => host.Dialog?.Message == "Session password");
        host.Answer("1111");
        Wait(host, () => host.Dialog?.Message == "Wrong password, try again");
        host.Answer("4321");
        Wait(host, () => Shows(host, "Live"));

        Host guest = _f.Start();
        // A second phone that types the password into the form connects without being asked.
        Connect(guest, "222222222", "4321");
    }

    [Fact]
    public void V12_SessionEndsThenReconnectsAndGoesBack()
    {
        Host host = _f.Start();
        Connect(host, "111111111");
        host.Tap("Disconnect");
        Wait(host, () => host.Describe().Contains("[↺ Reconnect]"));
        // After a disconnect, a line equal to "Disconnect" stays on screen next to the Reconnect
        // button.
        Assert.True(Shows(host, "Disconnect"));
        host.Tap("↺ Reconnect");
        Wait(host, () => Shows(host, "Live") && !host.Describe().Contains("[↺ Reconnect]"));

        // The keyboard is on when the peer closes: hiding it must not cover the reason.
        host.Tap("⌨");
        Wait(host, () => Shows(host, "⌨ ON"));
        // The relay closes the session from the machine's side and returns how many sessions it
        // closed.
        Assert.True(_f.Relay.CloseSessions("111111111") >= 1);
        Wait(host, () => host.Describe().Contains("[↺ Reconnect]"));
        Assert.True(Shows(host, "Session closed by the remote computer"));
        host.Tap("←");
        Wait(host, () => host.CurrentPage is MainPage);

        // The relay itself stops mid-session: the lost link ends the session too.
        var relay = new Relay(0, [RemoteMachine.Parse("333333333")]);
        relay.Start();
        // The app finds its relay through EVIEW_RELAY_PORT, so this session goes to the new relay,
        // which is then stopped.
        Environment.SetEnvironmentVariable("EVIEW_RELAY_PORT", relay.Port.ToString());
        try
        {
            Connect(host, "333333333");
            relay.Dispose();
            Wait(host, () => host.Describe().Contains("[↺ Reconnect]"));
            Assert.True(Shows(host, "Connection closed"));
        }
        finally
        {
            // The port is restored in finally because later tests share the fixture's relay.
            Environment.SetEnvironmentVariable("EVIEW_RELAY_PORT", _f.Relay.Port.ToString());
        }
    }
}
