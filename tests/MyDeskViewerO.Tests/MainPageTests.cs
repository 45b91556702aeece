using PhoneHost;
using pl.elmetix.eViewCore;
using pl.elmetix.MyDeskViewerO;
using Xunit;
using static MyDeskViewerO.Tests.ViewerFixture;

namespace MyDeskViewerO.Tests;

/// <summary>
/// The "viewer" collection gives these tests the same ViewerFixture instance as RemoteSessionTests,
/// and the assembly turns off parallel runs, so tests run one at a time against one server and one
/// relay.
/// </summary>
[Collection("viewer")]
public class MainPageTests
{
    private readonly ViewerFixture _f;

    public MainPageTests(ViewerFixture fixture)
    {
        _f = fixture;
        // The app's API client lives as long as the process: each test starts signed out.
        if (Started)
            ViewerApi.LogoutAsync().GetAwaiter().GetResult();
        Started = true;
    }

    /// <summary>
    /// Static, so it outlives the per-test instances xUnit creates: the first constructor finds it
    /// false and skips the logout, and every later one logs out first.
    /// </summary>
    private static bool Started;

    /// <summary>Saved devices of the account, as the web manager would add them.</summary>
    private async Task<api> AccountApi(string user)
    {
        // Example: AccountApi("v4") logs in as v4@test with pw-v4, the pair the fixture registered
        // with "--user v4@test:pw-v4", so it sees the same saved devices as the phone signed in as
        // v4.
        var client = new api(_f.ApiUrl);
        await client.PasswordLoginAsync(user + "@test", "pw-" + user, PhoneMachineId.Current);
        return client;
    }

    [Fact]
    public void V1_StartsOnGuestViewWithTabs()
    {
        // In Describe's text, <placeholder: text> is an entry and [text] is a button, so these
        // checks expect empty Machine ID and password fields.
        Host host = _f.Start();
        string page = host.Describe();
        Assert.Contains("== Welcome (MainPage)", page);
        Assert.Contains("<Machine ID: >", page);
        Assert.Contains("<Session password (optional): >", page);
        Assert.Contains("[Connect]", page);
        foreach (string tab in new[] { "GUEST", "COMPUTER", "FAVORITE", "LOGIN" })
            Assert.Contains(tab, page);
        host.Tap("LOGIN");
        Assert.Contains("Sign in to your eView account.", host.Describe());
        host.Tap("COMPUTER");
        // Nobody is signed in, so the COMPUTER tab has no list to show.
        Assert.Contains("No computers loaded", host.Describe());
    }

    [Fact]
    public void V3_SignInShowsServerErrorsThenRestoresAndSignsOut()
    {
        // The test makes its own data folder because the restart below must reuse it.
        string data = Directory.CreateTempSubdirectory("phone-").FullName;
        Host host = _f.Start(data);
        host.Tap("LOGIN");
        host.Tap("Login");
        Wait(host, () => host.Dialog?.Message == "Enter your email and password.");
        host.Answer("OK");
        host.Type("Email", "v3@test");
        host.Type("Password", "wrong");
        host.Tap("Login");
        // Blank fields get the first dialog, and a wrong password gets this message back from the
        // server.
        Wait(host, () => host.Dialog?.Message == "Invalid email or password");
        host.Answer("OK");
        host.Type("Password", "pw-v3");
        host.Tap("Login");
        Wait(host, () => host.Describe().Contains("LOGOUT"));

        // The new process is already signed in (LOGOUT shows), so the sign-in is kept in what the
        // phone stores. Answering no leaves it signed in, and answering yes returns to the sign-in
        // text.
        using var restarted = new PhoneProcess(data);
        restarted.Expect("LOGOUT");
        restarted.Do("tap Logout");
        restarted.Expect("DIALOG alert: Logout");
        restarted.Do("answer no");
        restarted.Expect("LOGOUT");
        restarted.Do("tap Logout");
        restarted.Expect("DIALOG alert: Logout");
        restarted.Do("answer yes");
        restarted.Expect("Sign in to your eView account.");
    }

