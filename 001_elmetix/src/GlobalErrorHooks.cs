/*
 * Attaches logging handlers for unhandled exceptions, unobserved faulted tasks and every
 * first-chance exception, once per run, guarded by a flag. Each handler writes through logSpecial,
 * so its lines are never dropped by the logging switch. Each one adds the stack of the thread
 * running the handler, not the exception's own trace.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using static elmetix.elog;

namespace elmetix;

public static class GlobalErrorHooks
{
    private static bool _installed;

    private static bool logsLocal { get; set; }
    private static bool logsLocalEx { get; set; }
    private static string elogPrefix { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Install()
    {
        // A second call returns early, so the handlers are not attached twice.
        if (_installed)
            return;

        logSpecial("GlobalErrorHooks.Install-START");

        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            logSpecial("GlobalErrorHooks.RuntimeException: UnhandledException IsTerminating=" + e.IsTerminating);
            if (e.ExceptionObject is Exception ex)
            {
                logSpecial("  Exception: " + ex.GetType().FullName);
                logSpecial("  Message: " + ex.Message);
            }
            logSpecial("  StackTrace: " + new System.Diagnostics.StackTrace(true));
        };

        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            logSpecial("GlobalErrorHooks.RuntimeException: UnobservedTask");
            // For an aggregate, only its first inner exception is logged.
            Exception inner = e.Exception.InnerException ?? e.Exception;
            logSpecial("  Exception: " + inner.GetType().FullName);
            logSpecial("  Message: " + inner.Message);
            logSpecial("  StackTrace: " + new System.Diagnostics.StackTrace(true));
            // Marks the exception as handled after it has been logged.
            e.SetObserved();
        };

        // Fires for every thrown exception, including those caught later, so it can be noisy. If
        // logging itself throws, the per-thread guard in log drops the nested line.
        AppDomain.CurrentDomain.FirstChanceException += (s, e) =>
        {
            logSpecial("GlobalErrorHooks.RuntimeException: FirstChance " + e.Exception.GetType().FullName + ": " + e.Exception.Message);
            logSpecial("  StackTrace: " + new System.Diagnostics.StackTrace(true));
        };

        _installed = true;
        logSpecial("GlobalErrorHooks.Install-DONE");
    }
}
