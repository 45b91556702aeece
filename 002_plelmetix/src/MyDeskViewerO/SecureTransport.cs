/*
 * Tries to open a TLS connection to a relay within a fixed time budget. On connect, handshake or
 * timeout failures it returns null, so the caller can fall back to a plain connection.
 * SecureTransportConnection holds the socket, its network stream and the TLS stream that wraps it,
 * and Stream points at the TLS stream.
 */
using System.Net.Security;
using System.Net.Sockets;

namespace pl.elmetix.MyDeskViewerO;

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
    public static bool Encrypted => true;
    public static string TlsFailure => "";
}

internal static class SecureTransport
{
    public const int EncryptedFallbackAfterMs = 15_000;
    private const int ConnectTimeoutMs = 12_000;
    private const int TlsTimeoutMs = 12_000;

    /// <summary>
    /// Connects to the first reachable relay and completes a TLS handshake that validates the
    /// relay's certificate. Null when that fails within the timeouts: the caller falls back to a
    /// plain connection.
    /// </summary>
    public static async Task<SecureTransportConnection?> TryConnectAsync(string hosts, int port, CancellationToken ct)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 15-second budget covers connect and handshake together. For example, if connecting
        // takes 10 s, the handshake gets at most 5 s, even though its own limit is 12 s.
        budget.CancelAfter(EncryptedFallbackAfterMs);
        TcpClient? tcp = null;
        try
        {
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(budget.Token))
            {
                connect.CancelAfter(ConnectTimeoutMs);
                tcp = await global::elmetix.EViewServerFailover.ConnectAsync(hosts, port, connect.Token).ConfigureAwait(false);
            }
            NetworkStream network = tcp.GetStream();
            // The TLS stream owns the network stream, so disposing it closes the socket stream as
            // well.
            var ssl = new SslStream(network, leaveInnerStreamOpen: false);
            using var tls = CancellationTokenSource.CreateLinkedTokenSource(budget.Token);
            tls.CancelAfter(TlsTimeoutMs);
            // The name checked against the relay certificate is the first non-empty, trimmed entry
            // of the comma-separated host list.
            string host = hosts.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)[0];
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, tls.Token).ConfigureAwait(false);
            return new SecureTransportConnection(tcp, network, ssl);
        }
        catch (Exception ex) when (ex is IOException || ex is System.Security.Authentication.AuthenticationException || ex is OperationCanceledException || ex is SocketException)
        {
            RuntimeDebugLogging.LogLocal("secure-transport", "TLS unavailable, plain fallback: " + ex.Message);
            tcp?.Dispose();
            // If the caller's own token was cancelled, the cancellation is rethrown. Only failures
            // and the internal timeouts turn into a null result.
            ct.ThrowIfCancellationRequested();
            return null;
        }
    }
}
