/*
 * Body for saving a host access password, keyed by machine id and UserMachine; all three values
 * default to empty strings.
 */
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore
{
    /// <summary>Zapis hasła dostępu hosta.</summary>
    public sealed class EViewApiPeerAccessPasswordRequest
    {
        [JsonPropertyName("MachineId")] public string MachineId { get; set; } = "";
        [JsonPropertyName("UserMachine")] public string UserMachine { get; set; } = "";
        [JsonPropertyName("Password")] public string Password { get; set; } = "";
    }
}
