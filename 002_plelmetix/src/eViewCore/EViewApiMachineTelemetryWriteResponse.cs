namespace pl.elmetix.eViewCore
{
    /// <summary>Odpowiedź machine startup i machine activity.</summary>
    public sealed class EViewApiMachineTelemetryWriteResponse
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Separate from Ok, so a reply can carry Ok true with StaticStored false.
        /// </summary>
        public bool StaticStored { get; set; }
    }
}
