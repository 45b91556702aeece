/*
 * Immutable records holding a user's session details with expiry, and token credentials tied to a
 * device.
 */
namespace pl.elmetix.MyDeskViewerO;

internal sealed record ApiSessionInfo(long UserId, string Email, string DisplayName, DateTime ExpiresAtUtc, bool Offline, bool MfaSetupSuggested = false)
{
}

internal sealed record ControlSessionCredentials(string Token, string DeviceId, long UserId)
{
}
