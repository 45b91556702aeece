/*
 * Packet-type bytes, the relay command name, size limits and menu labels for remote
 * administration.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace pl.elmetix.eViewCore;

public static class RemoteAdminProtocol
{
    public const byte MouseMovePacketType = 20;
    public const byte MouseButtonPacketType = 21;
    public const byte MouseWheelPacketType = 22;
    public const byte TextPacketType = 40;
    public const byte KeyPacketType = 41;
    public const byte InputBlockPacketType = 50;
    public const byte SystemActionPacketType = 62;
    /// <summary>
    /// The result type follows the action type: 62 gives 63.
    /// </summary>
    public const byte SystemActionResultPacketType = 63;
    public const string ReliableRelayCommand = "ADMINBIN";
    /// <summary>
    /// 64 * 1024 = 65536 bytes.
    /// </summary>
    public const int MaxReliableRelayPayloadBytes = 64 * 1024;
    /// <summary>
    /// The text of a system-action result is limited to 700 bytes.
    /// </summary>
    public const int MaxSystemActionResultTextBytes = 700;

    public const string RebootLabel = "Reboot";
    public const string BlockLabel = "Block input";
    public const string UnblockLabel = "Unblock input";
    public const string ConsoleAdminLabel = "Admin console";
    public const string ToolsLabel = "Tools";
}