    [Fact]
    public async Task V4_ComputersGroupedSearchedFilteredAndRefreshed()
    {
        string data = Directory.CreateTempSubdirectory("phone-").FullName;
        Host host = _f.Start(data);
        api account = await AccountApi("v4");
        // Only 111111111 is served by the fixture's relay, which reports it online to the server.
        // So Office is online, while Laptop (555) and Nas (666) are offline and stay hidden until
        // Show offline is on.
        await account.AddPeerAsync("Office", "111111111", "", "Work", "");
        await account.AddPeerAsync("Laptop", "555", "", "Work", "");
        await account.AddPeerAsync("Nas", "666", "", "Home", "");
        Signed(host, "v4");
        Wait(host, () => host.Describe().Contains("[Office  111111111  ● online]"));
        string page = host.Describe();
        Assert.DoesNotContain("Laptop", page);
        host.Tap("Settings");
        host.Toggle("Show offline");
        host.Tap("COMPUTER");
        Assert.Contains("[Laptop  555  ● offline]", host.Describe());

        // With offline shown, the Work header counts two devices (Office and Laptop). Tapping it
        // folds the group, ▾ becomes ▸ and Office disappears, and tapping again unfolds it.
        host.Tap("▾ Work (2)");
        Assert.Contains("[▸ Work (2)]", host.Describe());
        Assert.DoesNotContain("Office", host.Describe());
        host.Tap("▸ Work (2)");
        // Lowercase "lap" still finds "Laptop". Clearing the search restores the list before the
        // filter buttons are tried.
        host.Type("Search computers", "lap");
        Assert.Contains("Laptop", host.Describe());
        Assert.DoesNotContain("Nas", host.Describe());
        host.Type("Search computers", "");
        // Online hides offline Nas and Offline hides online Office; All resets the filter so later
        // steps see every device.
        host.Tap("Online");
        Assert.DoesNotContain("Nas", host.Describe());
        Assert.Contains("Office", host.Describe());
        host.Tap("Offline");
        Assert.DoesNotContain("Office", host.Describe());
        host.Tap("All");

        host.Tap("Settings");
        host.Toggle("Auto refresh");
        host.Tap("COMPUTER");
        await account.AddPeerAsync("Later", "777", "", "Home", "");
        // The device is added only on the server, so it can appear only through the automatic
        // reload, which may take longer than the default 10-second wait.
        Wait(host, () => host.Describe().Contains("Later"), 15000);
        // Auto refresh saved on goes on reloading the list after a restart.
        using (var restarted = new PhoneProcess(data))
        {
            restarted.Expect("LOGOUT");
            restarted.Do("tap COMPUTER");
            restarted.Expect("Later");
            await account.AddPeerAsync("Again", "888", "", "Home", "");
            restarted.Expect("Again");
        }
        // Each switch is toggled back to off, so both settings end where they began.
        host.Tap("Settings");
        host.Toggle("Auto refresh");
        host.Toggle("Show offline");
        host.Tap("COMPUTER");

        host.Tap("Office  111111111");
        // Office's id is served by the relay, so tapping the row opens a live remote session.
        Wait(host, () => host.CurrentPage is RemotePage && Shows(host, "Live"));
    }

    [Fact]
    public async Task V5_FavouriteSwitchFillsFavoriteTab()
    {
        Host host = _f.Start();
        api account = await AccountApi("v5");
        await account.AddPeerAsync("Office", "111111111", "", "", "");
        Signed(host, "v5");
        Wait(host, () => host.Describe().Contains("Office"));
        host.Tap("FAVORITE");
        Assert.Contains("No computers loaded", host.Describe());
        host.Tap("COMPUTER");
        host.Toggle("Favorite");
        // GetBootstrapAsync().Result blocks on each poll until the server has stored the favourite
        // flag for the single device.
        Wait(host, () => account.GetBootstrapAsync().Result.Peers.Single().Fav == 1);
        // The FAVORITE tab is tapped again on every poll, so the tab keeps reloading until the
        // list shows the new favourite.
        Wait(host, () =>
        {
            host.Tap("FAVORITE");
            return host.Describe().Contains("Favorite computers");
        });
        Assert.Contains("Office", host.Describe());
    }

