namespace pl.elmetix.eViewCore
{
    /// <summary>Odpowiedź POST peers i GET peers/{id}.</summary>
    public sealed class EViewApiPeerResponse
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Null when the reply has no Peer key; check Ok and null first.
        /// </summary>
        public EViewApiPeerDto Peer { get; set; }
    }
}
