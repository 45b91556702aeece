using System;
using System.Collections.Generic;

namespace pl.elmetix.eViewCore
{
    /// <summary>Marks a call that sends no body.</summary>
    public sealed class NoApiRequestBody
    {
        /// <summary>
        /// The private constructor means no instance can ever be made, so the type only works as a
        /// marker.
        /// </summary>
        private NoApiRequestBody() { }
    }

    public sealed record EViewApiPasswordLoginRequest(string Email, string Password, string DeviceId);

    public sealed record EViewApiGoogleLoginRequest(string IdToken, string DeviceId);

    public sealed record EViewApiMicrosoftLoginRequest(string AccessToken, string DeviceId);

    public sealed record EViewApiMfaLoginRequest(string ChallengeId, string Code, string DeviceId);

    public sealed record EViewApiLogoutRequest(string DeviceId);

    public sealed record EViewApiMfaSetupConfirmRequest(string Code);

    /// <summary>
    /// With two-step sign-in on, the password step gives no Token: MfaRequired and ChallengeId
    /// lead to MfaLoginAsync.
    /// </summary>
    public sealed class EViewApiPasswordLoginResponse
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Null when MfaRequired is set; the token then comes from the MFA login response.
        /// </summary>
        public string? Token { get; set; }
        public EViewApiUserDto? User { get; set; }
        public bool MfaRequired { get; set; }
        public string? ChallengeId { get; set; }
    }

    public sealed class EViewApiGoogleLoginResponse
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Token and User are nullable, so callers check them before use.
        /// </summary>
        public string? Token { get; set; }
        public EViewApiUserDto? User { get; set; }
    }

    public sealed class EViewApiMicrosoftLoginResponse
    {
        public bool Ok { get; set; }
        public string? Token { get; set; }
        public EViewApiUserDto? User { get; set; }
    }

    public sealed class EViewApiMfaLoginResponse
    {
        public bool Ok { get; set; }
        public string? Token { get; set; }
        public EViewApiUserDto? User { get; set; }
    }

    public sealed class EViewApiMfaSetupStartResponse
    {
        public bool Ok { get; set; }
        /// <summary>Base32 TOTP secret.</summary>
        public string Secret { get; set; } = "";
        /// <summary>
        /// Defaults to an empty string rather than null when the field is absent.
        /// </summary>
        public string OtpAuthUri { get; set; } = "";
    }

    public sealed class EViewApiMfaStatusResponse
    {
        public bool Ok { get; set; }
        public bool Enabled { get; set; }
    }

    public sealed class EViewApiAccountDevicesResponse
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Stays 0 when the response does not carry a limit.
        /// </summary>
        public int DeviceLimit { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is never null unless a null is assigned.
        /// </summary>
        public List<EViewApiAccountDeviceDto> Devices { get; set; } = new();
    }

    public sealed class EViewApiAccountDeviceDto
    {
        public string DeviceId { get; set; } = "";
        /// <summary>
        /// Stays DateTime.MinValue when the field is absent.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; }
        public bool Current { get; set; }
    }

    public sealed class EViewApiGroupsResponse
    {
        public bool Ok { get; set; }
        public List<EViewApiGroupDto> Groups { get; set; } = new();
    }
}
