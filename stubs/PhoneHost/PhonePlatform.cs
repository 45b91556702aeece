/*
 * Part of the PhoneHost stand-in (see PhoneHost.cs): what a phone platform gives MAUI here —
 * one UI thread with its dispatcher and synchronization context, the main-thread hooks,
 * preferences kept in a JSON file, a launcher that records and prints addresses, and the display.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace PhoneHost;

/// <summary>The phone's UI thread: a queue of work run in order on one thread.</summary>
public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public UiThread()
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (Action work in _queue.GetConsumingEnumerable())
            {
                try { work(); }
                catch (Exception ex) { Console.Error.WriteLine("UI thread: " + ex); }
            }
        }) { IsBackground = true, Name = "phone-ui" };
        _thread.Start();
    }

    public bool IsCurrent => Thread.CurrentThread == _thread;
    public bool IsDispatchRequired => !IsCurrent;
    public bool Dispatch(Action action) { _queue.Add(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }
    public IDispatcherTimer CreateTimer() => new UiTimer(this);
    public IDispatcher? GetForCurrentThread() => this;
    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));
    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs work on the UI thread and waits for it.</summary>
    public void Invoke(Action action)
    {
        if (IsCurrent) { action(); return; }
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() => { try { action(); done.SetResult(); } catch (Exception ex) { done.SetException(ex); } });
        done.Task.GetAwaiter().GetResult();
    }

    private sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        private int _generation;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            int generation = ++_generation;
            IsRunning = true;
            void Schedule() => ui.DispatchDelayed(Interval, () =>
            {
                if (generation != _generation || !IsRunning) return;
                Tick?.Invoke(this, EventArgs.Empty);
                if (IsRepeating && IsRunning && generation == _generation) Schedule(); else IsRunning = false;
            });
            Schedule();
        }

        public void Stop() { IsRunning = false; _generation++; }
    }
}

/// <summary>Preferences in one JSON file, which outlives the process like a phone's storage.</summary>
public sealed class FilePreferences(string path) : IPreferences
{
    private readonly object _gate = new();
    private Dictionary<string, string> _values = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
        : new();

    private static string Key(string key, string? sharedName) => string.IsNullOrEmpty(sharedName) ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string? sharedName = null) { lock (_gate) return _values.ContainsKey(Key(key, sharedName)); }
    public void Remove(string key, string? sharedName = null) { lock (_gate) { _values.Remove(Key(key, sharedName)); Save(); } }
    /// <summary>
    /// Clear ignores sharedName and empties every stored key in this stub, whereas MAUI's
    /// Preferences.Clear with a shared name clears only that shared container.
    /// </summary>
    public void Clear(string? sharedName = null) { lock (_gate) { _values.Clear(); Save(); } }

    /// <summary>
    /// Set accepts any type JSON can serialize in this stub, whereas MAUI's Preferences throws
    /// NotSupportedException for types outside its supported primitives, strings and dates.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_gate)
        {
            _values[Key(key, sharedName)] = JsonSerializer.Serialize(value);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_gate)
            return _values.TryGetValue(Key(key, sharedName), out string? json) ? JsonSerializer.Deserialize<T>(json)! : defaultValue;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(_values));
    }
}

/// <summary>Opens nothing: records and prints each address, as a phone would hand it to a browser.</summary>
public sealed class PrintingLauncher(Action<string> print) : ILauncher
{
    public List<Uri> Opened { get; } = new();
    /// <summary>
    /// CanOpenAsync answers true for every address and OpenAsync opens nothing here, unlike MAUI's
    /// launcher, which asks the platform whether an app can handle the address and then starts it.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { Opened.Add(uri); print("OPEN " + uri); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { print("OPEN FILE " + request.File?.FullPath); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

public sealed class FixedDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo { get; } = new(1080, 1920, 3, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
    /// <summary>
    /// The display never changes in this stub, so this event is never raised, while on a phone MAUI
    /// raises it when rotation or display metrics change.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged;
}

public static class PhonePlatform
{
    private static UiThread? _ui;

    /// <summary>Installs the platform services once per process; the UI thread is shared by every start.</summary>
    public static UiThread Install(string preferencesFile, PrintingLauncher launcher)
    {
        _ui ??= new UiThread();
        UiThread ui = _ui;
        DispatcherProvider.SetCurrent(ui);
        CallInternal(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => ui.IsCurrent), (Action<Action>)(a => ui.Dispatch(a)));
        CallInternal(typeof(Preferences), "SetDefault", new FilePreferences(preferencesFile));
        CallInternal(typeof(Launcher), "SetDefault", launcher);
        CallInternal(typeof(DeviceDisplay), "SetCurrent", new FixedDisplay());
        return ui;
    }

    private static void CallInternal(Type type, string name, params object[] args) =>
        type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);
}
