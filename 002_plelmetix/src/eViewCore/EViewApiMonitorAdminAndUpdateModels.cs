/*
 * Plain data classes that hold machine system details, machine activity events, admin user and
 * machine listings, update manifests, health results and success or error replies, with no
 * behavior of their own. String properties start as empty strings and list properties start as new
 * empty lists, so a freshly created object has no null text or collection until a setter assigns
 * one. The response classes group item classes through those lists, and every class is sealed.
 */
using System;
using System.Collections.Generic;

namespace pl.elmetix.eViewCore
{
    public sealed class EViewApiMachineSystemDto
    {
        public string MachineId { get; set; } = "";
        public string SystemName { get; set; } = "";
        public string Frameworks { get; set; } = "";
        public string Processor { get; set; } = "";
        public long MemoryMb { get; set; }
        public string Disks { get; set; } = "";
        public string Language { get; set; } = "";
        public long SystemDriveFreeMb { get; set; }
        public long UserTempMb { get; set; }
        public long SystemTempMb { get; set; }
        public string AzureUser { get; set; } = "";
        public long LastUptimeSeconds { get; set; }
        /// <summary>
        /// The three nullable timestamps start as null, so an unset time can be told apart from a
        /// real one, unlike the non-nullable DateTime fields elsewhere.
        /// </summary>
        public DateTime? StaticCollectedAtUtc { get; set; }
        public DateTime? StartupUpdatedAtUtc { get; set; }
        public DateTime? ActivityUpdatedAtUtc { get; set; }
    }

    public sealed class EViewApiMachineActivityResponse
    {
        public bool Ok { get; set; }
        public bool Found { get; set; }
        public long LastUptimeSeconds { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
        /// <summary>
        /// The list starts empty and is never null on a new object, so callers can enumerate it
        /// directly.
        /// </summary>
        public List<EViewApiMachineActivityEventDto> Events { get; set; } = new();
    }

    public sealed class EViewApiMachineActivityEventDto
    {
        public long Id { get; set; }
        public string EventType { get; set; } = "";
        public long UptimeSeconds { get; set; }
        /// <summary>
        /// A non-nullable DateTime left unset holds DateTime.MinValue, and that value cannot be
        /// told apart from an explicit MinValue.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; }
    }

    public sealed class EViewApiAdminUsersResponse
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Total is stored on its own; nothing here ties it to Users.Count.
        /// </summary>
        public int Total { get; set; }
        public List<EViewApiAdminUserDto> Users { get; set; } = new();
    }

    public sealed class EViewApiAdminUserDto
    {
        public long Id { get; set; }
        public string Email { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public int Level { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    public sealed class EViewApiAdminMachinesResponse
    {
        public bool Ok { get; set; }
        public int Total { get; set; }
        /// <summary>
        /// Online and Offline are independent counters, and nothing enforces that their sum equals
        /// Total or that they match the per-machine Online flags.
        /// </summary>
        public int Online { get; set; }
        public int Offline { get; set; }
        public List<EViewApiAdminMachineDto> Machines { get; set; } = new();
    }

    public sealed class EViewApiAdminMachineDto
    {
        public string MachineId { get; set; } = "";
        public DateTime FirstSeenUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public DateTime LastDbUpdateUtc { get; set; }
        /// <summary>
        /// Unset integers such as ServerClientId, ScreenW and ScreenH read as 0.
        /// </summary>
        public int ServerClientId { get; set; }
        public string Role { get; set; } = "";
        public string Login { get; set; } = "";
        public string Name { get; set; } = "";
        public string UserMachine { get; set; } = "";
        public string RemoteEndpoint { get; set; } = "";
        public string VersionText { get; set; } = "";
        public int ScreenW { get; set; }
        public int ScreenH { get; set; }
        public bool Online { get; set; }
    }

    public sealed class EViewApiUpdateManifestResponse
    {
        public bool Ok { get; set; }
        /// <summary>
        /// The manifest's UpdateType and each file's UpdateType are separate ints; nothing here
        /// checks that they agree.
        /// </summary>
        public int UpdateType { get; set; }
        public string Platform { get; set; } = "";
        public string NormalVersion { get; set; } = "";
        public string BetaVersion { get; set; } = "";
        public DateTime ServerUtc { get; set; }
        public DateTime GenerationUtc { get; set; }
        public List<EViewApiUpdateFileDto> Files { get; set; } = new();
    }

    public sealed class EViewApiUpdateFileDto
    {
        public long Id { get; set; }
        public int UpdateType { get; set; }
        public string AppKind { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Version { get; set; } = "";
        /// <summary>
        /// Stored as long, so sizes above int's limit of 2,147,483,647 bytes still fit.
        /// </summary>
        public long SizeBytes { get; set; }
        /// <summary>
        /// Sha256 and Signature are kept as plain text with no format or length check in this
        /// class.
        /// </summary>
        public string Sha256 { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    public sealed class EViewApiHealthResponse
    {
        public bool Ok { get; set; }
        public string Service { get; set; } = "";
        public string Version { get; set; } = "";
        public DateTime Utc { get; set; }
    }

    public sealed class EViewApiOkResponse
    {
        /// <summary>
        /// A new instance reports false until Ok is set, since bool defaults to false.
        /// </summary>
        public bool Ok { get; set; }
    }

    public sealed class EViewApiErrorResponse
    {
        public bool Ok { get; set; }
        public string Code { get; set; } = "";
        public string Error { get; set; } = "";
        public string ManageUrl { get; set; } = "";
        /// <summary>
        /// DeviceLimit and ActiveDevices read as 0 when unset.
        /// </summary>
        public int DeviceLimit { get; set; }
        public int ActiveDevices { get; set; }
    }
}
