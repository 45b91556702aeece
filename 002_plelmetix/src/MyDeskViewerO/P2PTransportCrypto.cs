/*
 * Declares four private integer size constants: 16, 32, 16 and 36.
 */
namespace pl.elmetix.MyDeskViewerO {
    static class P2PTransportCrypto {
        const int TokenBytes = 16;
        const int MasterKeyBytes = 32;
        const int TagBytes = 16;
        const int HeaderBytes = 36;
    }
}
