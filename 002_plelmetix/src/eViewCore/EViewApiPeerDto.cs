/*
 * Peer record read from the API. It joins saved-entry fields (names, group, favorite flag, access
 * password, note) with machine state (first and last seen times, endpoint, version, screen size,
 * online flag). Several properties use JSON names that differ from their C# names, so the wire
 * contract is the attribute text.
 */
using System;
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore
{
    /// <summary>Rekord peera z API client DB (bez tokenu urządzenia).</summary>
    public sealed class EViewApiPeerDto
    {
        /// <summary>
        /// Ids arrive as doubles, matching PeerId and GroupId in the request types.
        /// </summary>
        [JsonPropertyName("ID")] public double Id { get; set; }
        [JsonPropertyName("MachineId")] public string MachineId { get; set; } = "";
        /// <summary>
        /// The JSON names "Peer" and "PeerAlias" map to UserMachine and MachineAlias; renaming the
        /// properties leaves the wire names unchanged.
        /// </summary>
        [JsonPropertyName("Peer")] public string UserMachine { get; set; } = "";
        [JsonPropertyName("Merge")] public int Merge { get; set; }
        [JsonPropertyName("OwnName")] public string OwnName { get; set; } = "";
        [JsonPropertyName("PeerAlias")] public string MachineAlias { get; set; } = "";
        [JsonPropertyName("GroupId")] public double GroupId { get; set; }
        [JsonPropertyName("GroupName")] public string GroupName { get; set; } = "";
        [JsonPropertyName("Fav")] public int Fav { get; set; }
        [JsonPropertyName("AccessPassword")] public string AccessPassword { get; set; } = "";
        /// <summary>The saved device's note.</summary>
        [JsonPropertyName("Description")] public string Description { get; set; } = "";

        /// <summary>Czy na serwerze istnieje rekord TEVMachines.</summary>
        [JsonPropertyName("HasMachineState")] public bool HasMachineState { get; set; }

        /// <summary>
        /// The timestamps are nullable, so a missing or null value stays null instead of
        /// DateTime.MinValue.
        /// </summary>
        [JsonPropertyName("FirstSeenUtc")] public DateTime? FirstSeenUtc { get; set; }
        [JsonPropertyName("LastSeenUtc")] public DateTime? LastSeenUtc { get; set; }
        [JsonPropertyName("LastDbUpdateUtc")] public DateTime? LastDbUpdateUtc { get; set; }
        [JsonPropertyName("RemoteEndpoint")] public string RemoteEndpoint { get; set; } = "";
        [JsonPropertyName("VersionText")] public string VersionText { get; set; } = "";
        [JsonPropertyName("ScreenW")] public int ScreenW { get; set; }
        [JsonPropertyName("ScreenH")] public int ScreenH { get; set; }
        [JsonPropertyName("Online")] public bool Online { get; set; }
    }
}
