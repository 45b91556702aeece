/*
 * Delete body naming the peer by numeric id plus machine id and UserMachine; the id is a double,
 * as in EViewApiPeerDto.
 */
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore
{
    /// <summary>
    /// Ciało żądania DELETE peers.
    /// </summary>
    public sealed class EViewApiPeerDeleteRequest
    {
        [JsonPropertyName("PeerId")] public double PeerId { get; set; }
        [JsonPropertyName("MachineId")] public string MachineId { get; set; } = "";
        [JsonPropertyName("UserMachine")] public string UserMachine { get; set; } = "";
    }
}
