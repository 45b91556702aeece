/*
 * Tests exercise logging, server failover, cached DNS connects, file and process tools, project
 * copying, shutdown coordination and token checks against real sockets, files and processes. All
 * log output is captured into one shared list through the static constructor. Each test finds its
 * own lines by unique markers or by skipping lines captured before a given point. The logger,
 * counters, tool settings, environment and current directory are process-wide, so parallel test
 * execution is turned off.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using elmetix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace elmetix.Tests;

public class ElmetixTests
{
    /// <summary>
    /// Every console line the logger emits, in order; guarded by its own lock because logging can
    /// come from other threads.
    /// </summary>
    private static readonly List<string> Lines = new();

    static ElmetixTests()
    {
        // Routes console output into Lines once, before any test in the class runs.
        elog.InitConsole(line => { lock (Lines) Lines.Add(line); });
    }

    /// <summary>
    /// Returns a snapshot so callers can enumerate it while logging continues.
    /// </summary>
    private static string[] Captured()
    {
        lock (Lines) return Lines.ToArray();
    }

    private static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "elmetix-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task E1_Failover_ConnectsToFirstReachableHostInListOrder()
    {
        var first = new TcpListener(IPAddress.Parse("127.0.0.3"), 0);
        first.Start();
        int port = ((IPEndPoint)first.LocalEndpoint).Port;
        var second = new TcpListener(IPAddress.Loopback, port);
        second.Start();
        try
        {
            // 127.0.0.2 refuses; blanks and repeats are dropped; .3 comes before .1.
            using TcpClient client = await EViewServerFailover.ConnectAsync("127.0.0.2, ,127.0.0.3,127.0.0.2,127.0.0.1", port, CancellationToken.None);
            // MapToIPv4 normalises a possible IPv4-mapped IPv6 address before the comparison.
            Assert.Equal("127.0.0.3", ((IPEndPoint)client.Client.RemoteEndPoint!).Address.MapToIPv4().ToString());
        }
        finally
        {
            first.Stop();
            second.Stop();
        }

        int before = Captured().Length;
        // With both listeners stopped every host fails, and the error is an IOException starting
        // with Connection Failure that wraps a SocketException.
        var ex = await Assert.ThrowsAsync<IOException>(() => EViewServerFailover.ConnectAsync("127.0.0.2, ,127.0.0.2,127.0.0.3", port, CancellationToken.None));
        Assert.StartsWith("Connection Failure", ex.Message);
        Assert.IsType<SocketException>(ex.InnerException);
        string[] probes = Captured().Skip(before).Where(l => l.Contains("Probing")).Select(l => l[(l.IndexOf("Probing") + 8)..]).ToArray();
        Assert.Equal(["127.0.0.2", "127.0.0.3"], probes);
        // A list of only blanks has no host to try and also fails with IOException.
        await Assert.ThrowsAsync<IOException>(() => EViewServerFailover.ConnectAsync(" , ", port, CancellationToken.None));
    }

    [Fact]
    public async Task E2_CachedConnect_CachesHostAndDropsItOnFailure()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Clearing first makes the initial lookup fresh, so the later cached= line comes from this
        // test.
        eHomeAddr.ClearDnsCache();

        await using (Stream stream = await eHomeAddr.ConnectAsync("localhost", port, CancellationToken.None))
            Assert.True(stream.CanWrite);
        using (TcpClient client = await eHomeAddr.ConnectTcpClientAsync("localhost", port, CancellationToken.None))
            Assert.Equal(IPAddress.Loopback, ((IPEndPoint)client.Client.RemoteEndPoint!).Address.MapToIPv4());
        // The second connect reused the address stored by the first.
        Assert.Contains(Captured(), l => l.Contains("ResolveV4DnsAsync: localhost cached=127.0.0.1"));

        eHomeAddr.ClearDnsCache();
        int before = Captured().Length;
        (await eHomeAddr.ConnectTcpClientAsync("localhost", port, CancellationToken.None)).Dispose();
        Assert.Contains(Captured().Skip(before), l => l.Contains("ResolveV4DnsAsync: localhost resolved="));

        listener.Stop();
        // Once the listener stops, a failed connect is expected to drop the cached entry, so the
        // next attempt logs a fresh resolve.
        await Assert.ThrowsAnyAsync<Exception>(async () => await eHomeAddr.ConnectAsync("localhost", port, CancellationToken.None));
        before = Captured().Length;
        await Assert.ThrowsAnyAsync<Exception>(async () => await eHomeAddr.ConnectAsync("localhost", port, CancellationToken.None));
        Assert.Contains(Captured().Skip(before), l => l.Contains("ResolveV4DnsAsync: localhost resolved="));

        // An IPv6 literal is refused with an IOException that names IPv6.
        var v6 = await Assert.ThrowsAsync<IOException>(async () => await eHomeAddr.ConnectTcpClientAsync("::1", port, CancellationToken.None));
        Assert.Contains("IPv6", v6.Message);
    }

    [Fact]
    public async Task E3_Logging_DisableLogKeepsOrdinaryLinesOut_FileLoggingWritesLines_CountersCount()
    {
        string logs = TempDir();
        // Points file logging at a private temp folder.
        elog.logsPath = logs;
        elog.SetRuntimeDiagnosticLogging(false, localFile: false);
        string hidden = "hidden-" + Guid.NewGuid();
        // With diagnostics off, this ordinary line must not reach the console.
        elog.log(hidden, false, true);
        Assert.DoesNotContain(Captured(), l => l.Contains(hidden));

        elog.SetRuntimeDiagnosticLogging(true, localFile: true);
        string shown = "shown-" + Guid.NewGuid();
        elog.log(shown, false, true);
        elog.logSpecial("special-line");
        Assert.Contains(Captured(), l => l.Contains(shown));
        // The special line is expected to carry the calling method's name.
        Assert.Contains(Captured(), l => l.Contains("logSpecial:E3_Logging"));
        string text = "";
        // The log file is written asynchronously, so the test polls up to 100 times at 20 ms,
        // about 2 seconds.
        for (int i = 0; i < 100 && !text.Contains(shown); i++)
        {
            await Task.Delay(20);
            text = string.Concat(Directory.GetFiles(logs, "*.log").Select(File.ReadAllText));
        }
        Assert.Contains(shown, text);
        elog.SetRuntimeDiagnosticLogging(false, localFile: false);

        // With no path set, InitLogging falls back to a logs folder under the app's base directory
        // and creates it.
        elog.logsPath = null;
        elog.InitLogging();
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "logs"), elog.logsPath);
        Assert.True(Directory.Exists(elog.logsPath));
        Assert.Contains(Captured(), l => l.Contains("LOGGING STARTED"));
        elog.CountMsg("stale");
        // InitStatistics clears earlier counters, so stale disappears, while sent adds 1 and then
        // 2 to reach 3, which cntSends also reflects.
        elog.InitStatistics();
        elog.CountMsg("sent");
        elog.CountMsg("sent", 2);
        Assert.False(elog.Cntek.ContainsKey("stale"));
        Assert.Equal(3, elog.Cntek["sent"]);
        Assert.Equal(3, elog.cntSends);
    }

    [Fact]
    public void E4_GlobalErrorHooks_LogFirstChanceExceptionsOnce()
    {
        GlobalErrorHooks.Install();
        // Even after two installs, each first-chance exception must be logged once, so the second
        // install adds no second handler.
        GlobalErrorHooks.Install();
        string marker = "hook-" + Guid.NewGuid();
        // Thrown and caught at once, so only the first-chance hook sees it.
        try { throw new InvalidOperationException(marker); } catch (InvalidOperationException) { }
        Assert.Single(Captured(), l => l.Contains("FirstChance System.InvalidOperationException: " + marker));
    }

    [Fact]
    public void E5_NativeFileOperations_CopyMoveDeleteRealFiles()
    {
        string dir = TempDir();
        string src = Path.Combine(dir, "a.txt");
        // Non-ASCII text checks that copies keep the content intact.
        File.WriteAllText(src, "zażółć");
        // Copying a file onto itself must leave its content unchanged.
        tools.fileCopy(src, src);
        Assert.Equal("zażółć", File.ReadAllText(src));
        // Target folders that do not exist yet, such as sub, moved and bg, are expected to be
        // created.
        tools.fileCopy(src, Path.Combine(dir, "sub", "b.txt"));
        Assert.Equal("zażółć", File.ReadAllText(Path.Combine(dir, "sub", "b.txt")));
        tools.fileMove(Path.Combine(dir, "sub", "b.txt"), Path.Combine(dir, "moved", "c.txt"));
        Assert.False(File.Exists(Path.Combine(dir, "sub", "b.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "moved", "c.txt")));
        // The background variants are checked right after each call, so the test expects their
        // work to be done on return.
        tools.fileCopyBackground(src, Path.Combine(dir, "bg", "d.txt"));
        tools.fileMoveBackground(Path.Combine(dir, "bg", "d.txt"), Path.Combine(dir, "bg", "e.txt"));
        Assert.True(File.Exists(Path.Combine(dir, "bg", "e.txt")));
        tools.fileDeleteBackground(Path.Combine(dir, "bg", "e.txt"));
        tools.fileDelete(src);
        Assert.False(File.Exists(src));
        Assert.False(File.Exists(Path.Combine(dir, "bg", "e.txt")));

        File.WriteAllText(Path.Combine(dir, "empty.txt"), "");
        File.WriteAllText(Path.Combine(dir, "full.txt"), "x");
        // Removes only the zero-length files in the folder.
        tools.fileDeleteForeachSizeZero(dir);
        Assert.False(File.Exists(Path.Combine(dir, "empty.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "full.txt")));

        tools.dirDeleteBackground(Path.Combine(dir, "moved"));
        Assert.False(Directory.Exists(Path.Combine(dir, "moved")));
        tools.dirDelete(dir);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void E6_KillProcByName_KillsEveryCopy()
    {
        // A copy of sleep under a unique name makes only the test's own processes match; this
        // needs a Unix system with /bin/sleep.
        string exe = Path.Combine(TempDir(), "elmsleeptest");
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserExecute | UnixFileMode.UserRead);
        Process a = Process.Start(exe, "60"), b = Process.Start(exe, "60");
        // Gives the processes time to start before they are looked up by name.
        Thread.Sleep(200);
        // Only process a is checked here; b is checked after the second kill.
        tools.killProcByNameWithoutMe("elmsleeptest");
        Assert.True(a.WaitForExit(5000));
        Process c = Process.Start(exe, "60");
        Thread.Sleep(200);
        // Stops the remaining copies, b and c.
        tools.killProcByName("elmsleeptest");
        Assert.True(b.WaitForExit(5000));
        Assert.True(c.WaitForExit(5000));
    }

    [Fact]
    public async Task E7_CopyVSprojectDirectory_CleansThenCopiesSkipping()
    {
        string project = TempDir(), copies = TempDir();
        // Builds bin, obj and release build folders, a source file and a .git folder to see what
        // gets cleaned and what gets skipped.
        foreach (string f in new[] { "elmetix/bin/x.dll", "elmetix/obj/y.o", "elmetix/release/z.zip", "elmetix/src/a.cs", ".git/HEAD" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(project, f))!);
            File.WriteAllText(Path.Combine(project, f), f);
        }
        tools.copy_projectPath = copies;
        tools.copy_skips = [".git"];

        // Afterwards bin and release must be empty in the source and .git absent from the copy.
        // The copy runs in the background, so the file is polled for up to 200 × 20 ms, about 4
        // seconds.
        tools.CopyVSprojectDirectory(project, 1);
        string copied = Path.Combine(copies, "elmetix", "elmetix", "src", "a.cs");
        for (int i = 0; i < 200 && !File.Exists(copied); i++)
            await Task.Delay(20);
        Assert.True(File.Exists(copied));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(project, "elmetix", "bin")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(project, "elmetix", "release")));
        Assert.False(Directory.Exists(Path.Combine(copies, "elmetix", ".git")));

        // With 3 as the second argument, the test expects the copy under an elmetix_copy folder.
        tools.CopyVSprojectDirectory(project, 3);
        string second = Path.Combine(copies, "elmetix_copy", "elmetix", "src", "a.cs");
        for (int i = 0; i < 200 && !File.Exists(second); i++)
            await Task.Delay(20);
        Assert.True(File.Exists(second));

        // A blank copy path falls back to an absolute Documents/projects_copy, outside the source.
        string home = Environment.GetEnvironmentVariable("HOME")!, cwd = Directory.GetCurrentDirectory();
        // HOME points at the copies folder and the working directory at the project, so a relative
        // fallback would land inside the source and fail the check.
        Environment.SetEnvironmentVariable("HOME", copies);
        Directory.SetCurrentDirectory(project);
        try
        {
            tools.copy_projectPath = " ";
            tools.CopyVSprojectDirectory(project, 3);
            string fallback = Path.Combine(copies, "Documents", "projects_copy", "elmetix", "elmetix", "src", "a.cs");
            for (int i = 0; i < 200 && !File.Exists(fallback); i++)
                await Task.Delay(20);
            Assert.True(File.Exists(fallback));
        }
        finally
        {
            // Restores the process-wide HOME and working directory for the other tests.
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.SetCurrentDirectory(cwd);
        }
    }

    /// <summary>
    /// Counts sync and async disposals alike, so a repeated dispose shows up.
    /// </summary>
    private sealed class Disposable : IDisposable, IAsyncDisposable
    {
        public int Disposed;
        public void Dispose() => Disposed++;
        public ValueTask DisposeAsync() { Disposed++; return ValueTask.CompletedTask; }
    }

    [Fact]
    public void E8_StopAll_WaitsForTasksThenDisposesOnce()
    {
        var sync = new Disposable();
        var async = new Disposable();
        Task work = Task.Delay(300);
        // Never completes, to check that StopAll gives up after its limit.
        Task stuck = Task.Delay(Timeout.Infinite);
        ShutdownCoordinator.RegisterTask(work);
        ShutdownCoordinator.Register((IDisposable)sync);
        ShutdownCoordinator.Register((IAsyncDisposable)async);

        var watch = Stopwatch.StartNew();
        // With a 5-second limit, StopAll waits for the 300 ms task and then disposes both
        // registrations.
        ShutdownCoordinator.StopAll(5);
        Assert.True(work.IsCompleted);
        Assert.Equal(1, sync.Disposed);
        Assert.Equal(1, async.Disposed);

        ShutdownCoordinator.RegisterTask(stuck);
        watch.Restart();
        ShutdownCoordinator.StopAll(1);
        // With the stuck task, StopAll returns after roughly its 1-second limit; the range allows
        // for scheduling slack.
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 4);
        // Objects disposed by the first StopAll are not disposed again.
        Assert.Equal(1, sync.Disposed);
    }

    [Fact]
    public void E9_GoogleLoginToken_RefusesBlank()
    {
        // A whitespace-only token is refused with ArgumentException or a subclass of it.
        Assert.ThrowsAny<ArgumentException>(() => new GoogleLoginToken(" "));
    }
}
