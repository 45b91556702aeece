/*
 * Keeps one signed-in API session in MAUI Preferences and rebuilds it as
 * ControlSessionCredentials. Save writes the token, a presence flag, the device id the session is
 * bound to and the user metadata. TryGetCredentials reports a session only when the flag is set
 * and the token is not blank, then takes the stored device id ahead of PhoneMachineId.Current.
 * Clear removes the token, the flag and every metadata key.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerO;

internal static class ApiSessionService
{
    private const string LogPrefix = "ApiSessionService.cs";

    private const string TokenKey = "MyDeskViewerO.Api.SessionToken";

    /// <summary>
    /// Boolean flag that must be true, together with a non-blank token, for TryGetCredentials to
    /// succeed; RemoveSessionToken clears it along with the token.
    /// </summary>
    private const string SessionPresentKey = "MyDeskViewerO.Api.SessionPresent";

    private const string SessionDeviceIdKey = "MyDeskViewerO.Api.SessionDeviceId";

    /// <summary>
    /// The user id is written under this key and AndroidUserIdKey with the same value; reads try
    /// this key first, then AndroidUserIdKey, then 0.
    /// </summary>
    private const string UserIdKey = "MyDeskViewer.Auth.UserId";

    private const string AndroidUserIdKey = "MyDeskViewerO.Auth.UserId";

    private const string EmailKey = "MyDeskViewer.Auth.Email";

    private const string DisplayNameKey = "MyDeskViewer.Auth.DisplayName";

    /// <summary>
    /// Holds the expiry as a long tick count, not as a DateTime.
    /// </summary>
    private const string ExpiresAtKey = "MyDeskViewerO.Api.ExpiresAtUtc";

    /// <summary>The stored session token, or "" when signed out.</summary>
    internal static string StoredToken => Preferences.Default.Get(TokenKey, "");

    /// <summary>Stores a signed-in session: token, the device it is bound to, and the user.</summary>
    internal static void Save(string token, string deviceId, EViewApiUserDto user)
    {
        Preferences.Default.Set(TokenKey, token);
        Preferences.Default.Set(SessionPresentKey, true);
        SaveSessionDeviceId(deviceId);
        // Uses the token's own ExpiresAtUtc when the token decodes and carries one; otherwise the
        // session expires 30 days after saving.
        DateTime expires = ViewerAccessToken.TryDecode(token, out ViewerAccessToken decoded) && decoded.ExpiresAtUtc.HasValue
            ? decoded.ExpiresAtUtc.Value
            : DateTime.UtcNow.AddDays(30);
        // A null user is saved as id 0 with an empty email and display name.
        SaveMetadata(user?.Id ?? 0, user?.Email ?? "", user?.DisplayName, expires);
    }

    /// <summary>The stored session, when one is present.</summary>
    internal static bool TryGetCredentials(out ControlSessionCredentials credentials)
    {
        // Callers get null credentials whenever the method returns false.
        credentials = null!;
        string token = StoredToken;
        if (!Preferences.Default.Get(SessionPresentKey, false) || string.IsNullOrWhiteSpace(token))
            return false;
        // Device ids are tried in order: the stored session device, then the phone's current id.
        // Blanks and trimmed duplicates are dropped, so a stored " abc " and a current "abc" give
        // the single entry "abc", and devices[0] is the one used.
        var devices = new List<string>();
        AddDeviceCandidate(devices, Preferences.Default.Get(SessionDeviceIdKey, ""));
        AddDeviceCandidate(devices, PhoneMachineId.Current);
        // The inner Get supplies the fallback, so a missing UserIdKey falls through to
        // AndroidUserIdKey and then 0.
        long userId = Preferences.Default.Get(UserIdKey, Preferences.Default.Get(AndroidUserIdKey, 0L));
        credentials = new ControlSessionCredentials(token, devices[0], userId);
        return true;
    }

    internal static void Clear() => ClearLocalSession();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SaveSessionDeviceId(string deviceId)
    {
        Preferences.Default.Set(SessionDeviceIdKey, deviceId ?? "");
    }

    /// <summary>Keeps non-blank, trimmed, distinct device ids in the order given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AddDeviceCandidate(List<string> target, string value)
    {
        // The check runs on the trimmed value with List.Contains, which compares strings with
        // case.
        if (!string.IsNullOrWhiteSpace(value) && !target.Contains(value.Trim()))
            target.Add(value.Trim());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SaveMetadata(long userId, string email, string? displayName, DateTime expiresAtUtc)
    {
        Preferences.Default.Set(UserIdKey, userId);
        Preferences.Default.Set(AndroidUserIdKey, userId);
        Preferences.Default.Set(EmailKey, email ?? "");
        Preferences.Default.Set(DisplayNameKey, displayName ?? "");
        // Ticks keep the expiry as one long value in Preferences.
        Preferences.Default.Set(ExpiresAtKey, expiresAtUtc.Ticks);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RemoveSessionToken()
    {
        Preferences.Default.Remove(TokenKey);
        Preferences.Default.Remove(SessionPresentKey);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ClearLocalSession()
    {
        // Token and flag go first; the loop then removes the device and user keys.
        RemoveSessionToken();
        foreach (string key in new[] { SessionDeviceIdKey, UserIdKey, AndroidUserIdKey, EmailKey, DisplayNameKey, ExpiresAtKey })
            Preferences.Default.Remove(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static ApiSessionService()
    {
    }
}
