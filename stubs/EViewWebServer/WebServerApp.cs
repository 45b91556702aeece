/*
 * Stand-in for the eView WebServer, which is not available here.
 * ASP.NET Core on 127.0.0.1 with exactly the routes eViewCore's `api` calls, its state kept in
 * memory: accounts and passwords from the command line; login issuing a random token tied to the
 * X-EView-Device header (401 for a missing or wrong token, 409 past the plan's device limit,
 * 403 for what the account may not do); TOTP two-step sign-in computed for real; peers, groups,
 * favourites and settings per account; machine telemetry, activity, system info, access password
 * and preference per machine id and secret; service-action intents granted once; admin lists
 * from its own state; the update manifest and the APK served from a folder, with their SHA-256.
 * Google and Microsoft sign-in are a plain stand-in: the token names an existing account's email.
 * Every account is Basic (unpaid); only a test's own call to SetPlan changes that.
 *
 * Command line:
 *   --port N                          default api.DefaultPort (8101); 0 picks a free port
 *   --user email:password             an account (repeatable)
 *   --admin email                     lets that account read the admin lists (repeatable)
 *   --updates folder                  update files: manifest entries and /Client/eView.apk
 *   --intent token:machineId:Action   a service-action intent (repeatable)
 */
using System.Security.Cryptography;
using System.Text;
using pl.elmetix.eViewCore;

namespace EViewWebServer;

public sealed class Account
{
    public long Id;
    public string Email, Password, ProValidUntil;
    public int Level = EViewUserLevel.Basic;
    public bool ProLifetime, Admin, MfaEnabled;
    public string MfaSecret, PendingMfaSecret;
    public List<string> RecoveryCodes = new();
    public DateTime CreatedAtUtc = DateTime.UtcNow;
    public EViewApiSettingsDto Settings = new();
    public List<EViewApiGroupDto> Groups = new();
    public List<EViewApiPeerDto> Peers = new();
}

public sealed record Session(string Token, Account Account, string DeviceId, DateTime CreatedAtUtc);

public sealed class Machine
{
    public string Id, Secret, Password = "";
    public bool AllowWithoutPrompt;
    public long LastUptime;
    public DateTime FirstSeenUtc = DateTime.UtcNow;
    public DateTime? UpdatedAtUtc;
    public List<EViewApiMachineActivityEventDto> Events = new();
    public bool Online => UpdatedAtUtc > DateTime.UtcNow - WebServerState.OnlineWindow;
}

public sealed class WebServerState
{
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(2);
    public readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Session> Sessions = new();
    public readonly Dictionary<string, Account> MfaChallenges = new();
    public readonly Dictionary<string, Machine> Machines = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, (string MachineId, string Action)> Intents = new();
    public string UpdatesFolder;
    public readonly SemaphoreSlim Gate = new(1, 1);
    private long _nextId = 1;

    public long NextId() => _nextId++;

    /// <summary>The only way to make an account paid: a test's own call.</summary>
    public void SetPlan(string email, int level, string proValidUntil = null, bool lifetime = false)
    {
        Gate.Wait();
        try
        {
            Account a = Accounts[email];
            a.Level = level;
            a.ProValidUntil = proValidUntil;
            a.ProLifetime = lifetime;
        }
        finally
        {
            Gate.Release();
        }
    }
}

/// <summary>RFC 6238 time-based codes (HMAC-SHA1, 30 s, 6 digits) over a Base32 secret.</summary>
public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret()
    {
        byte[] key = RandomNumberGenerator.GetBytes(20);
        var sb = new StringBuilder();
        for (int bit = 0; bit < key.Length * 8; bit += 5)
        {
            int value = 0;
            for (int i = 0; i < 5; i++)
            {
                int b = bit + i;
                value = (value << 1) | (b < key.Length * 8 ? (key[b / 8] >> (7 - b % 8)) & 1 : 0);
            }
            sb.Append(Alphabet[value]);
        }
        return sb.ToString();
    }

    public static string Code(string base32Secret, DateTimeOffset at)
    {
        var key = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in base32Secret.TrimEnd('=').ToUpperInvariant())
        {
            buffer = (buffer << 5) | Alphabet.IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                key.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }
        long counter = at.ToUnixTimeSeconds() / 30;
        byte[] message = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian) Array.Reverse(message);
        byte[] hash = HMACSHA1.HashData(key.ToArray(), message);
        int offset = hash[^1] & 0x0F;
        int binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (binary % 1_000_000).ToString("D6");
    }

    /// <summary>Accepts the code of the current step or the one either side of it.</summary>
    public static bool Verify(string base32Secret, string code) =>
        !string.IsNullOrWhiteSpace(base32Secret) && new[] { -30, 0, 30 }.Any(s => Code(base32Secret, DateTimeOffset.UtcNow.AddSeconds(s)) == code?.Trim());
}

