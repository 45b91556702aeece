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

    public static CancellationTokenSource? cts;
    private static readonly Channel<string> _fileQueue = CreateFileQueue();

    private static Task? _fileWriterTask;
    private static Action<string>? _logConsoleAction;
    private static readonly Lock _configLock = new Lock();
    private static int _loggingInitialized;
    private static readonly DateTime _logInstanceStartedAt = DateTime.Now;
    private static string? _configuredAppName;
    private static bool _localFileLoggingEnabled;

    public static string downPath { get; set; }
    public static string logsPath { get; set; }
    public static string @where { get; set; }

    public static double cntSends = 0;

    public static readonly Dictionary<string, double> Cntek = new Dictionary<string, double>();
    /// <summary>
    /// Starts true; SetRuntimeDiagnosticLogging(true) is what clears it.
    /// </summary>
    public static bool disableLOG = true;
    public static bool overrideSpecial1 = false;
    public static bool saveToFile = false;
    private static readonly object _runtimeLogGate = new object();

    /// <summary>
    /// A null action throws before anything is stored or the file writer starts.
    /// </summary>
    public static void InitConsole(Action<string> logConsoleAction)
    {
        lock (_configLock)
            _logConsoleAction = logConsoleAction ?? throw new ArgumentNullException(nameof(logConsoleAction));

        EnsureFileWriterStarted();
    }

    public static void InitStatistics()
    {
    }

    public static void InitLogging()
    {
    }

    public static void CountMsg(string msg, double add = 1)
    {
    }

    public static void SetRuntimeDiagnosticLogging(bool enabled, bool localFile = true, bool trace = true)
    {
        ArgumentNullException.ThrowIfNull(System.AppContext.BaseDirectory);

        lock (_runtimeLogGate)
            {
            // Written before the flags change, so this line goes out under the previous settings.
            log("RUNTIME DIAGNOSTIC LOGGING " + (enabled == true ? "ENABLED" : "DISABLED") + " local=" + localFile + " trace=" + trace, false, false);

            // disableLOG is always the inverse of enabled.
            disableLOG = enabled == false;

            // Both local-file flags follow localFile together.
            logsLocal = localFile == true;
            logsLocalEx = localFile == true;
            }
    }

    /// <summary>
    /// The compiler fills memberName with the caller's name, for example "ConnectAsync", so every
    /// line carries its origin.
    /// </summary>
    public static void logSpecial(string msg, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
    {
        log("logSpecial:" + memberName + " " + msg, true, true);
    }
}
