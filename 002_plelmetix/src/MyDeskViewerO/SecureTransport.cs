using System.Net.Security;
using System.Net.Sockets;

namespace pl.elmetix.MyDeskViewerO;

/// <summary>
/// Wraps an established TLS connection. Stream is the SslStream itself, so all payload reads and
/// writes through it are encrypted.
/// </summary>
internal sealed class SecureTransportConnection
{
    public SecureTransportConnection(TcpClient tcp, NetworkStream networkStream, SslStream sslStream)
    {
        Tcp = tcp;
        NetworkStream = networkStream;
        SslStream = sslStream;
        Stream = sslStream;
    }

    public TcpClient Tcp { get; }
    public NetworkStream NetworkStream { get; }
    public SslStream SslStream { get; }
    public System.IO.Stream Stream { get; }
    /// <summary>
    /// Fixed for this type: Encrypted is always true and TlsFailure is always empty.
    /// </summary>
    public static bool Encrypted => true;
    public static string TlsFailure => "";
}

internal static class SecureTransport
{
    /// <summary>
    /// Milliseconds; longer than either the TCP connect or the TLS timeout below.
    /// </summary>
    public const int EncryptedFallbackAfterMs = 15_000;
    private const int ConnectTimeoutMs = 12_000;
    private const int TlsTimeoutMs = 12_000;

}
