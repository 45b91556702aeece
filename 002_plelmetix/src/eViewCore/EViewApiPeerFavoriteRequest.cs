/*
 * Sets the favorite flag for a peer. The request names the peer by id, machine id and UserMachine
 * and carries the new Fav value. The response echoes PeerId and Fav alongside the Ok and Saved
 * flags.
 */
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore
{
    /// <summary>Ustawienie ulubionego (TGroups.Fav) dla peera.</summary>
    public sealed class EViewApiPeerFavoriteRequest
    {
        [JsonPropertyName("PeerId")] public double PeerId { get; set; }
        [JsonPropertyName("MachineId")] public string MachineId { get; set; } = "";
        [JsonPropertyName("UserMachine")] public string UserMachine { get; set; } = "";
        [JsonPropertyName("Fav")] public int Fav { get; set; }
    }

    public sealed class EViewApiPeerFavoriteResponse
    {
        public bool Ok { get; set; }
        public bool Saved { get; set; }
        public double PeerId { get; set; }
        public int Fav { get; set; }
    }
}
