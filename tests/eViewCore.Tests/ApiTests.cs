/*
 * Integration tests run the api client against a live local server from ServerFixture. They cover
 * health, password and federated sign-in with device binding and plan changes, two-step sign-in,
 * and machine endpoints keyed by machine id and secret. They also cover account settings, saved
 * devices, admin lists, update download checks, and how failing HTTP statuses map to typed
 * exceptions. Most tests use their own account, so state one test leaves behind does not affect
 * another. Plan changes go straight through the fixture's shared WebServerState.
 */
using System.Net;
using System.Security.Cryptography;
using EViewWebServer;
using pl.elmetix.eViewCore;
using Xunit;

namespace eViewCore.Tests;

public class ApiTests : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Shared by every test in the class, so the server and its state persist from test to test.
    /// </summary>
    private readonly ServerFixture _server;

    public ApiTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task C1_Health()
    {
        // Health must still succeed although the given URL carries a path and a query.
        using var client = new api(_server.BaseUrl + "/ignored/path?q=1");
        EViewApiHealthResponse health = await client.HealthAsync();
        Assert.True(health.Ok);
        Assert.Equal("eView.WebServer", health.Service);
    }

    [Fact]
    public async Task C2_SignInSessionAndPlan()
    {
        using var client = new api(_server.BaseUrl);
        // A wrong password must raise EViewAuthenticationException rather than a generic error.
        await Assert.ThrowsAsync<EViewAuthenticationException>(() => client.PasswordLoginAsync("c2@test", "wrong", "phone-1"));
        EViewApiPasswordLoginResponse login = await client.PasswordLoginAsync("c2@test", "pw-c2", "phone-1");
        // A successful password sign-in keeps the returned token inside the client itself.
        Assert.True(client.HasSession);
        Assert.Equal(login.Token, client.SessionToken);

        EViewApiUserDto me = await client.GetMeAsync();
        Assert.Equal("c2@test", me.Email);
        Assert.Equal("Basic", me.PlanName);
        // A Basic account has neither an expiry date nor a remaining-day count.
        Assert.Null(me.PlanValidUntil);
        Assert.Null(me.PlanDaysRemaining);

        // Only the test's own call makes the account paid.
        string until = DateTime.UtcNow.Date.AddDays(10).ToString("yyyy-MM-dd");
        // Sets a Pro plan ending ten days after today's UTC date directly in server state.
        _server.State.SetPlan("c2@test", EViewUserLevel.Pro, until);
        me = await client.GetMeAsync();
        Assert.Equal("Pro", me.PlanName);
        Assert.Equal(until, me.PlanValidUntil);
        // Either 9 or 10 is accepted, so the check holds whatever the time of day is when the days
        // are counted.
        Assert.InRange(me.PlanDaysRemaining!.Value, 9, 10);
        Assert.False(me.PlanLifetime);
        // A lifetime plan reports no remaining-day count.
        _server.State.SetPlan("c2@test", EViewUserLevel.Pro, null, lifetime: true);
        me = await client.GetMeAsync();
        Assert.True(me.PlanLifetime);
        Assert.Null(me.PlanDaysRemaining);
        // Restores Basic so the one-device rule below applies.
        _server.State.SetPlan("c2@test", EViewUserLevel.Basic);

        // A Basic account signs in on one device at a time.
        using var other = new api(_server.BaseUrl);
        // phone-1 still holds the session, so a second device signing into the same Basic account
        // gets HTTP 409 Conflict rather than an authentication error.
        var conflict = await Assert.ThrowsAsync<EViewRuntimeException>(() => other.GoogleLoginAsync("c2@test", "phone-2"));
        Assert.Equal(HttpStatusCode.Conflict, conflict.Status);

        // The token is bound to its device.
        string token = client.SessionToken;
        // Reusing phone-1's token under another device id must be rejected.
        client.SetSession(token, "phone-2");
        await Assert.ThrowsAsync<EViewAuthenticationException>(() => client.GetMeAsync());
        // Changing the device id alone is expected to drop the stored session.
        client.SetDeviceId("phone-1");
        Assert.False(client.HasSession);
        client.SetSession(token, "phone-1");
        // After logout the client holds no session, and the server refuses the old token even when
        // it is put back by hand.
        await client.LogoutAsync("phone-1");
        Assert.False(client.HasSession);
        client.SetSession(token, "phone-1");
        await Assert.ThrowsAsync<EViewAuthenticationException>(() => client.GetMeAsync());
        client.ClearSession();

        // With phone-1 logged out the single device slot is free, so phone-2 can sign in.
        EViewApiMicrosoftLoginResponse ms = await other.MicrosoftLoginAsync("c2@test", "phone-2");
        Assert.Equal(ms.Token, other.SessionToken);
        Assert.Equal("c2@test", (await other.GetMeAsync()).Email);
        // A federated sign-in for an unknown email is an authentication failure, not a new
        // account.
        await Assert.ThrowsAsync<EViewAuthenticationException>(() => new api(_server.BaseUrl).GoogleLoginAsync("nobody@test", "x"));
    }

    [Fact]
    public async Task C3_TwoStepSignInSetup()
    {
        using api client = await _server.SignedIn("c3");
        EViewApiMfaSetupStartResponse setup = await client.StartMfaSetupAsync();
        // The setup secret must appear inside the otpauth URI.
        Assert.Contains(setup.Secret, setup.OtpAuthUri);
        // Picks a code that is sure to differ from the current one: 111111 if the current TOTP
        // happens to be 000000, otherwise 000000, so this confirm always fails.
        await Assert.ThrowsAsync<EViewServiceException>(() => client.ConfirmMfaSetupAsync("000000" == Totp.Code(setup.Secret, DateTimeOffset.UtcNow) ? "111111" : "000000"));
        EViewApiMfaSetupConfirmResponse confirmed = await client.ConfirmMfaSetupAsync(Totp.Code(setup.Secret, DateTimeOffset.UtcNow));
        Assert.True(confirmed.Enabled);
        // Confirming returns exactly eight recovery codes.
        Assert.Equal(8, confirmed.RecoveryCodes!.Count);
        Assert.True((await client.GetMfaStatusAsync()).Enabled);
        // Logging out makes the next password sign-in go through the second step.
        await client.LogoutAsync("device-1");

        EViewApiPasswordLoginResponse step1 = await client.PasswordLoginAsync("c3@test", "pw-c3", "device-1");
        // With two-step enabled, the first step yields a challenge id but no token, and the client
        // holds no session yet.
        Assert.True(step1.MfaRequired);
        Assert.Null(step1.Token);
        Assert.False(client.HasSession);
        // A wrong code fails, yet the same challenge id stays usable for the correct code on the
        // next line.
        await Assert.ThrowsAsync<EViewAuthenticationException>(() => client.MfaLoginAsync(step1.ChallengeId!, "bad", "device-1"));
        await client.MfaLoginAsync(step1.ChallengeId!, Totp.Code(setup.Secret, DateTimeOffset.UtcNow), "device-1");
        Assert.True(client.HasSession);

        // Disabling answers with the new status, which the status call then confirms.
        Assert.False((await client.DisableMfaAsync()).Enabled);
        Assert.False((await client.GetMfaStatusAsync()).Enabled);
    }

    [Fact]
    public async Task C4_MachineEndpoints()
    {
        using var client = new api(_server.BaseUrl);
        // Telemetry needs no user session, only the machine id and its secret.
        Assert.True((await client.WriteMachineTelemetryAsync("M-1", "secret", "startup", 42)).Ok);
        await client.WriteMachineTelemetryAsync("M-1", "secret", "activity", 100);
        // The same machine id with a different secret is forbidden; the test expects the secret
        // first used for M-1 to guard it afterwards.
        await Assert.ThrowsAsync<EViewAccessForbiddenException>(() => client.WriteMachineTelemetryAsync("M-1", "other", "x", 1));

        EViewApiMachineActivityResponse activity = await client.FetchMonitorMachineActivityAsync("M-1");
        // Events come back in the order written, and the last uptime is the value sent with the
        // latest event.
        Assert.Equal(new[] { "startup", "activity" }, activity.Events.Select(e => e.EventType));
        Assert.Equal(100, activity.LastUptimeSeconds);
        EViewApiMachineSystemResponse system = await client.FetchMachineSystemAsync("M-1");
        Assert.True(system.Found);
        Assert.Equal(100, system.System.LastUptimeSeconds);
        // An unknown machine answers with Found false rather than an error.
        Assert.False((await client.FetchMachineSystemAsync("unknown")).Found);

        // The first fetch generates an 8-character password, and later fetches return that same
        // one until it is set explicitly.
        string generated = (await client.FetchMachineAccessPasswordAsync("M-1", "secret")).Password;
        Assert.Equal(8, generated.Length);
        Assert.Equal(generated, (await client.FetchMachineAccessPasswordAsync("M-1", "secret")).Password);
        await client.SetMachineAccessPasswordAsync("M-1", "secret", "hunter2");
        Assert.Equal("hunter2", (await client.FetchMachineAccessPasswordAsync("M-1", "secret")).Password);

        // Access without a prompt is off until it is saved from operator settings.
        Assert.False((await client.FetchMachineAccessPreferenceAsync("M-1", "secret")).AllowWithoutPrompt);
        await client.SaveMachineAccessPreferenceFromOperatorSettingsAsync("M-1", "secret", true);
        Assert.True((await client.FetchMachineAccessPreferenceAsync("M-1", "secret")).AllowWithoutPrompt);

        // The intent travels as the action's name and is granted once.
        Assert.False((await client.ConsumeServiceActionIntentAsync("tok1", "M-1", SvcInteractiveProcessAction.CleanTempAdmin)).Granted);
        // The fixture registered tok1 for M-1 with ExplorerC, so the request for another action
        // above was refused without using the intent up, and this one is granted.
        EViewApiServiceActionConsumeResponse granted = await client.ConsumeServiceActionIntentAsync("tok1", "M-1", SvcInteractiveProcessAction.ExplorerC);
        Assert.True(granted.Granted);
        Assert.Equal((int)SvcInteractiveProcessAction.ExplorerC, granted.Action);
        Assert.False((await client.ConsumeServiceActionIntentAsync("tok1", "M-1", SvcInteractiveProcessAction.ExplorerC)).Granted);
    }

    [Fact]
    public async Task C5_AccountData()
    {
        using api client = await _server.SignedIn("c5", "tablet");
        EViewApiAccountDevicesResponse devices = await client.GetAccountDevicesAsync();
        // The device list holds just the device that signed in, and a Basic account reports its
        // plan's device limit.
        Assert.Equal("tablet", Assert.Single(devices.Devices).DeviceId);
        Assert.Equal(EViewUserLevel.BasicAccountDeviceLimit, devices.DeviceLimit);

        // Settings start with language "pl".
        Assert.Equal("pl", (await client.GetSettingsAsync()).Lang);
        // Only fields whose Specified flag is set are applied: Lang changes, while ThemeMode, sent
        // without its flag, stays light.
        EViewApiSettingsDto saved = await client.UpdateSettingsAsync(new EViewApiSettingsUpdateRequest { LangSpecified = true, Lang = "en", ThemeMode = "dark" });
        Assert.Equal("en", saved.Lang);
        Assert.Equal("light", saved.ThemeMode);
        // A session timeout of zero minutes is refused with EViewServiceException.
        await Assert.ThrowsAsync<EViewServiceException>(() => client.UpdateSettingsAsync(new EViewApiSettingsUpdateRequest { SessionTimeoutMinutesSpecified = true, SessionTimeoutMinutes = 0 }));

        // Adding a peer with group name Work creates that group, which bootstrap then returns
        // together with the settings and the peer.
        await client.AddPeerAsync("Office", "M-5", "", "Work", "");
        EViewApiBootstrapResponse boot = await client.GetBootstrapAsync();
        Assert.Equal("en", boot.Settings!.Lang);
        Assert.Equal("Office", Assert.Single(boot.Peers).OwnName);
        Assert.Equal("Work", Assert.Single(boot.Groups).Name);
    }

    [Fact]
    public async Task C6_SavedDevicesAndCategories()
    {
        using api client = await _server.SignedIn("c6");
        EViewApiGroupDto home = await client.CreateGroupAsync("Home");
        // Group names match regardless of case, so creating home returns the existing Home group
        // instead of a second one.
        Assert.Equal(home.Id, (await client.CreateGroupAsync("home")).Id);
        Assert.Equal(EViewGroupKind.Peers, Assert.Single(await client.ListGroupsAsync()).Kind);

        EViewApiPeerDto added = await client.AddPeerAsync("Laptop", "M-6", "pw", "Home", "upstairs");
        // Adding a peer by group name attaches it to the existing group's id.
        Assert.Equal(home.Id, added.GroupId);
        // Moving the peer to the new group name Work creates a second group, hence the count of 2
        // below.
        EViewApiPeerDto updated = await client.UpdatePeerAsync(added.Id, "Laptop 2", "M-6", "Work", "downstairs", "pw2");
        Assert.Equal(("Laptop 2", "Work", "downstairs", "pw2"), (updated.OwnName, updated.GroupName, updated.Description, updated.AccessPassword));
        Assert.Equal(2, (await client.ListGroupsAsync()).Length);

        // Setting the favorite flag to 1 is saved and shows up as Fav on the peer in bootstrap.
        EViewApiPeerFavoriteResponse fav = await client.ToggleDeviceFavoriteAsync(added.Id, "M-6", "", 1);
        Assert.True(fav.Saved);
        Assert.Equal(1, (await client.GetBootstrapAsync()).Peers.Single().Fav);

        EViewApiPeerDto upserted = await client.UpsertDeviceAsync(new EViewApiPeerUpsertRequest { MachineId = "M-7", OwnName = "Desk" });
        // Deleting needs the id and the matching machine id. M-7's id with M-6 fails, the same id
        // as a string with M-7 succeeds, and a non-numeric id returns false instead of throwing.
        Assert.False(await client.DeletePeerAsync(upserted.Id, "M-6", "user"));
        Assert.True(await client.DeletePeerAsync(upserted.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), "M-7", "user"));
        Assert.False(await client.DeletePeerAsync("not-a-number", "M-6", "user"));
        Assert.True(await client.DeletePeerAsync(added.Id, "M-6", "user"));
        Assert.Empty((await client.GetBootstrapAsync()).Peers);

        // A Basic account keeps at most its plan's number of saved computers.
        for (int i = 0; i < EViewUserLevel.BasicSavedComputerLimit; i++)
            await client.AddPeerAsync("PC" + i, "M-x" + i, "", "", "");
        // All earlier peers were deleted, so the loop added exactly the limit and one more is
        // forbidden.
        await Assert.ThrowsAsync<EViewAccessForbiddenException>(() => client.AddPeerAsync("one more", "M-y", "", "", ""));
    }

    [Fact]
    public async Task C7_AdminLists()
    {
        using api user = await _server.SignedIn("c7");
        // A plain user cannot list users.
        await Assert.ThrowsAsync<EViewAccessForbiddenException>(() => user.GetAdminUsersAsync());
        using api admin = await _server.SignedIn("admin");
        // The fixture's --admin option makes admin@test an administrator, and this telemetry makes
        // M-admin show as online below.
        await admin.WriteMachineTelemetryAsync("M-admin", "s", "startup", 1);
        EViewApiAdminUsersResponse users = await admin.GetAdminUsersAsync();
        Assert.Contains(users.Users, u => u.Email == "c7@test");
        // Total must equal the number of users returned.
        Assert.Equal(users.Users.Count, users.Total);
        EViewApiAdminMachinesResponse machines = await admin.GetAdminMachinesAsync();
        Assert.True(machines.Machines.Single(m => m.MachineId == "M-admin").Online);
        // Every machine counts as either online or offline.
        Assert.Equal(machines.Total, machines.Online + machines.Offline);
    }

    [Fact]
    public async Task C8_UpdateManifestAndApkDownload()
    {
        using api client = await _server.SignedIn("admin", "device-1");
        // The APK path lies in the fixture's updates folder, which starts out empty.
        string apk = Path.Combine(_server.Updates, "eView.apk");
        // With no APK on the server the download fails, and its inner ApkContentException
        // classifies what came back as HTML.
        var missing = await Assert.ThrowsAsync<EViewRuntimeException>(() => client.DownloadFullApk(1, default, "x"));
        Assert.Equal(ApkInvalidContentKind.Html, Assert.IsType<ApkContentException>(missing.InnerException).Kind);

        // Random bytes serve as the package, so both its size and its hash are known.
        byte[] bytes = RandomNumberGenerator.GetBytes(5000);
        File.WriteAllBytes(apk, bytes);
        EViewApiUpdateManifestResponse manifest = await client.GetAppUpdateManifestAsync("android", 1, "arm64");
        EViewApiUpdateFileDto file = Assert.Single(manifest.Files);
        // The manifest echoes the requested update type and platform and reports the file's size.
        Assert.Equal((1, "arm64", 5000L), (manifest.UpdateType, manifest.Platform, file.SizeBytes));

        // The expected hash is passed in lowercase with a trailing newline, so the check must
        // ignore case and surrounding whitespace.
        Assert.Equal(bytes, await client.DownloadFullApk(file.SizeBytes, default, file.Sha256.ToLowerInvariant() + "\n"));
        // An expected size one byte short of the real 5000 fails with an Incomplete message.
        var shortened = await Assert.ThrowsAsync<EViewRuntimeException>(() => client.DownloadFullApk(4999, default, file.Sha256));
        Assert.Contains("Incomplete", shortened.Message);
        // A hash that does not match the bytes gives HTTP 409 Conflict.
        var tampered = await Assert.ThrowsAsync<EViewException>(() => client.DownloadFullApk(5000, default, new string('0', 64)));
        Assert.Equal(HttpStatusCode.Conflict, tampered.Status);
    }

    /// <summary>
    /// Answers every request with the given status and body without touching the network, so the
    /// unreachable base URLs below are never contacted.
    /// </summary>
    private sealed class StatusHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    /// <summary>
    /// Every case gets the same body {"Error":"nope"}. For the 4xx statuses the expected message is
    /// its Error field; for 500 it is the whole raw body. 401 maps to authentication, 403 to
    /// forbidden, 406, 409 and 423 to runtime, and 500 to service exceptions, each keeping its
    /// status.
    /// </summary>
    [Theory]
    [InlineData(401, typeof(EViewAuthenticationException), "nope")]
    [InlineData(403, typeof(EViewAccessForbiddenException), "nope")]
    [InlineData(406, typeof(EViewRuntimeException), "nope")]
    [InlineData(409, typeof(EViewRuntimeException), "nope")]
    [InlineData(423, typeof(EViewRuntimeException), "nope")]
    [InlineData(500, typeof(EViewServiceException), "{\"Error\":\"nope\"}")]
    public async Task C9_FailingStatusesGiveTypedExceptions(int status, Type expected, string message)
    {
        using var client = new api("http://127.0.0.1:1", new StatusHandler((HttpStatusCode)status, "{\"Error\":\"nope\"}"));
        EViewException ex = await Assert.ThrowsAnyAsync<EViewException>(() => client.HealthAsync());
        Assert.IsType(expected, ex);
        Assert.Equal(message, ex.Message);
        Assert.Equal(status, (int)ex.Status);
    }

    [Fact]
    public async Task C9_NullBodyIsRefused()
    {
        // A 200 answer whose JSON body is the literal null is refused as a runtime error carrying
        // status 500.
        using var client = new api("http://127.0.0.1:1", new StatusHandler(HttpStatusCode.OK, "null"));
        var ex = await Assert.ThrowsAsync<EViewRuntimeException>(() => client.HealthAsync());
        Assert.Equal(HttpStatusCode.InternalServerError, ex.Status);
    }
}
