/*
 * Activity heartbeat body sent under fixed JSON names. The machine id and secret identify the
 * sender, EventType labels the event, and UptimeSeconds carries uptime as whole seconds.
 */
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore
{
    /// <summary>Lekki heartbeat aktywności maszyny.</summary>
    public sealed class EViewApiMachineActivityRequest
    {
        [JsonPropertyName("MachineId")] public string MachineId { get; set; } = "";
        [JsonPropertyName("MachineSecret")] public string MachineSecret { get; set; } = "";
        [JsonPropertyName("EventType")] public string EventType { get; set; } = "";
        [JsonPropertyName("UptimeSeconds")] public long UptimeSeconds { get; set; }
    }
}
