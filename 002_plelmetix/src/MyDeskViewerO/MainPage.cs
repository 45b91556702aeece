/*
 * The page is the viewer's home screen, built entirely in code. A scroll area shows one of four
 * prebuilt views: guest connect, login, computer list or settings. A bottom tab bar is rebuilt on
 * every navigation. Local options are read from Preferences in the constructor, and options
 * returned by the bootstrap call overwrite them each time the page appears. The shared state is
 * the peer list `_peers`: OnAppearing, LoadPeersAsync and logout replace it, and RenderPeers
 * redraws `_peerItems` from it through the search text, the status filter, the show-offline switch
 * and favorites mode.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerO;

public sealed partial class MainPage : ContentPage
{
    /// <summary>
    /// Filter values are stored by member name under PreferredFilterKey and parsed back with
    /// Enum.TryParse, so a saved name that no longer matches a member leaves the filter at All.
    /// </summary>
    private enum ComputerFilter { All, Online, Offline }
    /// <summary>
    /// Computers and Favorites both show `_computerView`; ShowMode uses the member name as the page
    /// Title.
    /// </summary>
    private enum HomeMode { Welcome, Login, Computers, Favorites, Settings }
    /// <summary>
    /// Preference keys for the local options; the remember-machine and last-machine values are also
    /// mirrored into Settings.
    /// </summary>
    private const string RememberMachineKey   = "mydeskviewero.viewer.rememberMachineId";
    private const string LastMachineKey       = "mydeskviewero.viewer.lastMachineId";
    private const string ShowOfflineKey       = "mydeskviewero.viewer.showOffline";
    private const string AutoRefreshKey       = "mydeskviewero.viewer.autoRefresh";
    private const string PreferredFilterKey   = "mydeskviewero.viewer.peerFilter";

    private static readonly Color PageBackground = Color.FromArgb("#F7F9FC");
    private static readonly Color White          = Colors.White;
    private static readonly Color Ink            = Color.FromArgb("#111827");
    private static readonly Color Muted          = Color.FromArgb("#667085");
    private static readonly Color Accent         = Color.FromArgb("#2E7BFF");
    private static readonly Color AccentDark     = Color.FromArgb("#1758CC");
    private static readonly Color BorderColor    = Color.FromArgb("#D8E0EA");
    /// <summary>
    /// Background of an unselected filter button in StyleFilter.
    /// </summary>
    private static readonly Color SoftBackground = Color.FromArgb("#FFFFFF");
    private static readonly Color ErrorColor     = Color.FromArgb("#B42318");
    private static readonly Color Orange         = Color.FromArgb("#F79009");

    /// <summary>
    /// These controls are created once and reused: the views built in the constructor hold them,
    /// and handlers read their Text directly.
    /// </summary>
    private readonly Entry _email, _password, _guestMachineId, _guestPassword, _peerSearch;
    private readonly Button _accountShortcut;
    private readonly Switch _debugToggle, _rememberMachineToggle, _showOfflineToggle, _autoRefreshToggle;
    private readonly Button _debugButton;
    /// <summary>
    /// `_bottomTabs` holds a single bar grid, which RebuildBottomTabs clears and replaces.
    /// </summary>
    private readonly VerticalStackLayout _peerItems, _welcomeView, _loginView, _computerView, _settingsView, _bottomTabs;
    private readonly Grid _filterBar;
    private readonly Button _allFilter, _onlineFilter, _offlineFilter;
    private readonly ScrollView _scroll;
    private readonly ActivityIndicator _busyIndicator;

    /// <summary>
    /// Last peer list returned by the bootstrap call; RenderPeers only reads it and builds its own
    /// filtered list.
    /// </summary>
    private readonly List<EViewApiPeerDto> _peers = new();
    /// <summary>
    /// Collapsed group names, compared case-insensitively to match the GroupBy comparer in
    /// RenderPeerGroups. Because the set is keyed by name, the state survives list reloads.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups = new(StringComparer.OrdinalIgnoreCase);

    private HomeMode _mode = HomeMode.Welcome;
    private ComputerFilter _filter = ComputerFilter.All;
    /// <summary>
    /// `_updatingSettings` is true while OnAppearing copies server options into the switches, so
    /// the Toggled handlers return early instead of writing preferences a second time.
    /// </summary>
    private bool _sessionReady, _rememberMachine, _showOffline, _autoRefresh, _showGuestPassword, _updatingSettings;
    private bool _signedIn, _appeared;
    /// <summary>
    /// Login guard, 0 or 1, swapped atomically with Interlocked.Exchange in LoginAsync.
    /// </summary>
    private int _working;

    public MainPage()
    {
        // Must run before the switches below are created, because their IsToggled values read the
        // fields it fills, and before `_guestMachineId` reads Settings.LastRemoteId.
        LoadLocalSettings();

        _email         = new Entry { Placeholder = "Email", Keyboard = Keyboard.Email, BackgroundColor = White, TextColor = Ink, PlaceholderColor = Muted };
        _password      = new Entry { Placeholder = "Password", IsPassword = true, BackgroundColor = White, TextColor = Ink, PlaceholderColor = Muted, ReturnType = ReturnType.Go };
        // MaxLength caps what can be typed; GuestConnectAsync formats the text before use.
        _guestMachineId = new Entry { Text = Settings.LastRemoteId, Placeholder = "Machine ID", Keyboard = Keyboard.Numeric, BackgroundColor = White, TextColor = Ink, PlaceholderColor = Muted, MaxLength = 12 };
        _guestPassword  = new Entry { Placeholder = "Session password (optional)", IsPassword = true, BackgroundColor = White, TextColor = Ink, PlaceholderColor = Muted };
        _peerSearch    = new Entry { Placeholder = "Search computers", BackgroundColor = White, TextColor = Ink, PlaceholderColor = Muted };
        _accountShortcut = AccentButton("Login");
        _debugToggle = new Switch();
        _debugButton = new Button { WidthRequest = 44, HeightRequest = 44, CornerRadius = 22, Padding = new Thickness(0), BackgroundColor = White, BorderColor = BorderColor, BorderWidth = 1 };
        _rememberMachineToggle = new Switch { IsToggled = _rememberMachine };
        _showOfflineToggle     = new Switch { IsToggled = _showOffline };
        _autoRefreshToggle     = new Switch { IsToggled = _autoRefresh };

        _peerItems    = new VerticalStackLayout { Spacing = 12 };
        _welcomeView  = new VerticalStackLayout { Spacing = 14 };
        _loginView    = new VerticalStackLayout { Spacing = 14 };
        _computerView = new VerticalStackLayout { Spacing = 14 };
        _settingsView = new VerticalStackLayout { Spacing = 14 };
        _bottomTabs          = new VerticalStackLayout { Spacing = 0 };
        _filterBar           = new Grid { Padding = new Thickness(0), BackgroundColor = White, ColumnSpacing = 10 };
        _filterBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        _filterBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        _filterBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        _allFilter     = FilterButton("All");
        _onlineFilter  = FilterButton("Online");
        _offlineFilter = FilterButton("Offline");

        // The page starts on the guest view, and ShowMode swaps this Content later.
        _scroll      = new ScrollView { Content = _welcomeView, BackgroundColor = PageBackground };
        _busyIndicator = new ActivityIndicator { IsRunning = false, IsVisible = false, Color = Accent };

        // Row 0 (star) holds the scroll view with the divider line, the busy indicator and the
        // toast layered over it; row 1 (auto) holds the tab bar.
        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto }
            },
            BackgroundColor = PageBackground,
            Children =
            {
                _scroll,
                new BoxView { HeightRequest = 1, BackgroundColor = BorderColor, VerticalOptions = LayoutOptions.Start },
                _bottomTabs,
                _busyIndicator
            }
        };
        // Only the tab bar is moved to row 1. The 1-unit BoxView stays in row 0, pinned to its top
        // by VerticalOptions Start.
        Grid.SetRow(_bottomTabs, 1);

        // Only the last edge is set to react to the soft keyboard; the other three are set to
        // None.
        SafeAreaEdges = new SafeAreaEdges(SafeAreaRegions.None, SafeAreaRegions.None, SafeAreaRegions.None, SafeAreaRegions.SoftInput);
        // Handlers are attached before the views are built, and ShowMode runs last because it
        // needs every view and rebuilds the tab bar.
        ConfigureInputs();
        CreateWelcomeView();
        CreateLoginView();
        CreateDirectoryView();
        CreateSettingsView();
        ShowMode(HomeMode.Welcome);
        ToolbarItems.Add(new ToolbarItem("Settings", null, () => ShowMode(HomeMode.Settings)));
    }

    #region — Local settings

    /// <summary>
    /// Reads the persisted options into the fields, falling back to defaults when a key has never
    /// been written.
    /// </summary>
    private void LoadLocalSettings()
    {
        // When the key is absent, the current Settings value is the default.
        _rememberMachine = Preferences.Default.Get(RememberMachineKey, Settings.RememberMachineId);
        _showOffline     = Preferences.Default.Get(ShowOfflineKey, false);
        _autoRefresh     = Preferences.Default.Get(AutoRefreshKey, false);
        // Starts a timer only when the stored option is on; otherwise this returns at once.
        StartAutoRefresh();

        // If the stored string is not a ComputerFilter member name, TryParse fails and `_filter`
        // keeps its initial All.
        if (Enum.TryParse(Preferences.Default.Get(PreferredFilterKey, ComputerFilter.All.ToString()), out ComputerFilter saved))
            _filter = saved;

        Settings.RememberMachineId = _rememberMachine;
        // A stored ID is trimmed, and a null result becomes an empty string.
        Settings.LastRemoteId      = Preferences.Default.Get(LastMachineKey, Settings.LastRemoteId)?.Trim() ?? "";
    }

    #endregion
    #region — UI Builders

    private void ConfigureInputs()
    {
        // Pressing return in either field starts a login; if one is already running, the
        // `_working` guard in LoginAsync drops the second start.
        _email.Completed          += async (_, _) => await LoginAsync();
        _password.Completed       += async (_, _) => await LoginAsync();
        // The list is redrawn on every keystroke in the search field.
        _peerSearch.TextChanged   += (_, _) => RenderPeers();
        _debugToggle.Toggled      += OnDebugToggled;
        _debugButton.Clicked      += (_, _) => ToggleDebugFromButton();
        _rememberMachineToggle.Toggled += (_, e) =>
        {
            // Skips the echo when OnAppearing sets the switch from server options.
            if (_updatingSettings) return;
            // The chained assignment updates both the field and Settings in one step.
            _rememberMachine = Settings.RememberMachineId = e.Value;
            Preferences.Default.Set(RememberMachineKey, e.Value);
        };
        _showOfflineToggle.Toggled += (_, e) =>
        {
            if (_updatingSettings) return;
            _showOffline = e.Value;
            Preferences.Default.Set(ShowOfflineKey, e.Value);
            // Redraws right away, because RenderPeers reads `_showOffline` when it builds the
            // rows.
            RenderPeers();
        };
        _autoRefreshToggle.Toggled += (_, e) =>
        {
            if (_updatingSettings) return;
            _autoRefresh = e.Value;
            Preferences.Default.Set(AutoRefreshKey, e.Value);
            // StartAutoRefresh starts a timer only if none is running; when the switch is turned
            // off, a running timer stops itself on its next tick.
            StartAutoRefresh();
        };
        _allFilter.Clicked     += (_, _) => ApplyFilter(ComputerFilter.All);
        _onlineFilter.Clicked  += (_, _) => ApplyFilter(ComputerFilter.Online);
        _offlineFilter.Clicked += (_, _) => ApplyFilter(ComputerFilter.Offline);
        // Reached through the transparent button over the account tab: it logs out after
        // confirmation when signed in, and otherwise opens the login view.
        _accountShortcut.Clicked += async (_, _) =>
        {
            if (_signedIn) await ConfirmAndLogoutAsync();
            else           ShowMode(HomeMode.Login);
        };
        // Centers the indicator over row 0 of the root grid.
        _busyIndicator.HorizontalOptions = LayoutOptions.Center;
        _busyIndicator.VerticalOptions   = LayoutOptions.Center;
    }

    /// <summary>
    /// Guest view: the Machine ID and password entries, plus a Connect button that calls
    /// GuestConnectAsync.
    /// </summary>
    private void CreateWelcomeView()
    {
        _welcomeView.Children.Add(new Label { Text = "Welcome", TextColor = Ink, FontSize = 34, FontAttributes = FontAttributes.Bold });
        _welcomeView.Children.Add(new Label
        {
            Text = "Use Connect for a direct peer-to-peer session with a known ID or favorite. Customer access and central monitoring stay in the eView manager.",
            TextColor = Muted, FontSize = 16
        });
        _welcomeView.Children.Add(SectionTitle("Guest connection"));
        _welcomeView.Children.Add(SettingRow("Machine ID", _guestMachineId));
        _welcomeView.Children.Add(SettingRow("Session password", _guestPassword));
        _welcomeView.Children.Add(AccentButton("Connect", async () => await GuestConnectAsync()));
    }

    private void CreateLoginView()
    {
        // The button is captured by its own handler, so its text can follow the current masking
        // state.
        Button toggleVisibility = PlainButton("Show");
        toggleVisibility.Clicked += (_, _) =>
        {
            // Flips masking, then sets the text to the action the next tap will perform.
            _password.IsPassword     = !_password.IsPassword;
            toggleVisibility.Text    = _password.IsPassword ? "Show" : "Hide";
        };

        _loginView.Children.Add(new Label { Text = "Welcome", TextColor = Ink, FontSize = 34, FontAttributes = FontAttributes.Bold });
        _loginView.Children.Add(new Label { Text = "Sign in to your eView account.", TextColor = Muted, FontSize = 16 });
        _loginView.Children.Add(SectionTitle("Customer account"));
        _loginView.Children.Add(SettingRow("Email", _email));

        // Password row with attached show/hide link
        var passwordGrid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } }, Margin = new Thickness(0, 5) };
        // The entry takes the star column and the link takes the auto column at its right.
        Grid.SetColumn(_password, 0); Grid.SetColumn(toggleVisibility, 1);
        passwordGrid.Children.Add(_password);
        passwordGrid.Children.Add(toggleVisibility);
        _loginView.Children.Add(new VerticalStackLayout { Spacing = 6, Children = { new Label { Text = "Password", TextColor = Muted, FontSize = 14 }, passwordGrid } });
        _loginView.Children.Add(AccentButton("Login", async () => await LoginAsync()));
        // Both links open an external page through Launcher; the app does not handle password
        // reset or registration itself.
        _loginView.Children.Add(PlainButton("Forgot password", async () => await Launcher.OpenAsync("https://portal.example/manager/forgot-password")));
        _loginView.Children.Add(PlainButton("Create new account", async () => await Launcher.OpenAsync("https://portal.example/register")));
    }

    /// <summary>
    /// One view serves both the Computers and Favorites modes; RenderPeers picks the rows by
    /// `_mode`.
    /// </summary>
    private void CreateDirectoryView()
    {
        // Overrides the Spacing of 12 set in the constructor.
        _peerItems.Spacing = 10;
        _computerView.Children.Add(new Label { Text = "Computers list", TextColor = Ink, FontSize = 34, FontAttributes = FontAttributes.Bold });
        _computerView.Children.Add(_peerSearch);
        _filterBar.Add(_allFilter, 0);
        _filterBar.Add(_onlineFilter, 1);
        _filterBar.Add(_offlineFilter, 2);
        _computerView.Children.Add(_filterBar);
        // Passing null asks the editor for a new entry; a true result reloads the list.
        _computerView.Children.Add(PlainButton("Add device", async () => await EditPeerAsync(null)));
        _computerView.Children.Add(_peerItems);
    }

    /// <summary>
    /// Settings view; each switch writes its own preference through the handlers in
    /// ConfigureInputs.
    /// </summary>
    private void CreateSettingsView()
    {
        _settingsView.Children.Add(new Label { Text = "Settings", TextColor = Ink, FontSize = 34, FontAttributes = FontAttributes.Bold });
        _settingsView.Children.Add(new Label { Text = "Local viewer options only. No account changes are made from this tab.", TextColor = Muted, FontSize = 16 });
        _settingsView.Children.Add(SectionTitle("Appearance"));
        _settingsView.Children.Add(SettingRow("Debug", _debugToggle));
        _settingsView.Children.Add(SectionTitle("Device list"));
        _settingsView.Children.Add(SettingRow("Show offline", _showOfflineToggle));
        _settingsView.Children.Add(SettingRow("Auto refresh", _autoRefreshToggle));
        _settingsView.Children.Add(SectionTitle("Security"));
        _settingsView.Children.Add(SettingRow("Remember machine", _rememberMachineToggle));
        _settingsView.Children.Add(PlainButton("Forget machine", async () => await ForgetMachineConfirmationAsync()));
        _settingsView.Children.Add(PlainButton("Web manager", async () => await Launcher.OpenAsync("https://portal.example/manager/computers")));
        _settingsView.Children.Add(PlainButton("Website", async () => await Launcher.OpenAsync(FeedbackService.Website)));
        _settingsView.Children.Add(PlainButton("Logout", async () => await ConfirmAndLogoutAsync()));
        // Shows the build version text at the bottom of the settings.
        _settingsView.Children.Add(new Label { Text = BuildVersion.Text, TextColor = Muted, FontSize = 13, HorizontalOptions = LayoutOptions.Center });
    }

    #endregion
    #region — Navigation & Rendering

    /// <summary>
    /// Swaps the scroll content, sets the title and filter bar, and rebuilds the tabs so the
    /// highlighted tab follows the new mode.
    /// </summary>
    private void ShowMode(HomeMode mode)
    {
        _mode = mode;

        // Welcome, and any other unlisted value, falls back to the guest view.
        _scroll.Content     = mode switch
        {
            HomeMode.Login     => _loginView,
            HomeMode.Computers => _computerView,
            HomeMode.Favorites => _computerView,
            HomeMode.Settings  => _settingsView,
            _                  => _welcomeView
        };

        _scroll.BackgroundColor = PageBackground;
        _filterBar.IsVisible    = mode is HomeMode.Computers or HomeMode.Favorites;
        Title                   = mode.ToString();

        // The bar is rebuilt on every switch, because each tab's border color and the login/logout
        // label are fixed when the bar is created.
        RebuildBottomTabs();
        // Computers and Favorites list different peers from the same view.
        if (mode is HomeMode.Computers or HomeMode.Favorites)
            RenderPeers();
        // Opening settings syncs the debug switch with Debugger.DebugMode.
        if (mode == HomeMode.Settings)
            UpdateDebugState();

        // ShowLoadingAsync completes synchronously; if it throws InvalidOperationException, the
        // catch sets the same two properties directly.
        try { ShowLoadingAsync(false); }
        catch (InvalidOperationException) { _busyIndicator.IsVisible = false; _busyIndicator.IsRunning = false; }
    }

    /// <summary>
    /// Builds a fresh five-column bar: three navigation tabs in columns 0 to 2, the debug button in
    /// column 3 and the account column in column 4.
    /// </summary>
    private void RebuildBottomTabs()
    {
        // The shortcut text is set, but the button sits transparent over the icon, so the label
        // below carries the visible word.
        _accountShortcut.Text = _signedIn ? "Logout" : "Login";

        var bar = new Grid
        {
            Padding            = new Thickness(8, 5),
            BackgroundColor    = White,
            ColumnDefinitions  =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            }
        };
        // AddTab places each tab at the bar's current child count, so the order of these three
        // calls decides columns 0, 1 and 2.
        AddTab(bar, "GUEST",    HomeMode.Welcome);
        AddTab(bar, "COMPUTER", HomeMode.Computers);
        AddTab(bar, "FAVORITE", HomeMode.Favorites);
        var acctLabel = new Label { Text = _signedIn ? "LOGOUT" : "LOGIN", TextColor = Ink, FontSize = 10, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center };
        var acctCol = new Grid { RowSpacing = 2, Children = {
            Sized(new Image { Source = ViewerIcons.Account, Aspect = Aspect.AspectFit }, 34),
            acctLabel
        }};
        // The 42-unit first row matches the icon badge height in AddTab, so the account label
        // lines up with the tab labels.
        acctCol.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42) });
        acctCol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        Grid.SetRow(acctLabel, 1);
        // The shared shortcut button is transparent and spans both rows of the account column.
        // This way the icon and the label below it stay visible while taps reach the button.
        // The shared buttons leave the previous bar first, as a view has one parent.
        (_accountShortcut.Parent as Layout)?.Remove(_accountShortcut);
        (_debugButton.Parent as Layout)?.Remove(_debugButton);
        // Transparent, so the icon and label underneath show through while the button still
        // receives taps.
        _accountShortcut.BackgroundColor = Colors.Transparent;
        acctCol.Add(_accountShortcut);
        Grid.SetRowSpan(_accountShortcut, 2);
        // Added after the three tabs, so NextTabIndex already returned 0, 1 and 2 for them before
        // these explicit columns are used.
        bar.Add(acctCol, 4);
        bar.Add(_debugButton, 3);
        // Drops the previous bar; the shared buttons were already detached from it above.
        _bottomTabs.Children.Clear();
        _bottomTabs.Children.Add(bar);
        BackgroundColor = White;
    }

    /// <summary>
    /// Adds one navigation tab: an icon badge above a caption, with a transparent button over both
    /// that calls ShowMode.
    /// </summary>
    private void AddTab(Grid bar, string name, HomeMode mode)
    {
        var button = new Button
        {
            BackgroundColor = Colors.Transparent,
            TextColor       = Ink,
            FontSize        = 10, FontAttributes = FontAttributes.Bold,
            Padding         = new Thickness(2), Margin = new Thickness(4, 0)
        };
        // The badge border is Accent only for the tab whose mode equals the current `_mode`; this
        // is how the selected tab is shown.
        var iconBadge = new Frame
        {
            WidthRequest     = 42, HeightRequest = 42, CornerRadius = 7,
            Padding          = new Thickness(5),
            BackgroundColor  = White,
            BorderColor      = mode == _mode ? Accent : BorderColor,
            VerticalOptions  = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Center,
            Content          = new Image
            {
                Aspect = Aspect.AspectFit,
                Source = mode switch {
                    HomeMode.Welcome   => ViewerIcons.GuestTab,
                    HomeMode.Computers => ViewerIcons.Computer,
                    HomeMode.Favorites => ViewerIcons.Favorite,
                    _                  => ViewerIcons.Guest
                }
            }
        };
        var tabContent = new Grid
        {
            RowSpacing = 2,
            RowDefinitions = { new RowDefinition { Height = new GridLength(42) }, new RowDefinition { Height = GridLength.Star } }
        };
        // Badge in row 0 and caption in row 1. The button is added last so it lies above both, and
        // with its row span of 2 it catches taps on either.
        tabContent.Add(iconBadge, 0, 0);
        tabContent.Add(new Label { Text = name, HorizontalTextAlignment = TextAlignment.Center, TextColor = Ink, FontSize = 10, FontAttributes = FontAttributes.Bold }, 0, 1);
        tabContent.Add(button, 0, 0);
        Grid.SetRowSpan(button, 2);
        // Each tab's lambda captures its own mode argument.
        button.Clicked += (_, _) => ShowMode(mode);
        bar.Add(tabContent, NextTabIndex(bar));
    }

    /// <summary>
    /// Errors go to a modal alert and other messages to the toast; neither task is awaited, so the
    /// caller continues at once.
    /// </summary>
    private void SetStatus(string value, bool error = false)
    {
        #pragma warning disable CS0618
        if (error) _ = this.DisplayAlert("eView", value, "OK");
        else       _ = ShowToastAsync(value);
        #pragma warning restore CS0618
    }

    /// <summary>
    /// Saves the choice, restyles the three buttons so only the chosen one is highlighted, and
    /// redraws. OnAppearing calls it with the current filter to apply the first styling.
    /// </summary>
    private void ApplyFilter(ComputerFilter filter)
    {
        _filter = filter;
        Preferences.Default.Set(PreferredFilterKey, filter.ToString());
        StyleFilter(_allFilter, filter == ComputerFilter.All);
        StyleFilter(_onlineFilter, filter == ComputerFilter.Online);
        StyleFilter(_offlineFilter, filter == ComputerFilter.Offline);
        RenderPeers();
    }

    private static void StyleFilter(Button button, bool selected)
    {
        button.BackgroundColor = selected ? Accent : SoftBackground;
        button.TextColor       = selected ? White  : Ink;
        button.BorderColor     = selected ? Accent : BorderColor;
    }

    /// <summary>
    /// Rebuilds `_peerItems` from `_peers`. The steps are status filter, then search match when
    /// text is present, then the show-offline and favorites checks, and finally grouping.
    /// </summary>
    private void RenderPeers()
    {
        _peerItems.Children.Clear();
        bool isFavoritesMode = _mode == HomeMode.Favorites;

        // A search made only of spaces trims to empty and counts as no search.
        var query      = _peerSearch.Text?.Trim() ?? "";
        IEnumerable<EViewApiPeerDto> visible = _peers;

        // A peer is online only when Status, or ConnectionStatus when Status is null, equals
        // "online" ignoring case. Any other value, or both null, counts as offline.
        if (!string.IsNullOrWhiteSpace(query))
        {
            Debug($"Peers| query: {query}");
            switch (_filter)
            {
                case ComputerFilter.Online:  visible = visible.Where(p => string.Equals(p.Status ?? p.ConnectionStatus, "online",  StringComparison.OrdinalIgnoreCase)); break;
                case ComputerFilter.Offline: visible = visible.Where(p => !string.Equals(p.Status ?? p.ConnectionStatus, "online",  StringComparison.OrdinalIgnoreCase)); break;
            }
            // Text is matched as a case-insensitive substring of any of seven fields. Because
            // Contains calls ToString, non-string fields work, and a null field never matches. For
            // example, the query "lab" matches a DisplayName of "Lab PC".
            visible = visible.Where(p =>
                Contains(p.DisplayName, query) ||
                Contains(p.Name, query) ||
                Contains(p.Email, query) ||
                Contains(p.Id, query) ||
                Contains(p.RemoteId, query) ||
                Contains(p.CustomId, query) ||
                Contains(p.Fqdn, query));
        }
        else
        {
            switch (_filter)
            {
                case ComputerFilter.Online:  visible = visible.Where(p => string.Equals(p.Status ?? p.ConnectionStatus, "online",  StringComparison.OrdinalIgnoreCase)); break;
                case ComputerFilter.Offline: visible = visible.Where(p => !string.Equals(p.Status ?? p.ConnectionStatus, "online",  StringComparison.OrdinalIgnoreCase)); break;

            }
        }

        // The show-offline check runs after the status filter. With Offline selected and Show
        // offline switched off, every remaining row is offline, so the list is empty.
        var visibleRows = visible
            .Select(peer => new { peer, online = string.Equals(peer.Status ?? peer.ConnectionStatus, "online", StringComparison.OrdinalIgnoreCase) })
            .Where(x => _showOffline || x.online)
            .Where(x => !isFavoritesMode || x.peer.IsFavorite)
            .ToList();

        Debug($"Rendering {visibleRows.Count} of {_peers.Count} peers (show offline: {_showOffline})");

        // With no rows left, a single placeholder card is shown and the group header is skipped.
        if (visibleRows.Count == 0)
        {
            _peerItems.Children.Add(new Frame
            {
                Padding = new Thickness(16), BackgroundColor = White, BorderColor = BorderColor, CornerRadius = 8, HasShadow = false,
                Content = new Label { Text = "No computers loaded", TextColor = Muted, FontSize = 15, HorizontalTextAlignment = TextAlignment.Center }
            });
            return;
        }

        // The heading depends on the mode; the query is passed on so RenderPeerGroups can ignore
        // collapsed groups during a search.
        RenderPeerGroups(
            isFavoritesMode ? "Favorite computers" : "My computers",
            visibleRows.Select(x => x.peer),
            query);
    }

    /// <summary>
    /// Changing IsToggled raises Toggled, so OnDebugToggled also runs and shows its toast. The
    /// toast set here then replaces that text, as ShowToastAsync reuses one label.
    /// </summary>
    private void ToggleDebugFromButton()
    {
        _debugToggle.IsToggled = !_debugToggle.IsToggled;
        _ = ShowToastAsync($"Debug mode {(_debugToggle.IsToggled ? "ON" : "OFF")} | Log: {Debugger.LogFilePath}");
        RefreshDebugControls();
    }

    /// <summary>
    /// Runs for user taps and for code that sets `_debugToggle.IsToggled`, but only when the value
    /// actually changes.
    /// </summary>
    private void OnDebugToggled(object? sender, ToggledEventArgs e)
    {
        Debugger.DebugMode = e.Value;
        Debugger.UpdateLogLabel();
        _ = ShowToastAsync($"Debug mode {(e.Value ? "ON" : "OFF")}");
        RefreshDebugControls();
    }

    /// <summary>
    /// Runs every time the page is shown, including on return from RemotePage, so the list and
    /// options are fetched again each time. Because the method is async void, exceptions from the
    /// awaited calls are not caught here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        Debugger.Debug("MainPage.OnAppearing called");

        // The restore runs on a pool thread; a non-empty result becomes the API base address
        // before bootstrap.
        var restoredBase = await Task.Run(ViewerApi.TryRestoreSessionAsync);
        if (restoredBase is { Length: > 0 })
            ApiClient.SetBase(restoredBase);

        // When debug mode is already on at start-up, the log file is recreated, overwriting the
        // previous run; when the page appears again, the log goes on.
        if (Debugger.DebugMode)
            Debugger.Create(OverwriteLog: !_appeared);
        // Set after the check, so only the first appearance overwrites the log file.
        _appeared = true;

        // The bootstrap peers replace the whole list, with no diagnostics check here, unlike
        // LoadPeersAsync.
        var response = await ViewerApi.BootstrapAsync();
        _peers.Clear();
        _peers.AddRange(response.Peers);

        if (response.Session is not null)
        {
            Debugger.Debug(
                $"MainPage | after bootstrap — eView session={EViewApi.sessionId ?? "(empty)"} viewer.CurrentEViewSessionId={viewer.CurrentEViewSessionId ?? "(empty)"}");
            // A null session id from the response keeps the current value.
            viewer.CurrentEViewSessionId = response.Session.EViewSessionId ?? viewer.CurrentEViewSessionId;
            _sessionReady = true;
        }

        // Server options override local ones. This block updates the switches and the show-offline
        // and auto-refresh preferences, but not the remember-machine preference or Settings.
        if (response.ViewerOptions is not null)
        {
            _updatingSettings = true;
            _rememberMachine  = response.ViewerOptions.RememberMachine;
            _showOffline      = response.ViewerOptions.ShowOffline;
            _autoRefresh      = response.ViewerOptions.AutoRefresh;
            StartAutoRefresh();
            _rememberMachineToggle.IsToggled = _rememberMachine;
            _showOfflineToggle.IsToggled     = _showOffline;
            _autoRefreshToggle.IsToggled     = _autoRefresh;
            Preferences.Default.Set(ShowOfflineKey,  _showOffline);
            Preferences.Default.Set(AutoRefreshKey,  _autoRefresh);
            _updatingSettings = false;
        }

        // If both option blocks are present, this one runs second and wins. It also writes the
        // remember-machine value into Settings and Preferences.
        if (response.Settings is not null)
        {
            _updatingSettings = true;
            _rememberMachine  = response.Settings.RememberMachine;
            _showOffline      = response.Settings.ShowOffline;
            _autoRefresh      = response.Settings.AutoRefresh;
            // A timer that is already running is not duplicated; if `_autoRefresh` is now false,
            // it stops on its next tick.
            StartAutoRefresh();
            _rememberMachineToggle.IsToggled = _rememberMachine;
            _showOfflineToggle.IsToggled     = _showOffline;
            _autoRefreshToggle.IsToggled     = _autoRefresh;
            Settings.RememberMachineId = _rememberMachine;
            Preferences.Default.Set(RememberMachineKey, _rememberMachine);
            Preferences.Default.Set(ShowOfflineKey,  _showOffline);
            Preferences.Default.Set(AutoRefreshKey,  _autoRefresh);
            _updatingSettings = false;
        }

        // Runs only when the session carries a debug flag. Setting the switch then raises
        // OnDebugToggled if the value changed.
        if (response.Session?.DebugMode is { } dm)
        {
            if (dm) Debugger.InitialiseDevelop(); else Debugger.InitialiseRelease();
            _debugToggle.IsToggled = dm;
        }

        // Styles the filter buttons and renders the freshly loaded list.
        ApplyFilter(_filter);
        UpdateDebugState();

        // The signed-in state comes only from whether the stored token decodes; the decoded value
        // itself is discarded.
        _signedIn = ViewerAccessToken.TryDecode(Settings.LastAuthToken, out _);
        RebuildBottomTabs();

        // A bootstrap error is shown only to a user who is not signed in.
        if (!_signedIn && response.Diagnostics?.Error is not null)
            SetStatus(response.Diagnostics.Error, error: true);
    }

    /// <summary>
    /// Syncs the switch with Debugger.DebugMode, styles the debug button and registers this page
    /// with Debugger.
    /// </summary>
    private void UpdateDebugState()
    {
        _debugToggle.IsToggled   = Debugger.DebugMode;
        _debugButton.Text        = "🐾";
        _debugButton.BorderColor = Colors.Transparent;
        _debugButton.Shadow      = new Shadow();
        Debugger.MainPage        = this;
    }

    private void RefreshDebugControls()
    {
        UpdateDebugState();
    }

    #endregion
    #region — Account, computers and guest connection

    private const int AutoRefreshSeconds = 10;
    /// <summary>
    /// True while a refresh timer exists; StartAutoRefresh uses it to keep only one timer running.
    /// </summary>
    private bool _autoRefreshRunning;
    /// <summary>
    /// Created on first use by ShowToastAsync and then reused.
    /// </summary>
    private Label? _toast;

    /// <summary>
    /// Signs in, reloads the peers and switches to the computer list; any failure of the listed
    /// kinds is shown as an error alert.
    /// </summary>
    private async Task LoginAsync()
    {
        string email = _email.Text?.Trim() ?? "", password = _password.Text ?? "";
        // Input is checked before the guard, so empty fields never take the `_working` flag.
        if (email.Length == 0 || password.Length == 0)
        {
            SetStatus("Enter your email and password.", error: true);
            return;
        }
        // Exchange returns the old value: 1 means another login is running, so this call leaves
        // without touching the flag.
        if (Interlocked.Exchange(ref _working, 1) == 1) return;
        await ShowLoadingAsync(true);
        try
        {
            await ViewerApi.LoginAsync(email, password);
            _signedIn = true;
            _password.Text = "";
            // Peers are loaded before ShowMode, so the Computers view renders the new list.
            await LoadPeersAsync();
            ShowMode(HomeMode.Computers);
            SetStatus("Signed in as " + email);
        }
        catch (Exception ex) when (ex is EViewException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            SetStatus(ex.Message, error: true);
        }
        finally
        {
            // Runs on success and failure alike, so the indicator hides and the guard is released.
            await ShowLoadingAsync(false);
            Interlocked.Exchange(ref _working, 0);
        }
    }

    /// <summary>
    /// After the user confirms, the list is cleared and redrawn empty so no account data remains,
    /// and the login view opens.
    /// </summary>
    private async Task ConfirmAndLogoutAsync()
    {
        if (!await DisplayAlert("Logout", "Sign out of your eView account?", "Logout", "Cancel"))
            return;
        await ViewerApi.LogoutAsync();
        _signedIn = false;
        _peers.Clear();
        RenderPeers();
        ShowMode(HomeMode.Login);
        SetStatus("Signed out");
    }

    private async Task ForgetMachineConfirmationAsync()
    {
        if (!await DisplayAlert("Forget machine", "Forget the remembered Machine ID?", "Forget", "Cancel"))
            return;
        Settings.LastRemoteId = "";
        // With the key removed, the next LoadLocalSettings falls back to the current Settings
        // value.
        Preferences.Default.Remove(LastMachineKey);
        _guestMachineId.Text = "";
        SetStatus("Machine ID forgotten");
    }

    /// <summary>Opens a session by Machine ID; with Remember machine on, the ID is kept for the next start.</summary>
    private async Task GuestConnectAsync()
    {
        // The entered text is passed through FormatMachineId; an empty result means there is
        // nothing to connect to.
        string id = ScreenPreview.FormatMachineId(_guestMachineId.Text ?? "");
        if (id.Length == 0)
        {
            SetStatus("Enter a Machine ID.", error: true);
            return;
        }
        // Saved only with Remember machine on; otherwise any previously saved ID stays unchanged.
        if (_rememberMachine)
        {
            Settings.LastRemoteId = id;
            Preferences.Default.Set(LastMachineKey, id);
        }
        string password = _guestPassword.Text ?? "";
        // The ID fills both of the first two arguments, the positions where OpenPeerAsync passes
        // the display name and the machine ID.
        await Navigation.PushAsync(new RemotePage(new RemoteTarget(id, id, "", password, true), AppConfig.RelayHosts, AppConfig.RelayPort));
    }

    /// <summary>
    /// Opens a session for a listed peer with its stored access password.
    /// </summary>
    private Task OpenPeerAsync(EViewApiPeerDto peer) =>
        Navigation.PushAsync(new RemotePage(new RemoteTarget(peer.DisplayName, peer.MachineId, peer.UserMachine, peer.AccessPassword, false), AppConfig.RelayHosts, AppConfig.RelayPort));

    /// <summary>Reloads the signed-in account's computers.</summary>
    private async Task LoadPeersAsync()
    {
        // On a diagnostics error the old list is kept and only a debug line is logged.
        ViewerBootstrapResponse response = await ViewerApi.BootstrapAsync();
        if (response.Diagnostics?.Error is { } error)
        {
            Debug("Peers| reload failed: " + error);
            return;
        }
        _peers.Clear();
        _peers.AddRange(response.Peers);
        RenderPeers();
    }

    /// <summary>While Auto refresh is on, the list reloads every AutoRefreshSeconds.</summary>
    private void StartAutoRefresh()
    {
        // Does nothing when the option is off or a timer already exists.
        if (!_autoRefresh || _autoRefreshRunning) return;
        _autoRefreshRunning = true;
        // StartTimer repeats while the callback returns true. The callback stores `_autoRefresh`
        // in `_autoRefreshRunning`, so switching the option off ends the timer and frees the flag
        // for a later start. Turning it off and on again within 10 seconds keeps the old timer,
        // because the on call still sees `_autoRefreshRunning` as true.
        Dispatcher.StartTimer(TimeSpan.FromSeconds(AutoRefreshSeconds), () =>
        {
            // Reloads are skipped while signed out, but the timer keeps ticking.
            if (_autoRefresh && _signedIn) _ = LoadPeersAsync();
            return _autoRefreshRunning = _autoRefresh;
        });
    }

    /// <summary>
    /// Opens the editor for the given peer, or null for a new one, and reloads the list when the
    /// editor returns true.
    /// </summary>
    private async Task EditPeerAsync(EViewApiPeerDto? peer)
    {
        if (await SavedPeerEditorPage.EditAsync(Navigation, peer!))
            await LoadPeersAsync();
    }

    /// <summary>
    /// Sends 1 or 0 for the new state and stores the Fav value returned by the server on the peer.
    /// </summary>
    private async Task ToggleFavoriteAsync(EViewApiPeerDto peer, bool favorite)
    {
        try
        {
            eViewCore.api client = await EnrollmentContext.ApiCore();
            EViewApiPeerFavoriteResponse saved = await client.ToggleDeviceFavoriteAsync(peer.Id, peer.MachineId, peer.UserMachine, favorite ? 1 : 0);
            peer.Fav = saved.Fav;
            // Only Favorites mode redraws, so an unfavorited peer leaves that list; in Computers
            // mode the switch already shows the change.
            if (_mode == HomeMode.Favorites) RenderPeers();
        }
        catch (Exception ex) when (ex is EViewException || ex is HttpRequestException)
        {
            SetStatus(ex.Message, error: true);
        }
    }

    /// <summary>Computers grouped by category; a group's header collapses or expands it.</summary>
    private void RenderPeerGroups(string title, IEnumerable<EViewApiPeerDto> peers, string query)
    {
        // Section heading, followed by one header button per group and the group's peers below it.
        _peerItems.Children.Add(new Label { Text = title, TextColor = Ink, FontSize = 20, FontAttributes = FontAttributes.Bold });
        // A blank GroupName becomes "Other". Names are grouped ignoring case and sorted by key
        // with the default comparer.
        foreach (IGrouping<string, EViewApiPeerDto> group in peers.GroupBy(p => string.IsNullOrWhiteSpace(p.GroupName) ? "Other" : p.GroupName, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key))
        {
            // A group counts as collapsed only when there is no search text, so a search always
            // shows all matching peers.
            bool collapsed = _collapsedGroups.Contains(group.Key) && query.Length == 0;
            // A local copy, so each header's lambda captures its own group name.
            string name = group.Key;
            _peerItems.Children.Add(PlainButton($"{(collapsed ? "▸" : "▾")} {name} ({group.Count()})", () =>
            {
                // Remove returns false when the name is absent, and then it is added, so each tap
                // toggles the group.
                if (!_collapsedGroups.Remove(name)) _collapsedGroups.Add(name);
                RenderPeers();
                return Task.CompletedTask;
            }));
            if (collapsed) continue;
            foreach (EViewApiPeerDto peer in group.OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                // IsToggled is set before the handler is attached, so building the row does not
                // trigger a server call.
                var favorite = new Switch { IsToggled = peer.IsFavorite };
                favorite.Toggled += async (_, e) => await ToggleFavoriteAsync(peer, e.Value);
                // Tapping the peer's main button opens a remote session for it.
                var open = AccentButton($"{peer.DisplayName}  {peer.MachineId}  ● {peer.Status}", async () => await OpenPeerAsync(peer));
                _peerItems.Children.Add(new VerticalStackLayout
                {
                    Spacing = 4,
                    Children = { open, SettingRow("Favorite", favorite), PlainButton("Edit " + peer.DisplayName, async () => await EditPeerAsync(peer)) }
                });
            }
        }
    }

    /// <summary>
    /// Shows text in one shared label that stays on screen until the next call replaces its text.
    /// </summary>
    private Task ShowToastAsync(string text)
    {
        if (_toast == null)
        {
            // Added to row 0 of the root grid, at the bottom, with ZIndex 90 so it draws above the
            // scroll content.
            _toast = new Label { TextColor = White, BackgroundColor = Ink, Padding = new Thickness(12, 6), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.End, ZIndex = 90 };
            ((Grid)Content).Children.Add(_toast);
        }
        _toast.Text = text;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Completes synchronously; it returns a Task so callers can await it.
    /// </summary>
    private Task ShowLoadingAsync(bool loading)
    {
        _busyIndicator.IsVisible = loading;
        _busyIndicator.IsRunning = loading;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Forwards a message to Debugger.Debug.
    /// </summary>
    private void Debug(string message) => Debugger.Debug(message);

    /// <summary>
    /// True only when the value's text contains the query ignoring case; a null value yields false.
    /// </summary>
    private static bool Contains(object? value, string query) =>
        value?.ToString()?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// The next free column equals the bar's current child count, which holds only while each
    /// column receives exactly one child.
    /// </summary>
    private static int NextTabIndex(Grid bar) => bar.Children.Count;

    /// <summary>
    /// Sets both width and height to the same size and returns the view so it can be used inline.
    /// </summary>
    private static View Sized(View view, double size)
    {
        view.WidthRequest = size;
        view.HeightRequest = size;
        return view;
    }

    private static Label SectionTitle(string text) => new() { Text = text, TextColor = Muted, FontSize = 13, FontAttributes = FontAttributes.Bold, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>A field goes under its label; a switch sits to the right of it.</summary>
    private static View SettingRow(string label, View control)
    {
        // Entries get a smaller muted caption stacked above them; any other control gets a darker
        // caption in a row with the control at the right.
        var caption = new Label { Text = label, TextColor = control is Entry ? Muted : Ink, FontSize = control is Entry ? 14 : 15, VerticalOptions = LayoutOptions.Center };
        if (control is Entry)
            return new VerticalStackLayout { Spacing = 6, Children = { caption, control } };
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } }, ColumnSpacing = 10 };
        row.Add(caption, 0, 0);
        row.Add(control, 1, 0);
        return row;
    }

    /// <summary>
    /// Filled accent button; the optional delegate is awaited on each click.
    /// </summary>
    private static Button AccentButton(string text, Func<Task>? clicked = null)
    {
        var button = new Button { Text = text, BackgroundColor = Accent, TextColor = White, FontAttributes = FontAttributes.Bold, CornerRadius = 8 };
        if (clicked != null) button.Clicked += async (_, _) => await clicked();
        return button;
    }

    /// <summary>
    /// Outlined button with an optional async click delegate, used for secondary actions.
    /// </summary>
    private static Button PlainButton(string text, Func<Task>? clicked = null)
    {
        var button = new Button { Text = text, BackgroundColor = White, TextColor = AccentDark, BorderColor = BorderColor, BorderWidth = 1, CornerRadius = 8 };
        if (clicked != null) button.Clicked += async (_, _) => await clicked();
        return button;
    }

    /// <summary>
    /// Only shape and border width are set here; StyleFilter assigns the colors when a filter is
    /// applied.
    /// </summary>
    private static Button FilterButton(string text) => new() { Text = text, CornerRadius = 8, BorderWidth = 1 };

    #endregion
}
