using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerO;

public sealed record ViewerSession(string? EViewSessionId, bool? DebugMode);

public sealed record ViewerOptions(bool RememberMachine, bool ShowOffline, bool AutoRefresh);

public sealed record ViewerDiagnostics(string? Error);

/// <summary>What MainPage gets at start: the session, the account's computers, or the error.</summary>
public sealed record ViewerBootstrapResponse(
    ViewerSession? Session,
    ViewerOptions? ViewerOptions,
    ViewerOptions? Settings,
    ViewerDiagnostics? Diagnostics,
    IReadOnlyList<EViewApiPeerDto> Peers);

/// <summary>The eView session the viewer runs under.</summary>
public static class EViewApi
{
    public static string? sessionId { get; internal set; }
}

public static class viewer
{
    public static string? CurrentEViewSessionId { get; set; }
}

/// <summary>
/// A session token: a JWT's expiry is read from its payload; an opaque token has none.
/// </summary>
public sealed record ViewerAccessToken(string Token, DateTime? ExpiresAtUtc)
{
    public static bool TryDecode(string? token, out ViewerAccessToken decoded)
    {
        decoded = null!;
        if (string.IsNullOrWhiteSpace(token))
            return false;
        DateTime? expires = null;
        string[] parts = token.Split('.');
        if (parts.Length == 3)
        {
            try
            {
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                using JsonDocument json = JsonDocument.Parse(Convert.FromBase64String(payload));
                if (json.RootElement.TryGetProperty("exp", out JsonElement exp))
                    expires = DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()).UtcDateTime;
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is InvalidOperationException)
            {
                return false;
            }
            if (expires <= DateTime.UtcNow)
                return false;
        }
        decoded = new ViewerAccessToken(token, expires);
        return true;
    }
}

/// <summary>The viewer's calls to the WebServer, through the one client of EnrollmentContext.</summary>
public static class ViewerApi
{
    /// <summary>
    /// Checks the stored session with the server. Returns the server's base when it is still
    /// valid; a refused session is forgotten and "" returned; an unreachable server keeps it.
    /// </summary>
    public static async Task<string> TryRestoreSessionAsync()
    {
        api client = await EnrollmentContext.ApiCore();
        if (!client.HasSession)
            return "";
        try
        {
            await client.GetMeAsync();
            return client.BaseUrl;
        }
        catch (EViewAuthenticationException)
        {
            ApiSessionService.Clear();
            client.SetDeviceId(PhoneMachineId.Current);
            return "";
        }
        catch (HttpRequestException)
        {
            return "";
        }
    }

    /// <summary>Signs in and stores the session.</summary>
    public static async Task<EViewApiUserDto> LoginAsync(string email, string password)
    {
        api client = await EnrollmentContext.ApiCore();
        string device = PhoneMachineId.Current;
        EViewApiPasswordLoginResponse response = await client.PasswordLoginAsync(email, password, device);
        if (response.Token == null)
            throw new EViewAuthenticationException(response.MfaRequired ? "Two-step sign-in is not available in this app" : "Sign-in failed", 401);
        ApiSessionService.Save(response.Token, device, response.User);
        return response.User;
    }

    /// <summary>Signs out on the server when it can be reached, and always locally.</summary>
    public static async Task LogoutAsync()
    {
        api client = await EnrollmentContext.ApiCore();
        try
        {
            if (client.HasSession)
                await client.LogoutAsync(client.DeviceId);
        }
        catch (Exception ex) when (ex is EViewException || ex is HttpRequestException)
        {
            Debugger.Debug("logout: " + ex.Message);
        }
        ApiSessionService.Clear();
        client.SetDeviceId(PhoneMachineId.Current);
        EViewApi.sessionId = viewer.CurrentEViewSessionId = null;
    }

    /// <summary>The signed-in account's computers and session; empty when signed out.</summary>
    public static async Task<ViewerBootstrapResponse> BootstrapAsync()
    {
        api client = await EnrollmentContext.ApiCore();
        if (!client.HasSession)
            return new ViewerBootstrapResponse(null, null, null, null, Array.Empty<EViewApiPeerDto>());
        try
        {
            EViewApiBootstrapResponse boot = await client.GetBootstrapAsync();
            EViewApi.sessionId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(client.SessionToken)))[..12];
            return new ViewerBootstrapResponse(new ViewerSession(EViewApi.sessionId, null), null, null, null, boot.Peers);
        }
        catch (Exception ex) when (ex is EViewException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            return new ViewerBootstrapResponse(null, null, null, new ViewerDiagnostics(ex.Message), Array.Empty<EViewApiPeerDto>());
        }
    }
}

/// <summary>Machine ids as the editor shows them: trimmed, inner blanks removed.</summary>
public static class ScreenPreview
{
    public static string FormatMachineId(string machineId) => string.Concat((machineId ?? "").Where(c => !char.IsWhiteSpace(c)));
}

public static class P2PAddressUtils
{
    /// <summary>An address a peer can be reached at: IPv4 or IPv6, not loopback, any or multicast.</summary>
    public static bool TryGetDiscoveryRoutableAddress(string text, out System.Net.IPAddress address)
    {
        if (!System.Net.IPAddress.TryParse(text, out address!))
            return false;
        return !System.Net.IPAddress.IsLoopback(address) && !address.Equals(System.Net.IPAddress.Any)
            && !address.Equals(System.Net.IPAddress.IPv6Any) && !address.IsIPv6Multicast
            && !(address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && address.GetAddressBytes()[0] >= 224);
    }
}
