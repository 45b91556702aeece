using System.Runtime.CompilerServices;
using System.Text.Json;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerO;

internal static class ApiSessionService
{
    private const string LogPrefix = "ApiSessionService.cs";

    /// <summary>
    /// These strings are persisted storage keys. Renaming one leaves values already saved under the
    /// old name unread.
    /// </summary>
    private const string TokenKey = "MyDeskViewerO.Api.SessionToken";

    private const string SessionPresentKey = "MyDeskViewerO.Api.SessionPresent";

    private const string SessionDeviceIdKey = "MyDeskViewerO.Api.SessionDeviceId";

    /// <summary>
    /// UserIdKey, EmailKey and DisplayNameKey use the MyDeskViewer prefix, while the other keys use
    /// MyDeskViewerO.
    /// </summary>
    private const string UserIdKey = "MyDeskViewer.Auth.UserId";

    /// <summary>
    /// This key differs from UserIdKey only in its prefix, so the two store separate values.
    /// </summary>
    private const string AndroidUserIdKey = "MyDeskViewerO.Auth.UserId";

    private const string EmailKey = "MyDeskViewer.Auth.Email";

    private const string DisplayNameKey = "MyDeskViewer.Auth.DisplayName";

    private const string ExpiresAtKey = "MyDeskViewerO.Api.ExpiresAtUtc";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SaveSessionDeviceId(string deviceId)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AddDeviceCandidate(List<string> target, string value)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SaveMetadata(long userId, string email, string? displayName, DateTime expiresAtUtc)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RemoveSessionToken()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ClearLocalSession()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static ApiSessionService()
    {
    }
}
