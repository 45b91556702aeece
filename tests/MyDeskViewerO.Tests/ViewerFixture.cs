using System.Diagnostics;
using System.Text;
using EViewRelay;
using EViewWebServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using PhoneHost;
using pl.elmetix.MyDeskViewerO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyDeskViewerO.Tests;

/// <summary>
/// The WebServer and relay stand-ins on free 127.0.0.1 ports, with the app's settings pointed at
/// them before it starts; each test starts the app in PhoneHost with its own phone data.
/// </summary>
public sealed class ViewerFixture : IAsyncLifetime
{
    private WebApplication _web = null!;
    public WebServerState Server = null!;
    public Relay Relay = null!;
    public string ApiUrl = "";

    public async Task InitializeAsync()
    {
        var args = new[] { "v2", "v3", "v4", "v5", "v6", "v7", "v8" }.SelectMany(u => new[] { "--user", u + "@test:pw-" + u }).Concat(new[] { "--port", "0" }).ToArray();
        _web = WebServerApp.Build(args, out Server);
        await _web.StartAsync();
        ApiUrl = _web.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Relay = new Relay(0, new[] { RemoteMachine.Parse("111111111"), RemoteMachine.Parse("222222222:4321") });
        Relay.Start();
        _ = Relay.ReportOnlineAsync(ApiUrl, CancellationToken.None);
        Environment.SetEnvironmentVariable("EVIEW_API_URL", ApiUrl);
        Environment.SetEnvironmentVariable("EVIEW_RELAY_HOSTS", "127.0.0.1");
        Environment.SetEnvironmentVariable("EVIEW_RELAY_PORT", Relay.Port.ToString());
    }

    /// <summary>Starts the app on a new phone (a restart is a PhoneProcess on the same data folder).</summary>
    public Host Start(string? data = null)
    {
        // A new phone: the app's in-memory settings start as a fresh process has them.
        Settings.RememberMachineId = false;
        Settings.LastRemoteId = "";
        Host host = Host.Start(data ?? Directory.CreateTempSubdirectory("phone-").FullName);
        Assert.True(host.WaitFor(() => host.CurrentPage is MainPage && host.Describe().Contains("GUEST")));
        Thread.Sleep(300);
        return host;
    }

    public static void Wait(Host host, Func<bool> condition, int timeoutMs = 10000) => Assert.True(host.WaitFor(condition, timeoutMs));

    /// <summary>Whether the page, as PhoneHost prints it, has this line (e.g. the session status "Live").</summary>
    public static bool Shows(Host host, string line) => host.Describe().Split('\n').Any(l => l.Trim() == line);

    public static string Signed(Host host, string user)
    {
        host.Tap("LOGIN");
        host.Type("Email", user + "@test");
        host.Type("Password", "pw-" + user);
        host.Tap("Login");
        Wait(host, () => host.Describe().Contains("Signed in as"));
        return user;
    }

    public async Task DisposeAsync()
    {
        Relay.Dispose();
        await _web.DisposeAsync();
    }
}

[CollectionDefinition("viewer")]
public sealed class ViewerCollection : ICollectionFixture<ViewerFixture>;

/// <summary>
/// The phone restarted: PhoneHost as a new process on the same data folder, so only what a phone
/// keeps (its preferences) carries over. Driven through its standard input, read from its output.
/// </summary>
public sealed class PhoneProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    private int _mark;

    public PhoneProcess(string data)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        string project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/PhoneHost"));
        foreach (string arg in new[] { "run", "--no-build", "--project", project, "--", data }) info.ArgumentList.Add(arg);
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
    }

    public void Do(string command) => _process.StandardInput.WriteLine(command);

    /// <summary>Waits until the output since the last match shows text, asking the host to print the page again meanwhile.</summary>
    public void Expect(string text, int timeoutMs = 20000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            lock (_output)
            {
                int at = _output.ToString().IndexOf(text, _mark, StringComparison.Ordinal);
                if (at >= 0) { _mark = at + text.Length; return; }
            }
            Thread.Sleep(500);
            Do("show");
        }
        lock (_output) Assert.Fail("PhoneHost never showed " + text + ":\n" + _output.ToString()[_mark..]);
    }

    public void Dispose()
    {
        Do("quit");
        if (!_process.WaitForExit(5000)) _process.Kill();
    }
}
