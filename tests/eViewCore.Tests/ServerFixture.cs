/*
 * Starts one web server on a free local port for all tests in a class. It is seeded from
 * command-line style arguments with test accounts, an admin, an updates folder and one
 * service-action intent. SignedIn hands out clients already signed in.
 */
using EViewWebServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using pl.elmetix.eViewCore;
using Xunit;

namespace eViewCore.Tests;

/// <summary>One WebServer stand-in on a free 127.0.0.1 port for the whole test class.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication _app;
    public WebServerState State;
    public string BaseUrl;
    public readonly string Updates = Directory.CreateTempSubdirectory("eview-updates-").FullName;

    public async Task InitializeAsync()
    {
        // Each name becomes --user name@test:pw-name, which is why SignedIn builds the password as
        // pw- plus the name.
        var args = new[] { "c2", "c3", "c4", "c5", "c6", "c7", "admin" }.SelectMany(u => new[] { "--user", u + "@test:pw-" + u }).ToList();
        args.AddRange(new[] { "--port", "0", "--updates", Updates, "--admin", "admin@test", "--intent", "tok1:M-1:ExplorerC" });
        _app = WebServerApp.Build(args.ToArray(), out State);
        await _app.StartAsync();
        // Port 0 lets the server choose its port, so the real address can only be read after
        // StartAsync.
        BaseUrl = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    /// <summary>
    /// The returned client belongs to the caller, who disposes it.
    /// </summary>
    public async Task<api> SignedIn(string user, string device = "device-1")
    {
        var client = new api(BaseUrl);
        await client.PasswordLoginAsync(user + "@test", "pw-" + user, device);
        return client;
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