public static class WebServerApp
{
    public static WebApplication Build(string[] args, out WebServerState state)
    {
        var st = state = new WebServerState();
        int port = api.DefaultPort;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string value = args[i + 1];
            switch (args[i])
            {
                case "--port": port = int.Parse(value); break;
                case "--user":
                    string[] up = value.Split(':', 2);
                    st.Accounts[up[0]] = new Account { Id = st.NextId(), Email = up[0], Password = up[1] };
                    break;
                case "--admin": st.Accounts[value].Admin = true; break;
                case "--updates": st.UpdatesFolder = value; break;
                case "--intent":
                    string[] it = value.Split(':', 3);
                    st.Intents[it[0]] = (it[1], it[2]);
                    break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }

        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        WebApplication app = builder.Build();
        MapRoutes(app, st);
        return app;
    }

    private static IResult Fail(int status, string code, string message, int deviceLimit = 0, int activeDevices = 0) =>
        Results.Json(new EViewApiErrorResponse { Ok = false, Code = code, Error = message, DeviceLimit = deviceLimit, ActiveDevices = activeDevices }, statusCode: status);

    private static string Header(HttpContext ctx) => ctx.Request.Headers[api.DeviceHeaderName].ToString();

    /// <summary>The session of the bearer token, when it was issued to the device in the header.</summary>
    private static Session Authenticate(HttpContext ctx, WebServerState st)
    {
        string auth = ctx.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        return st.Sessions.TryGetValue(auth.Substring(7), out Session s) && s.DeviceId == Header(ctx) ? s : null;
    }

    private static int DeviceLimit(int level) => level switch
    {
        EViewUserLevel.Pro => EViewUserLevel.ProAccountDeviceLimit,
        EViewUserLevel.Advanced => EViewUserLevel.AdvancedAccountDeviceLimit,
        _ => EViewUserLevel.BasicAccountDeviceLimit
    };

    private static int SavedComputerLimit(int level) => level switch
    {
        EViewUserLevel.Pro => EViewUserLevel.ProSavedComputerLimit,
        EViewUserLevel.Advanced => int.MaxValue,
        _ => EViewUserLevel.BasicSavedComputerLimit
    };

    private static EViewApiUserDto UserDto(Account a) => new()
    {
        Id = a.Id, Email = a.Email, DisplayName = a.Email, Level = a.Level,
        ProValidUntil = a.ProValidUntil, ProLifetime = a.ProLifetime, HasPassword = !string.IsNullOrEmpty(a.Password)
    };

