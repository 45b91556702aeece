/*
 * Action codes, the pipe name, a message size limit and timeouts for the interactive-process
 * protocol.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace pl.elmetix.eViewCore {
    /// <summary>
    /// Codes fall into three bands: 1–3, 10–12 and 20.
    /// </summary>
    public enum SvcInteractiveProcessAction : byte {
      ExplorerC = 1,
      ExplorerIntel = 2,
      ExplorerSys = 3,
      AdminConsoleC = 10,
      AdminConsoleIntel = 11,
      AdminConsoleSys = 12,
      CleanTempAdmin = 20
    }

    public static class SvcInteractiveProcessProtocol {
        public const string PipeName = "elmetix.MyDeskViewerSvc.Interactive.v1";
        public const int MaxMessageBytes = 64 * 1024;
        public const int ConnectTimeoutMs = 3000;
        /// <summary>
        /// 190000 ms is 190 seconds, compared with 3 seconds to connect.
        /// </summary>
        public const int ResponseTimeoutMs = 190000;
    }
}
