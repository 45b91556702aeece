/*
 * Defines the request and response shapes exchanged with the eView API for accounts, sessions, MFA
 * setup confirmation, the current user and bootstrap data, plus integer codes for user levels,
 * session modes and per-tier limits. Most response types pair an Ok flag with their payload, and
 * user details travel inside them as EViewApiUserDto. That DTO derives its read-only plan
 * properties from Level and from resolved members of the same partial class. EViewUserLevel also
 * holds a lazily resolved time zone for Pro billing.
 */
using System;
using System.Collections.Generic;

namespace pl.elmetix.eViewCore
{
    public sealed class EViewApiMfaSetupConfirmResponse
    {
        public bool Ok { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Nullable, so a confirmation response may carry no recovery codes at all.
        /// </summary>
        public List<string>? RecoveryCodes { get; set; }
    }

    public sealed class EViewApiAccountUpsertRequest
    {
        public string GoogleSubject { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? DisplayName { get; set; }
    }

    public sealed class EViewApiAccountUpsertResponse
    {
        public bool Ok { get; set; }
        public long UserId { get; set; }
    }

    public sealed class EViewApiSessionCreateRequest
    {
        public long UserId { get; set; }
        /// <summary>
        /// Defaults to an empty array rather than null, so a request built without setting it
        /// carries zero bytes.
        /// </summary>
        public byte[] TokenHash { get; set; } = Array.Empty<byte>();
        public string? DeviceId { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
    }

    public sealed class EViewApiSessionValidateRequest
    {
        public string Email { get; set; } = string.Empty;
        public long StoredUserId { get; set; }
    }

    public sealed class EViewApiSessionResponse
    {
        public bool Ok { get; set; }
        public EViewApiUserDto? User { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
    }

    public sealed class EViewApiMeResponse
    {
        public bool Ok { get; set; }
        public EViewApiUserDto? User { get; set; }
    }

    // Levels
    public static partial class EViewUserLevel
    {
        // users.user_level
        public const int Basic = 0;
        /// <summary>
        /// These are stored codes, not ranks: TestBasic (2) lies numerically between Pro (1) and
        /// Advanced (3), so an ordering comparison such as Level &gt;= Pro would also match
        /// TestBasic.
        /// </summary>
        public const int Pro = 1;
        public const int TestBasic = 2;
        public const int Advanced = 3;

        // users.user_mode
        public const int SingleSession = 0;
        /// <summary>
        /// Mode codes reuse the numbers 0 to 2 from the level group but belong to a separate
        /// column.
        /// </summary>
        public const int MultipleSessions = 1;
        public const int TestSingleSession = 2;

        /// <summary>
        /// Limits are defined for Basic, Pro and Advanced only; the test codes have no limit
        /// constants of their own.
        /// </summary>
        public const int BasicAccountDeviceLimit = 1;
        public const int ProAccountDeviceLimit = 2;
        public const int AdvancedAccountDeviceLimit = 5;

        public const int BasicRemoteSessionLimit = 1;
        public const int ProRemoteSessionLimit = 2;
        public const int AdvancedRemoteSessionLimit = 5;

        /// <summary>
        /// Only Basic and Pro have saved-computer limits among these constants.
        /// </summary>
        public const int BasicSavedComputerLimit = 10;
        public const int ProSavedComputerLimit = 20;

        public const int BasicFileTransferConcurrentLimit = 1;
        public const int ProFileTransferConcurrentLimit = 2;
        public const int AdvancedFileTransferConcurrentLimit = 5;

        /// <summary>
        /// Built once on first access to Value and cached by Lazy. The IANA id is tried first and
        /// then the Windows id, so the same zone resolves on either kind of host.
        /// </summary>
        private static readonly Lazy<TimeZoneInfo> ProBillingTimeZone = new(() =>
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw");
            }
            catch
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById("Central European Standard Time");
                }
                catch
                {
                    // If neither id is found, billing dates follow the machine's local zone, which
                    // may not match the zone above.
                    return TimeZoneInfo.Local;
                }
            }
        });
    }

    // Client DTOs
    public sealed partial class EViewApiUserDto
    {
        public long Id { get; set; }
        public string Email { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public int Level { get; set; }

        public string? ProValidUntil { get; set; }
        public bool ProLifetime { get; set; }
        public int? ProDaysRemaining { get; set; }

        /// <summary>
        /// Recomputed on every read from Level, so changing Level changes the plan name.
        /// </summary>
        public string PlanName => EViewUserLevel.PlanNameForLevel(Level);
        /// <summary>
        /// These getter-only properties forward to the Resolved members of this partial class and
        /// have no setters.
        /// </summary>
        public string PlanValidUntil => ResolvedPlanValidUntil;
        public bool PlanLifetime => ResolvedPlanLifetime;
        public int? PlanDaysRemaining => ResolvedPlanDaysRemaining;
        public bool HasPassword { get; set; }
    }

    public sealed class EViewApiBootstrapResponse
    {
        public bool Ok { get; set; }
        public List<EViewApiGroupDto> Groups { get; set; } = new();
        public List<EViewApiPeerDto> Peers { get; set; } = new();
        public EViewApiSettingsDto? Settings { get; set; }
        public List<EViewApiMachineStateDto> MachineStates { get; set; } = new();
    }

    public sealed class EViewApiSettingsDto
    {
        /// <summary>
        /// A settings object created without a language value keeps "pl".
        /// </summary>
        public string Lang { get; set; } = "pl";
        public bool MachinePasswordSet { get; set; }
        public bool AllowBetaUpdates { get; set; }
        public bool SessionTimeoutEnabled { get; set; }
        public int SessionTimeoutMinutes { get; set; }
        public int DefaultStreamQualityProfileId { get; set; }
        public int ClipboardOptions { get; set; }
        public bool AutoPauseMedia { get; set; }
        public bool ShowRemoteCursor { get; set; }
        /// <summary>
        /// The theme starts as light unless a value is assigned.
        /// </summary>
        public string ThemeMode { get; set; } = EViewThemeMode.Light;
        public bool SmartFramesEnabled { get; set; }
        public bool SmartFramesRequestFullOnDependencyLoss { get; set; }
        public bool SmartFramesIgnoreRightClick { get; set; }
    }
}
