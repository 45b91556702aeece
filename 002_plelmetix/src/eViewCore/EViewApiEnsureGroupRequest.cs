using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore
{
    /// <summary>Get or create group by name.</summary>
    public sealed class EViewApiEnsureGroupRequest
    {
        /// <summary>
        /// An unset Name serializes as "", not null.
        /// </summary>
        [JsonPropertyName("Name")] public string Name { get; set; } = "";
    }
}
