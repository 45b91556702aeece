/*
 * A static logging hub. log stamps each line, hands it to the console action set by InitConsole
 * and, when file logging is on, queues it on an unbounded channel. A single background task reads
 * that channel and appends each line to a per-day file. InitLogging runs once to fix the app name
 * and folder. Lines queued before the writer starts wait in the channel until it does.
 * SetRuntimeDiagnosticLogging switches ordinary lines and local file output on or off, and
 * CountMsg keeps per-message counters under a lock.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace elmetix;

public partial class elog
{
    public static bool initLogOffDebug = false;

    private static bool logsLocal { get; set; }
    private static bool logsLocalEx { get; set; }
    private static string elogPrefix { get; set; }

    static readonly SemaphoreSlim fileLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Cancelling this stops the writer loop. Later lines stay queued, because
    /// EnsureFileWriterStarted does not start a second writer.
    /// </summary>
    public static CancellationTokenSource? cts;
    private static readonly Channel<string> _fileQueue = CreateFileQueue();

    private static Task? _fileWriterTask;
    private static Action<string>? _logConsoleAction;
    private static readonly Lock _configLock = new Lock();
    /// <summary>
    /// Held as an int so Interlocked.Exchange can make InitLogging run once.
    /// </summary>
    private static int _loggingInitialized;
    private static readonly DateTime _logInstanceStartedAt = DateTime.Now;
    private static string? _configuredAppName;
    private static bool _localFileLoggingEnabled;

    public static string downPath { get; set; }
    public static string logsPath { get; set; }
    public static string @where { get; set; }

    /// <summary>
    /// Running total of every amount passed to CountMsg, across all messages.
    /// </summary>
    public static double cntSends = 0;

    /// <summary>
    /// Guarded by locking the dictionary itself. For example, CountMsg("x") twice and then
    /// CountMsg("x", 0.5) leaves 2.5 for "x" and adds 2.5 to cntSends.
    /// </summary>
    public static readonly Dictionary<string, double> Cntek = new Dictionary<string, double>();
    /// <summary>
    /// Starts true, so only special lines are written until SetRuntimeDiagnosticLogging(true) is
    /// called.
    /// </summary>
    public static bool disableLOG = true;
    public static bool overrideSpecial1 = false;
    public static bool saveToFile = false;
    private static readonly object _runtimeLogGate = new object();

    public static void InitConsole(Action<string> logConsoleAction)
    {
        // A null action throws before anything changes. A later call replaces the earlier action.
        lock (_configLock)
            _logConsoleAction = logConsoleAction ?? throw new ArgumentNullException(nameof(logConsoleAction));

        EnsureFileWriterStarted();
    }

    public static void InitStatistics()
    {
        lock (Cntek)
        {
            Cntek.Clear();
            cntSends = 0;
        }
    }

    /// <summary>
    /// Runs once per process: names the log after the entry assembly, creates logsPath and starts
    /// the file writer.
    /// </summary>
    public static void InitLogging()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and continues.
        if (Interlocked.Exchange(ref _loggingInitialized, 1) == 1)
            return;

        lock (_configLock)
        {
            _configuredAppName ??= System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "elmetix";
            // ??= keeps an app name or logsPath that was assigned before this call.
            logsPath ??= System.IO.Path.Combine(AppContext.BaseDirectory, "logs");
        }
        System.IO.Directory.CreateDirectory(logsPath);
        EnsureFileWriterStarted();
        // This line reaches the file only if logsLocal or saveToFile is already on.
        log("LOGGING STARTED " + _configuredAppName + " at " + _logInstanceStartedAt.ToString("s"), true, true);
    }

    public static void CountMsg(string msg, double add = 1)
    {
        lock (Cntek)
        {
            Cntek[msg] = (Cntek.TryGetValue(msg, out double count) ? count : 0) + add;
            cntSends += add;
        }
    }

    /// <summary>
    /// Per-thread re-entrancy guard. If the console action, or a handler it triggers such as the
    /// first-chance hook, calls log on the same thread, that nested line is dropped.
    /// </summary>
    [ThreadStatic] private static bool _inLog;

    /// <summary>
    /// An ordinary line (special false) is dropped while disableLOG is set; a special line always
    /// goes out. Lines reach the console action, and the log file while local file logging or
    /// saveToFile is on; toFile false keeps a line off the file unless local file logging
    /// (logsLocalEx) is on, which sends every line to the file.
    /// </summary>
    public static void log(string msg, bool special, bool toFile)
    {
        if ((disableLOG && !special) || _inLog)
            return;

        _inLog = true;
        try
        {
            // Uses local time; a null prefix adds nothing.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + elogPrefix + msg;
            Action<string>? console;
            // The action is copied under the lock and invoked outside it, so a slow console does
            // not block InitConsole.
            lock (_configLock)
                console = _logConsoleAction;
            console?.Invoke(line);
            // For example, with saveToFile on and logsLocal off, a line with toFile true is queued
            // and one with toFile false is not. With logsLocalEx on, every line is queued.
            if ((logsLocal || saveToFile) && (toFile || logsLocalEx))
                _fileQueue.Writer.TryWrite(line);
        }
        catch
        {
            // A failing console action must not break the caller.
        }
        finally
        {
            _inLog = false;
        }
    }

    private static Channel<string> CreateFileQueue()
    {
        // The writer task is the one reader, which matches the SingleReader hint. Writers are
        // unbounded, so TryWrite does not wait.
        return Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    }

    /// <summary>
    /// The one reader of the file queue: appends each line to logsPath/{app}_{day}.log.
    /// </summary>
    private static void EnsureFileWriterStarted()
    {
        lock (_configLock)
        {
            if (_fileWriterTask != null)
                return;
            cts ??= new CancellationTokenSource();
            CancellationToken token = cts.Token;
            // The loop runs until the token is cancelled; each line is appended under fileLock.
            _fileWriterTask = Task.Run(async () =>
            {
                await foreach (string line in _fileQueue.Reader.ReadAllAsync(token).ConfigureAwait(false))
                {
                    await fileLock.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        string dir = logsPath ?? System.IO.Path.Combine(AppContext.BaseDirectory, "logs");
                        System.IO.Directory.CreateDirectory(dir);
                        // The file name changes with the local day, so lines after midnight go
                        // into a new app_yyyyMMdd.log.
                        string file = System.IO.Path.Combine(dir, (_configuredAppName ?? "elmetix") + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                        await System.IO.File.AppendAllTextAsync(file, line + Environment.NewLine, token).ConfigureAwait(false);
                    }
                    catch (System.IO.IOException)
                    {
                        // The line is lost; logging never stops the program.
                    }
                    finally
                    {
                        fileLock.Release();
                    }
                }
            });
        }
    }

    public static void SetRuntimeDiagnosticLogging(bool enabled, bool localFile = true, bool trace = true)
    {
        ArgumentNullException.ThrowIfNull(System.AppContext.BaseDirectory);

        lock (_runtimeLogGate)
            {
            // This message is ordinary and is logged before disableLOG changes. When enabling from
            // the disabled state it is dropped; when disabling from the enabled state it is
            // written.
            log("RUNTIME DIAGNOSTIC LOGGING " + (enabled ? "ENABLED" : "DISABLED") + " local=" + localFile + " trace=" + trace, false, false);

            disableLOG = !enabled;

            // Setting both flags means localFile true sends every line to the file, whatever
            // toFile says.
            logsLocal = localFile;
            logsLocalEx = localFile;
            }
    }

    /// <summary>
    /// CallerMemberName fills in the calling member's name. Lines are always special and
    /// file-bound, so disableLOG never drops them.
    /// </summary>
    public static void logSpecial(string msg, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        log("logSpecial:" + memberName + " " + msg, true, true);
    }
}
