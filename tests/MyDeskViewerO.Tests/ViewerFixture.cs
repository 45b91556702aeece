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

    /// <summary>Starts the app; a data folder given again is a restart of the same phone.</summary>
    public Host Start(string? data = null)
    {
        if (data == null)
        {
            // A new phone: the app's in-memory settings start as a fresh process has them.
            Settings.RememberMachineId = false;
            Settings.LastRemoteId = "";
        }
        Host host = Host.Start(data ?? Directory.CreateTempSubdirectory("phone-").FullName);
        Assert.True(host.WaitFor(() => host.CurrentPage is MainPage && host.Describe().Contains("GUEST")));
        Thread.Sleep(300);
        return host;
    }

    public static void Wait(Host host, Func<bool> condition, int timeoutMs = 10000) => Assert.True(host.WaitFor(condition, timeoutMs));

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