    [Fact]
    public async Task V6_EditorAddsAndEditsSavedDevices()
    {
        Host host = _f.Start();
        Signed(host, "v6");
        host.Tap("Add device");
        Wait(host, () => host.Describe().Contains("Add category..."));
        host.Type("Device name", "Office");
        host.Type("Machine ID", "111111111");
        host.Type("Device password", "secret");
        host.Type("Optional note", "by the window");
        host.Tap("Save device");
        // With the category picker still on "Add category...", saving without a new category name
        // is refused with this dialog.
        Wait(host, () => host.Dialog?.Message == "Enter category name.");
        host.Answer("OK");
        host.Type("New category", "Work");
        host.Tap("Save device");
        Wait(host, () => host.CurrentPage is MainPage && host.Describe().Contains("Office  111111111"));

        host.Tap("Edit Office");
        // The editor opens with the saved category selected and the note filled in.
        Wait(host, () => host.Describe().Contains("{picker: Work"));
        Assert.Contains("<Optional note: by the window>", host.Describe());
        host.Type("Device name", "Office PC");
        host.Tap("Save changes");
        Wait(host, () => host.CurrentPage is MainPage && host.Describe().Contains("Office PC"));
        api account = await AccountApi("v6");
        EViewApiPeerDto peer = (await account.GetBootstrapAsync()).Peers.Single();
        // The server's record must hold the new name together with the unchanged category, note
        // and device password.
        Assert.Equal(("Office PC", "Work", "by the window", "secret"), (peer.OwnName, peer.GroupName, peer.Description, peer.AccessPassword));
    }

    [Fact]
    public void V7_SettingsPersistLinksOpenAndMachineIsForgotten()
    {
        string data = Directory.CreateTempSubdirectory("phone-").FullName;
        Host host = _f.Start(data);
        host.Tap("Settings");
        Assert.Contains("Version ", host.Describe());
        foreach (string setting in new[] { "Show offline", "Remember machine" })
            host.Toggle(setting);
        host.Tap("Web manager");
        host.Tap("Website");
        // Both links are recorded by the host's launcher in the order they were tapped.
        Assert.Equal(new[] { "https://portal.example/manager/computers", "https://portal.example/" }, host.Launcher.Opened.Select(u => u.ToString()));
        host.Tap("GUEST");
        host.Type("Machine ID", "999");
        host.Tap("Connect");
        // Only the page switch is checked here; 999 is not a machine served by the relay.
        Wait(host, () => host.CurrentPage is RemotePage);

        using (var restarted = new PhoneProcess(data))
        {
            // The restart shows that the remembered id and both switches were stored. Forget
            // machine clears the id, and a third process confirms the clearing was stored as well.
            restarted.Expect("<Machine ID: 999>");
            restarted.Do("tap Settings");
            restarted.Expect("Show offline\n      (switch on)");
            restarted.Expect("Remember machine\n      (switch on)");
            restarted.Do("tap Forget machine");
            restarted.Expect("DIALOG alert");
            restarted.Do("answer yes");
            restarted.Do("tap GUEST");
            restarted.Expect("<Machine ID: >");
        }
        using var again = new PhoneProcess(data);
        again.Expect("<Machine ID: >");
    }

    [Fact]
    public void V8_DebugSwitchesWriteRedactedClientLog()
    {
        Host host = _f.Start();
        // The old log is deleted so text from an earlier run cannot satisfy the checks below.
        if (File.Exists(RuntimeDebugLogging.LocalLogPath)) File.Delete(RuntimeDebugLogging.LocalLogPath);
        host.Tap("Settings");
        host.Toggle("Debug");
        Assert.True(RuntimeDebugLogging.Enabled);
        RuntimeDebugLogging.LogLocal("test", "login password=hunter2; token: abc, note=kept");
        string log = File.ReadAllText(RuntimeDebugLogging.LocalLogPath);
        // Example: "password=hunter2" becomes "password=***" and "token: abc" becomes "token:***",
        // dropping the space, while "note=kept" passes through unchanged.
        Assert.Contains("password=***", log);
        Assert.Contains("token:***", log);
        Assert.DoesNotContain("hunter2", log);
        Assert.Contains("note=kept", log);
        // The 🐾 button turns debug off, and after that LogLocal appends nothing to the file.
        host.Tap("🐾");
        Assert.False(RuntimeDebugLogging.Enabled);
        RuntimeDebugLogging.LogLocal("test", "after off");
        Assert.DoesNotContain("after off", File.ReadAllText(RuntimeDebugLogging.LocalLogPath));
    }
}
