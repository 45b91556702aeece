namespace pl.elmetix.eViewCore
{
    /// <summary>GET systeminfo/{machineId} — ostatnie statystyki systemu maszyny.</summary>
    public sealed class EViewApiMachineSystemResponse
    {
        public bool Ok { get; set; }
        public bool Found { get; set; }
        /// <summary>
        /// Null when the reply has no System key; check Ok and Found first.
        /// </summary>
        public EViewApiMachineSystemDto System { get; set; }
    }
}