    /// <summary>Starts a session for the device, unless the account already uses all the devices its plan allows.</summary>
    private static IResult SignIn(WebServerState st, Account a, string deviceId, Func<string, EViewApiUserDto, object> response)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return Fail(400, "DeviceRequired", "Device ID is required");
        var devices = st.Sessions.Values.Where(s => s.Account == a).Select(s => s.DeviceId).Distinct().ToList();
        int limit = DeviceLimit(a.Level);
        if (!devices.Contains(deviceId) && devices.Count >= limit)
            return Fail(409, "DeviceLimit", $"Device limit reached ({devices.Count}/{limit})", limit, devices.Count);
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        st.Sessions[token] = new Session(token, a, deviceId, DateTime.UtcNow);
        return Results.Json(response(token, UserDto(a)));
    }

    private static EViewApiPeerDto WithState(WebServerState st, EViewApiPeerDto p)
    {
        if (st.Machines.TryGetValue(p.MachineId ?? "", out Machine m))
        {
            p.HasMachineState = true;
            p.Online = m.Online;
            p.FirstSeenUtc = m.FirstSeenUtc;
            p.LastSeenUtc = m.UpdatedAtUtc;
        }
        else
        {
            p.HasMachineState = false;
            p.Online = false;
        }
        return p;
    }

    private static EViewApiGroupDto EnsureGroup(WebServerState st, Account a, string name)
    {
        EViewApiGroupDto g = a.Groups.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (g == null)
        {
            g = new EViewApiGroupDto { Id = st.NextId(), Name = name, Kind = EViewGroupKind.Peers };
            a.Groups.Add(g);
        }
        return g;
    }

    /// <summary>Finds the machine; the first call for an id registers it with its secret.</summary>
    private static IResult Machine(WebServerState st, string id, string secret, out Machine m)
    {
        m = null;
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(secret)) return Fail(400, "MachineRequired", "Machine ID and secret are required");
        if (!st.Machines.TryGetValue(id, out m))
            st.Machines[id] = m = new Machine { Id = id, Secret = secret };
        return m.Secret == secret ? null : Fail(403, "MachineSecret", "Wrong machine secret");
    }

    private static void MapRoutes(WebApplication app, WebServerState st)
    {
        const string P = "/" + api.ApiPrefix;

        // Every handler runs under the state's lock.
        RouteGroupBuilder r = app.MapGroup("");
        r.AddEndpointFilter(async (ctx, next) =>
        {
            await st.Gate.WaitAsync();
            try { return await next(ctx); }
            finally { st.Gate.Release(); }
        });

        r.MapGet(P + "/health", () => new EViewApiHealthResponse { Ok = true, Service = "eView.WebServer", Version = "stand-in", Utc = DateTime.UtcNow });

        // Sign-in
        r.MapPost(P + "/auth/login", (HttpContext ctx, EViewApiPasswordLoginRequest req) =>
        {
            if (string.IsNullOrWhiteSpace(req?.Email) || string.IsNullOrEmpty(req.Password)) return Fail(400, "CredentialsRequired", "Email and password are required");
            if (!st.Accounts.TryGetValue(req.Email.Trim(), out Account a) || a.Password != req.Password) return Fail(401, "InvalidCredentials", "Invalid email or password");
            if (a.MfaEnabled)
            {
                string challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                st.MfaChallenges[challenge] = a;
                return Results.Json(new EViewApiPasswordLoginResponse { Ok = true, MfaRequired = true, ChallengeId = challenge });
            }
            return SignIn(st, a, req.DeviceId ?? Header(ctx), (t, u) => new EViewApiPasswordLoginResponse { Ok = true, Token = t, User = u });
        });
        r.MapPost(P + "/auth/google", (HttpContext ctx, EViewApiGoogleLoginRequest req) =>
            st.Accounts.TryGetValue(req?.IdToken ?? "", out Account a)
                ? SignIn(st, a, req.DeviceId ?? Header(ctx), (t, u) => new EViewApiGoogleLoginResponse { Ok = true, Token = t, User = u })
                : Fail(401, "InvalidGoogleToken", "Google token names no account"));
        r.MapPost(P + "/auth/microsoft", (HttpContext ctx, EViewApiMicrosoftLoginRequest req) =>
            st.Accounts.TryGetValue(req?.AccessToken ?? "", out Account a)
                ? SignIn(st, a, req.DeviceId ?? Header(ctx), (t, u) => new EViewApiMicrosoftLoginResponse { Ok = true, Token = t, User = u })
                : Fail(401, "InvalidMicrosoftToken", "Microsoft token names no account"));
        r.MapPost(P + "/auth/mfa/login", (HttpContext ctx, EViewApiMfaLoginRequest req) =>
        {
            if (!st.MfaChallenges.TryGetValue(req?.ChallengeId ?? "", out Account a)) return Fail(401, "InvalidChallenge", "Unknown or used challenge");
            bool recovery = a.RecoveryCodes.Remove(req.Code?.Trim() ?? "");
            if (!recovery && !Totp.Verify(a.MfaSecret, req.Code)) return Fail(401, "InvalidCode", "Invalid code");
            st.MfaChallenges.Remove(req.ChallengeId);
            return SignIn(st, a, req.DeviceId ?? Header(ctx), (t, u) => new EViewApiMfaLoginResponse { Ok = true, Token = t, User = u });
        });

        // Signed-in routes
        RouteGroupBuilder s = r.MapGroup(P);
        s.AddEndpointFilter(async (ctx, next) =>
            Authenticate(ctx.HttpContext, st) == null ? Fail(401, "Unauthorized", "Missing or invalid session") : await next(ctx));
        Account Me(HttpContext ctx) => Authenticate(ctx, st).Account;

        s.MapPost("/auth/logout", (HttpContext ctx, EViewApiLogoutRequest req) =>
        {
            Session me = Authenticate(ctx, st);
            string device = string.IsNullOrWhiteSpace(req?.DeviceId) ? me.DeviceId : req.DeviceId;
            foreach (Session x in st.Sessions.Values.Where(x => x.Account == me.Account && x.DeviceId == device).ToList())
                st.Sessions.Remove(x.Token);
            return new EViewApiOkResponse { Ok = true };
        });
        s.MapPost("/auth/mfa/setup", (HttpContext ctx) =>
        {
            Account a = Me(ctx);
            a.PendingMfaSecret = Totp.NewSecret();
            return new EViewApiMfaSetupStartResponse
            {
                Ok = true, Secret = a.PendingMfaSecret,
                OtpAuthUri = $"otpauth://totp/eView:{Uri.EscapeDataString(a.Email)}?secret={a.PendingMfaSecret}&issuer=eView"
            };
        });
        s.MapPost("/auth/mfa/setup/confirm", (HttpContext ctx, EViewApiMfaSetupConfirmRequest req) =>
        {
            Account a = Me(ctx);
            if (a.PendingMfaSecret == null) return Fail(400, "NoMfaSetup", "Start the setup first");
            if (!Totp.Verify(a.PendingMfaSecret, req?.Code)) return Fail(400, "InvalidCode", "Invalid code");
            a.MfaSecret = a.PendingMfaSecret;
            a.PendingMfaSecret = null;
            a.MfaEnabled = true;
            a.RecoveryCodes = Enumerable.Range(0, 8).Select(_ => Convert.ToHexString(RandomNumberGenerator.GetBytes(5))).ToList();
            return Results.Json(new EViewApiMfaSetupConfirmResponse { Ok = true, Enabled = true, RecoveryCodes = a.RecoveryCodes.ToList() });
        });
        s.MapGet("/auth/mfa/status", (HttpContext ctx) => new EViewApiMfaStatusResponse { Ok = true, Enabled = Me(ctx).MfaEnabled });
        s.MapPost("/auth/mfa/disable", (HttpContext ctx) =>
        {
            Account a = Me(ctx);
            a.MfaEnabled = false;
            a.MfaSecret = null;
            a.RecoveryCodes.Clear();
            return new EViewApiMfaStatusResponse { Ok = true, Enabled = false };
        });
        s.MapGet("/me", (HttpContext ctx) => new EViewApiMeResponse { Ok = true, User = UserDto(Me(ctx)) });
        s.MapGet("/account/devices", (HttpContext ctx) =>
        {
            Session me = Authenticate(ctx, st);
            return new EViewApiAccountDevicesResponse
            {
                Ok = true, DeviceLimit = DeviceLimit(me.Account.Level),
                Devices = st.Sessions.Values.Where(x => x.Account == me.Account).GroupBy(x => x.DeviceId)
                    .Select(g => new EViewApiAccountDeviceDto { DeviceId = g.Key, CreatedAtUtc = g.Min(x => x.CreatedAtUtc), Current = g.Key == me.DeviceId }).ToList()
            };
        });
        s.MapGet("/bootstrap", (HttpContext ctx) =>
        {
            Account a = Me(ctx);
            List<EViewApiPeerDto> peers = a.Peers.Select(p => WithState(st, p)).ToList();
            return new EViewApiBootstrapResponse
            {
                Ok = true, Groups = a.Groups.ToList(), Peers = peers, Settings = a.Settings,
                MachineStates = peers.Where(p => p.HasMachineState).Select(p => st.Machines[p.MachineId])
                    .Select(m => new EViewApiMachineStateDto { MachineId = m.Id, FirstSeenUtc = m.FirstSeenUtc, LastSeenUtc = m.UpdatedAtUtc, Online = m.Online }).ToList()
            };
        });
        s.MapGet("/settings", (HttpContext ctx) => new EViewApiSettingsResponse { Ok = true, Settings = Me(ctx).Settings });
        s.MapPut("/settings", (HttpContext ctx, EViewApiSettingsUpdateRequest req) =>
        {
            EViewApiSettingsDto d = Me(ctx).Settings;
            if (req.LangSpecified) d.Lang = req.Lang;
            if (req.MachinePasswordSpecified) d.MachinePasswordSet = !string.IsNullOrEmpty(req.MachinePassword);
            if (req.AllowBetaUpdatesSpecified) d.AllowBetaUpdates = req.AllowBetaUpdates;
            if (req.SessionTimeoutEnabledSpecified) d.SessionTimeoutEnabled = req.SessionTimeoutEnabled;
            if (req.SessionTimeoutMinutesSpecified)
            {
                if (req.SessionTimeoutMinutes < EViewSessionTimeout.MinMinutes || req.SessionTimeoutMinutes > EViewSessionTimeout.MaxMinutes)
                    return Fail(400, "SessionTimeoutRange", "Session timeout out of range");
                d.SessionTimeoutMinutes = req.SessionTimeoutMinutes;
            }
            if (req.DefaultStreamQualityProfileIdSpecified) d.DefaultStreamQualityProfileId = req.DefaultStreamQualityProfileId;
            if (req.ClipboardOptionsSpecified) d.ClipboardOptions = req.ClipboardOptions & EViewClipboardOptions.Mask;
            if (req.AutoPauseMediaSpecified) d.AutoPauseMedia = req.AutoPauseMedia;
            if (req.ShowRemoteCursorSpecified) d.ShowRemoteCursor = req.ShowRemoteCursor;
            if (req.ThemeModeSpecified) d.ThemeMode = req.ThemeMode;
            if (req.SmartFramesEnabledSpecified) d.SmartFramesEnabled = req.SmartFramesEnabled;
            if (req.SmartFramesRequestFullOnDependencyLossSpecified) d.SmartFramesRequestFullOnDependencyLoss = req.SmartFramesRequestFullOnDependencyLoss;
            if (req.SmartFramesIgnoreRightClickSpecified) d.SmartFramesIgnoreRightClick = req.SmartFramesIgnoreRightClick;
            return Results.Json(new EViewApiSettingsResponse { Ok = true, Settings = d });
        });

        // Saved devices and categories
        s.MapGet("/devices/groups", (HttpContext ctx) => new EViewApiGroupsResponse { Ok = true, Groups = Me(ctx).Groups.ToList() });
        s.MapPost("/devices/groups/ensure", (HttpContext ctx, EViewApiEnsureGroupRequest req) =>
            string.IsNullOrWhiteSpace(req?.Name)
                ? Fail(400, "GroupNameRequired", "Category name is required")
                : Results.Json(new EViewApiGroupResponse { Ok = true, Group = EnsureGroup(st, Me(ctx), req.Name.Trim()) }));
        s.MapPost("/peers", (HttpContext ctx, EViewApiPeerUpsertRequest req) =>
        {
            Account a = Me(ctx);
            if (string.IsNullOrWhiteSpace(req?.MachineId)) return Fail(400, "MachineIdRequired", "Machine ID is required");
            EViewApiPeerDto p;
            if (req.PeerId == 0)
            {
                if (a.Peers.Count >= SavedComputerLimit(a.Level)) return Fail(403, "SavedComputerLimit", "Saved computer limit reached for your plan");
                p = new EViewApiPeerDto { Id = st.NextId() };
                a.Peers.Add(p);
            }
            else if ((p = a.Peers.FirstOrDefault(x => x.Id == req.PeerId)) == null)
            {
                return Fail(404, "PeerNotFound", "No such saved device");
            }
            p.MachineId = req.MachineId.Trim();
            p.UserMachine = req.UserMachine;
            p.OwnName = req.OwnName;
            p.Merge = req.Merge;
            // An edit without a password keeps the stored one.
            if (req.PeerId == 0 || !string.IsNullOrEmpty(req.AccessPassword))
                p.AccessPassword = req.AccessPassword;
            p.Description = req.Description;
            EViewApiGroupDto g = !string.IsNullOrWhiteSpace(req.GroupName) ? EnsureGroup(st, a, req.GroupName.Trim()) : a.Groups.FirstOrDefault(x => x.Id == req.GroupId);
            p.GroupId = g?.Id ?? 0;
            p.GroupName = g?.Name ?? "";
            return Results.Json(new EViewApiPeerResponse { Ok = true, Peer = WithState(st, p) });
        });
        s.MapPost("/peers/{id}/delete", (HttpContext ctx, double id, EViewApiPeerDeleteRequest req) =>
        {
            Account a = Me(ctx);
            EViewApiPeerDto p = a.Peers.FirstOrDefault(x => x.Id == id && string.Equals(x.MachineId, req?.MachineId, StringComparison.OrdinalIgnoreCase));
            return new EViewApiDeletePeerResponse { Ok = true, Deleted = p != null && a.Peers.Remove(p) };
        });
        s.MapPost("/peers/{id}/favorite", (HttpContext ctx, double id, EViewApiPeerFavoriteRequest req) =>
        {
            EViewApiPeerDto p = Me(ctx).Peers.FirstOrDefault(x => x.Id == id);
            if (p != null) p.Fav = req.Fav;
            return new EViewApiPeerFavoriteResponse { Ok = true, Saved = p != null, PeerId = id, Fav = p?.Fav ?? 0 };
        });

        // Admin console
        s.MapGet("/admin/machines", (HttpContext ctx) =>
        {
            if (!Me(ctx).Admin) return Fail(403, "AdminOnly", "Administrators only");
            var list = st.Machines.Values.Select(m => new EViewApiAdminMachineDto
            {
                MachineId = m.Id, FirstSeenUtc = m.FirstSeenUtc, LastSeenUtc = m.UpdatedAtUtc ?? m.FirstSeenUtc, Online = m.Online
            }).ToList();
            return Results.Json(new EViewApiAdminMachinesResponse { Ok = true, Total = list.Count, Online = list.Count(m => m.Online), Offline = list.Count(m => !m.Online), Machines = list });
        });
        s.MapGet("/admin/users", (HttpContext ctx) =>
        {
            if (!Me(ctx).Admin) return Fail(403, "AdminOnly", "Administrators only");
            var list = st.Accounts.Values.Select(a => new EViewApiAdminUserDto { Id = a.Id, Email = a.Email, Level = a.Level, CreatedAtUtc = a.CreatedAtUtc, UpdatedAtUtc = a.CreatedAtUtc }).ToList();
            return Results.Json(new EViewApiAdminUsersResponse { Ok = true, Total = list.Count, Users = list });
        });

        // Updates
        s.MapGet("/updates/{app}/{buildType}/{platform}", (string app, string buildType, string platform) =>
        {
            int type = buildType == "dev" ? 0 : 1;
            List<FileInfo> files = st.UpdatesFolder != null && Directory.Exists(st.UpdatesFolder)
                ? new DirectoryInfo(st.UpdatesFolder).GetFiles().OrderBy(f => f.Name).ToList()
                : new List<FileInfo>();
            var dtos = files.Select((f, i) => new EViewApiUpdateFileDto
            {
                Id = i + 1, UpdateType = type, AppKind = app, FileName = f.Name, SizeBytes = f.Length,
                Version = f.LastWriteTimeUtc.ToString("yyyy.MM.dd.HHmm"), Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f.FullName)))
            }).ToList();
            return new EViewApiUpdateManifestResponse
            {
                Ok = true, UpdateType = type, Platform = platform, NormalVersion = dtos.FirstOrDefault()?.Version ?? "",
                ServerUtc = DateTime.UtcNow, GenerationUtc = DateTime.UtcNow, Files = dtos
            };
        });
        r.MapGet("/Client/eView.apk", () =>
        {
            string path = st.UpdatesFolder == null ? null : Path.Combine(st.UpdatesFolder, "eView.apk");
            return path != null && File.Exists(path)
                ? Results.File(File.ReadAllBytes(path), "application/vnd.android.package-archive")
                : Results.Content("<html><body>Not found</body></html>", "text/html", statusCode: 404);
        });

        // Machine endpoints: the machine id and secret travel in the body
        r.MapPost(P + "/machines/telemetry", (EViewApiMachineActivityRequest req) =>
        {
            IResult refused = Machine(st, req?.MachineId, req?.MachineSecret, out Machine m);
            if (refused != null) return refused;
            m.LastUptime = req.UptimeSeconds;
            m.UpdatedAtUtc = DateTime.UtcNow;
            m.Events.Add(new EViewApiMachineActivityEventDto { Id = st.NextId(), EventType = req.EventType, UptimeSeconds = req.UptimeSeconds, CreatedAtUtc = DateTime.UtcNow });
            return Results.Json(new EViewApiMachineTelemetryWriteResponse { Ok = true, StaticStored = false });
        });
        r.MapPost(P + "/machines/access-password", (EViewApiMachineAccessPasswordRequest req) =>
        {
            IResult refused = Machine(st, req?.MachineId, req?.MachineSecret, out Machine m);
            if (refused != null) return refused;
            if (req.Rotate || m.Password.Length == 0)
                m.Password = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
            return Results.Json(new EViewApiMachineAccessPasswordResponse { Ok = true, Code = "OK", Error = "", Password = m.Password });
        });
        r.MapPost(P + "/machines/access-password/set", (EViewApiMachineAccessPasswordRequest req) =>
        {
            IResult refused = Machine(st, req?.MachineId, req?.MachineSecret, out Machine m);
            if (refused != null) return refused;
            if (string.IsNullOrWhiteSpace(req.Password)) return Fail(400, "PasswordRequired", "Password is required");
            m.Password = req.Password;
            return Results.Json(new EViewApiMachineAccessPasswordResponse { Ok = true, Code = "OK", Error = "", Password = m.Password });
        });
        r.MapPost(P + "/machines/access-preference", (EViewApiMachineAccessPreferenceRequest req) =>
        {
            IResult refused = Machine(st, req?.MachineId, req?.MachineSecret, out Machine m);
            return refused ?? Results.Json(new EViewApiMachineAccessPreferenceResponse { Ok = true, Code = "OK", Error = "", AllowWithoutPrompt = m.AllowWithoutPrompt });
        });
        r.MapPost(P + "/machines/access-preference/save", (EViewApiMachineAccessPreferenceRequest req) =>
        {
            IResult refused = Machine(st, req?.MachineId, req?.MachineSecret, out Machine m);
            if (refused != null) return refused;
            if (req.AllowWithoutPrompt == null) return Fail(400, "PreferenceRequired", "AllowWithoutPrompt is required");
            m.AllowWithoutPrompt = req.AllowWithoutPrompt.Value;
            return Results.Json(new EViewApiMachineAccessPreferenceResponse { Ok = true, Code = "OK", Error = "", AllowWithoutPrompt = m.AllowWithoutPrompt });
        });
        r.MapGet(P + "/monitor/systeminfo/{machineId}", (string machineId) =>
            st.Machines.TryGetValue(machineId, out Machine m)
                ? new EViewApiMachineSystemResponse
                {
                    Ok = true, Found = true,
                    System = new EViewApiMachineSystemDto { MachineId = m.Id, LastUptimeSeconds = m.LastUptime, StartupUpdatedAtUtc = m.Events.FirstOrDefault()?.CreatedAtUtc, ActivityUpdatedAtUtc = m.UpdatedAtUtc }
                }
                : new EViewApiMachineSystemResponse { Ok = true, Found = false });
        r.MapGet(P + "/monitor/activity/{machineId}", (string machineId) =>
            st.Machines.TryGetValue(machineId, out Machine m)
                ? new EViewApiMachineActivityResponse { Ok = true, Found = true, LastUptimeSeconds = m.LastUptime, UpdatedAtUtc = m.UpdatedAtUtc, Events = m.Events.ToList() }
                : new EViewApiMachineActivityResponse { Ok = true, Found = false });
        r.MapPost(P + "/service-actions/consume", (EViewApiServiceActionConsumeRequest req) =>
        {
            bool granted = st.Intents.TryGetValue(req?.Token ?? "", out var intent)
                && string.Equals(intent.MachineId, req.MachineId, StringComparison.OrdinalIgnoreCase)
                && intent.Action == req.Action
                && st.Intents.Remove(req.Token);
            Enum.TryParse(req?.Action, out SvcInteractiveProcessAction action);
            return new EViewApiServiceActionConsumeResponse { Ok = true, Granted = granted, MachineId = req?.MachineId, Action = (int)action };
        });
    }
}
