/*
 * Startup telemetry body that identifies the machine by id and secret and reports its environment
 * under fixed JSON names. Descriptive facts such as Frameworks, Processor and Disks travel as
 * free-form strings. Sizes are whole megabytes and uptime is whole seconds. String fields default
 * to empty, so values never set serialize as "" rather than null, and numeric fields default to 0.
 */
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore
{
    /// <summary>Telemetria przy starcie procesu.</summary>
    public sealed class EViewApiMachineTelemetryStartupRequest
    {
        [JsonPropertyName("MachineId")] public string MachineId { get; set; } = "";
        [JsonPropertyName("MachineSecret")] public string MachineSecret { get; set; } = "";
        [JsonPropertyName("IncludeStatic")] public bool IncludeStatic { get; set; }
        [JsonPropertyName("SystemName")] public string SystemName { get; set; } = "";
        [JsonPropertyName("Frameworks")] public string Frameworks { get; set; } = "";
        [JsonPropertyName("Processor")] public string Processor { get; set; } = "";
        [JsonPropertyName("MemoryMb")] public long MemoryMb { get; set; }
        [JsonPropertyName("Disks")] public string Disks { get; set; } = "";
        [JsonPropertyName("Language")] public string Language { get; set; } = "";
        [JsonPropertyName("SystemDriveFreeMb")] public long SystemDriveFreeMb { get; set; }
        [JsonPropertyName("UserTempMb")] public long UserTempMb { get; set; }
        [JsonPropertyName("SystemTempMb")] public long SystemTempMb { get; set; }
        [JsonPropertyName("AzureUser")] public string AzureUser { get; set; } = "";
        [JsonPropertyName("UptimeSeconds")] public long UptimeSeconds { get; set; }
    }
}
