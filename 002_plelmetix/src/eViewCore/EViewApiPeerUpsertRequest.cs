/*
 * Add-or-update body for a saved peer, sent under fixed JSON names. Besides the PeerId semantics
 * documented on the class, it carries the display name, the group by both id and name, Merge, the
 * access password and a note. Strings default to empty, so omitted fields serialize as "" rather
 * than null.
 */
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore
{
    /// <summary>
    /// PeerId: 0 = dodaj; id istnieje w Groups (update); id>0 brak w Groups = update TDevices przez API.
    /// </summary>
    public sealed class EViewApiPeerUpsertRequest
    {
        [JsonPropertyName("PeerId")] public double PeerId { get; set; }
        [JsonPropertyName("MachineId")] public string MachineId { get; set; } = "";
        [JsonPropertyName("UserMachine")] public string UserMachine { get; set; } = "";
        [JsonPropertyName("OwnName")] public string OwnName { get; set; } = "";
        [JsonPropertyName("GroupId")] public double GroupId { get; set; }
        [JsonPropertyName("GroupName")] public string GroupName { get; set; } = "";
        [JsonPropertyName("Merge")] public int Merge { get; set; }
        [JsonPropertyName("AccessPassword")] public string AccessPassword { get; set; } = "";
        [JsonPropertyName("Description")] public string Description { get; set; } = "";
    }
}
