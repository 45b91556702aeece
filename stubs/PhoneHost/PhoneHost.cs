/*
 * Stand-in for the phone OS that hosts MyDeskViewerO (no phone or MAUI workload exists here).
 * A console program doing the host's part and no more: it installs the platform services
 * (PhonePlatform.cs), starts the app through its own start (MauiProgram.CreateMauiApp), gives the
 * window a handler whose services answer alert/prompt dialogs, prints the current page as text,
 * takes taps, typing, switch toggles, dialog answers and canvas touches, and saves the canvas
 * surface as PNG. Tests drive the app through this same class.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using pl.elmetix.MyDeskViewerO;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace PhoneHost;

/// <summary>A dialog the app is waiting on.</summary>
public sealed record PendingDialog(string Kind, string Title, string Message, string? Accept, string? Cancel, TaskCompletionSource<string?> Answer);

public sealed class Host
{
    private readonly Action<string> _print;
    private readonly object _dialogGate = new();
    private PendingDialog? _dialog;
    private long _touchId;

    public UiThread Ui { get; }
    public PrintingLauncher Launcher { get; }
    public Window Window { get; private set; } = null!;

    private Host(string dataDir, Action<string> print)
    {
        _print = print;
        Launcher = new PrintingLauncher(print);
        Ui = PhonePlatform.Install(Path.Combine(dataDir, "preferences.json"), Launcher);
    }

    /// <summary>Starts the app as the phone does: its MauiApp, then its window.</summary>
    public static Host Start(string dataDir, Action<string>? print = null)
    {
        var host = new Host(dataDir, print ?? (_ => { }));
        host.Ui.Invoke(host.Launch);
        return host;
    }

    private void Launch()
    {
        MauiApp mauiApp = MauiProgram.CreateMauiApp();
        var app = (IApplication)mauiApp.Services.GetRequiredService<IApplication>();
        var context = new MauiContext(new DialogServices(mauiApp.Services, this));
        Window = (Window)app.CreateWindow(new ActivationState(context));
        Window.Handler = new WindowHandler(context);
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        // A platform subscribes the window's dialogs when its page gets a native view; there is
        // none here, so the host subscribes them itself.
        object alerts = typeof(Window).GetProperty("AlertManager", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(Window)!;
        alerts.GetType().GetMethod("Subscribe", System.Type.EmptyTypes)!.Invoke(alerts, null);
        // Dialogs wait until a page's platform is enabled, which a native view would do.
        Window.DescendantAdded += (_, e) => EnablePlatform(e.Element);
        foreach (Element element in All(Window.Page!)) EnablePlatform(element);
        // The page appears once the window is shown.
        typeof(Window).GetMethod("SendWindowAppearing", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(Window, null);
    }

    private static readonly System.Reflection.PropertyInfo PlatformEnabled =
        typeof(VisualElement).GetProperty("IsPlatformEnabled", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!;

    private static void EnablePlatform(Element element)
    {
        if (element is Page page) PlatformEnabled.SetValue(page, true);
        // The phone keyboard goes to the entry the app focuses (Focus/Unfocus), as a platform does.
        if (element is Entry entry)
            entry.FocusChangeRequested += (_, e) =>
            {
                ((IView)entry).IsFocused = e.Focus;
                e.Result = true;
            };
    }

    public Page CurrentPage
    {
        get
        {
            Page root = Window.Page!;
            if (root.Navigation.ModalStack.Count > 0) return root.Navigation.ModalStack[^1];
            return root is NavigationPage nav ? nav.CurrentPage : root;
        }
    }

    public PendingDialog? Dialog { get { lock (_dialogGate) return _dialog; } }

    // MARK: Dialogs

    private Task<string?> Ask(string kind, string title, string message, string? accept, string? cancel)
    {
        var dialog = new PendingDialog(kind, title, message, accept, cancel, new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (_dialogGate) _dialog = dialog;
        _print($"DIALOG {kind}: {title} — {message} [{accept ?? ""}{(cancel != null ? " | " + cancel : "")}]");
        return dialog.Answer.Task;
    }

    /// <summary>Answers the open dialog: yes/no (or its button text) for an alert, text or "cancel" for a prompt.</summary>
    public bool Answer(string answer)
    {
        PendingDialog? dialog;
        lock (_dialogGate) { dialog = _dialog; _dialog = null; }
        if (dialog == null) return false;
        dialog.Answer.SetResult(answer);
        return true;
    }

    private sealed class DialogServices(IServiceProvider app, Host host) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => app.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" when serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) =>
                (Func<Page, AlertArguments, Task<bool>>)(async (_, a) =>
                {
                    string? answer = await host.Ask("alert", a.Title, a.Message, a.Accept, a.Cancel);
                    return a.Accept != null && (answer == "yes" || answer == a.Accept);
                }),
            "Microsoft.Maui.Controls.DisplayPrompt" when serviceType == typeof(Func<Page, PromptArguments, Task<string>>) =>
                (Func<Page, PromptArguments, Task<string>>)(async (_, a) =>
                {
                    string? answer = await host.Ask("prompt", a.Title, a.Message, a.Accept, a.Cancel);
                    return answer == "cancel" ? null! : answer!;
                }),
            _ => (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException("No service " + serviceType);
    }

    /// <summary>The window's handler: no native window, only the context whose services answer dialogs.</summary>
    private sealed class WindowHandler(IMauiContext context) : IElementHandler
    {
        public object? PlatformView => null;
        public IElement? VirtualView { get; private set; }
        public IMauiContext? MauiContext { get; private set; } = context;
        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() => VirtualView = null;
    }

    // MARK: Reading the page

    /// <summary>The current page as text: title, toolbar, then its views in order.</summary>
    public string Describe() => OnUi(() =>
    {
        var sb = new StringBuilder();
        Page page = CurrentPage;
        sb.AppendLine("== " + page.Title + " (" + page.GetType().Name + ")");
        foreach (ToolbarItem item in page.ToolbarItems)
            sb.AppendLine("[toolbar: " + item.Text + "]");
        if (page is ContentPage content && content.Content != null)
            DescribeView(content.Content, sb, 0);
        if (Dialog is { } dialog)
            sb.AppendLine($"DIALOG {dialog.Kind}: {dialog.Title} — {dialog.Message}");
        return sb.ToString();
    });

    private static void DescribeView(IView view, StringBuilder sb, int depth)
    {
        if (view is VisualElement { IsVisible: false }) return;
        string pad = new(' ', depth * 2);
        switch (view)
        {
            case Label label when !string.IsNullOrEmpty(label.Text): sb.AppendLine(pad + label.Text); break;
            case Entry entry: sb.AppendLine(pad + "<" + entry.Placeholder + ": " + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text) + ">"); break;
            case Button button when !string.IsNullOrEmpty(button.Text): sb.AppendLine(pad + "[" + button.Text + "]" + (button.IsEnabled ? "" : " (disabled)")); break;
            case Switch sw: sb.AppendLine(pad + "(switch " + (sw.IsToggled ? "on" : "off") + ")"); break;
            case Picker picker: sb.AppendLine(pad + "{picker: " + picker.SelectedItem + " of " + string.Join(", ", picker.Items) + "}"); break;
            case SessionCanvas: sb.AppendLine(pad + "<remote screen>"); break;
        }
        if (view is ScrollView scroll && scroll.Content != null) DescribeView(scroll.Content, sb, depth);
        else if (view is Border border && border.Content != null) DescribeView(border.Content, sb, depth);
        else if (view is ContentView cv && view is not SessionCanvas && cv.Content != null) DescribeView(cv.Content, sb, depth);
        else if (view is Microsoft.Maui.ILayout layout)
            foreach (IView child in layout.OrderBy(c => (c as VisualElement)?.ZIndex ?? 0)) DescribeView(child, sb, depth + 1);
    }

    private static IEnumerable<Element> All(Element root) =>
        new[] { root }.Concat(((IElementController)root).LogicalChildren.SelectMany(All));

    private IEnumerable<Element> Visible() =>
        All(CurrentPage).Where(e => e is not VisualElement v || IsShown(v));

    private static bool IsShown(VisualElement v)
    {
        for (Element? e = v; e != null; e = e.Parent)
            if (e is VisualElement { IsVisible: false }) return false;
        return true;
    }

    // MARK: Input

    public T OnUi<T>(Func<T> work)
    {
        T result = default!;
        Ui.Invoke(() => result = work());
        return result;
    }

    /// <summary>Taps the first visible, enabled button (or toolbar item) whose text starts with text.</summary>
    public void Tap(string text) => Ui.Invoke(() =>
    {
        if (CurrentPage.ToolbarItems.FirstOrDefault(t => t.Text == text) is { } item) { ((IMenuItemController)item).Activate(); return; }
        // A tab is a text-less button laid over its label.
        Button button = Visible().OfType<Button>().FirstOrDefault(b => b.IsEnabled && b.Text == text)
            ?? Visible().OfType<Label>().Where(l => l.Text == text && l.Parent is Grid).Select(l => ((Grid)l.Parent).Children.OfType<Button>().FirstOrDefault()).FirstOrDefault(b => b != null)
            ?? Visible().OfType<Button>().FirstOrDefault(b => b.IsEnabled && b.Text?.StartsWith(text, StringComparison.Ordinal) == true)
            ?? throw new InvalidOperationException("No button " + text);
        ((IButtonController)button).SendClicked();
    });

    /// <summary>Types into the entry with this placeholder, as the phone keyboard does: the text becomes value.</summary>
    public void Type(string placeholder, string value) => Ui.Invoke(() =>
    {
        Entry entry = Visible().OfType<Entry>().FirstOrDefault(e => e.Placeholder == placeholder)
            ?? throw new InvalidOperationException("No field " + placeholder);
        entry.Text = value;
    });

    /// <summary>The phone keyboard on the entry that has focus: text appended, or the delete key pressed
    /// <paramref name="delete"/> times, one change each, 100 ms apart as a finger presses it.</summary>
    public void Keyboard(string? append, int delete = 0)
    {
        for (int press = 0; press < Math.Max(1, delete); press++)
        {
            if (press > 0) Thread.Sleep(100);
            Ui.Invoke(() =>
            {
                Entry entry = All(CurrentPage).OfType<Entry>().FirstOrDefault(e => e.IsFocused)
                    ?? throw new InvalidOperationException("No field has focus: the keyboard is closed");
                string text = entry.Text ?? "";
                entry.Text = delete > 0 ? text[..Math.Max(0, text.Length - 1)] : text + append;
            });
        }
    }

    /// <summary>Flips the switch in the row with this label (the n-th switch when label is a number).</summary>
    public void Toggle(string label) => Ui.Invoke(() =>
    {
        Switch sw = int.TryParse(label, out int index)
            ? Visible().OfType<Switch>().ElementAt(index)
            : Visible().OfType<Label>().Where(l => l.Text == label && l.Parent is Grid).Select(l => ((Grid)l.Parent).Children.OfType<Switch>().FirstOrDefault()).FirstOrDefault(s => s != null)
              ?? throw new InvalidOperationException("No switch " + label);
        sw.IsToggled = !sw.IsToggled;
    });

    public void Pick(string item) => Ui.Invoke(() =>
    {
        Picker picker = Visible().OfType<Picker>().First();
        picker.SelectedIndex = picker.Items.IndexOf(item);
    });

    private SKCanvasView Surface() => OnUi(() => All(CurrentPage).OfType<SKCanvasView>().First());

    /// <summary>A finger on the remote screen's surface at pixel x,y: down, move, up.</summary>
    public void Touch(string action, float x, float y, long finger = 0)
    {
        SKCanvasView view = Surface();
        SKTouchAction kind = action switch { "down" => SKTouchAction.Pressed, "move" => SKTouchAction.Moved, "up" => SKTouchAction.Released, _ => SKTouchAction.Cancelled };
        if (kind == SKTouchAction.Pressed && finger == 0) _touchId++;
        Ui.Invoke(() => view.SendTouch(new SKTouchEventArgs(_touchId + finger, kind, new SKPoint(x, y))));
    }

    /// <summary>The last drawn canvas surface as PNG.</summary>
    public byte[]? CanvasPng() => OnUi(() => Surface().Snapshot());

    /// <summary>Waits until the condition holds on the UI thread.</summary>
    public bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            if (OnUi(condition)) return true;
            Thread.Sleep(25);
        }
        return false;
    }
}
