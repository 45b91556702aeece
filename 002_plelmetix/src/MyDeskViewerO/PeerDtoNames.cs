using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerO;

/// <summary>The names the pages read from a saved device, taken from what EViewApiPeerDto carries.</summary>
public static class PeerDtoNames
{
    extension(EViewApiPeerDto peer)
    {
        public string Status => peer.Online ? "online" : "offline";
        public string ConnectionStatus => peer.Status;
        // Blank names are passed over in this order: own name, then alias, then machine id. The
        // machine id is returned even when it is blank.
        public string DisplayName => !string.IsNullOrWhiteSpace(peer.OwnName) ? peer.OwnName : !string.IsNullOrWhiteSpace(peer.MachineAlias) ? peer.MachineAlias : peer.MachineId;
        public string Name => peer.OwnName;
        public string Email => peer.UserMachine;
        public string RemoteId => peer.MachineId;
        public string CustomId => peer.MachineAlias;
        public string Fqdn => peer.RemoteEndpoint;
        // Any nonzero Fav counts as a favourite.
        public bool IsFavorite => peer.Fav != 0;
        public string DescriptionText => peer.Description;
    }
}
