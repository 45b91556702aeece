/*
 * Delete-peer result: success flag and whether a record was removed.
 */
namespace pl.elmetix.eViewCore
{
    /// <summary>Odpowiedź DELETE peers.</summary>
    public sealed class EViewApiDeletePeerResponse
    {
        public bool Ok { get; set; }
        public bool Deleted { get; set; }
    }
}
