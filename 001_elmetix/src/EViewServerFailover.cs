/*
 * Tries each host in a comma-separated list, in order, until one accepts a TCP connection on the
 * given port, and returns that connected client. Each host gets its own 4-second budget, linked to
 * the caller's token, which covers both IPv4 resolution and every connect attempt to that host's
 * addresses. Connect and DNS errors are logged and the loop moves on. Caller cancellation is
 * rethrown at once. If nothing connects, one IOException is thrown, carrying the last error seen.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using static elmetix.elog;

namespace elmetix;

public static class EViewServerFailover
{
    public const string Dns1 = "c12.relay-one.example";
    public const string Dns2 = "c4.relay-two.example";

    /// <summary>
    /// Per-host budget. Once it runs out, connects to that host's remaining addresses are cancelled
    /// at once, and the loop goes on to the next host.
    /// </summary>
    private const int AttemptTimeoutMs = 4000;

    private static string _lastConnectedAddress;

    public static async Task<TcpClient> ConnectAsync(string requestedHost, int port, CancellationToken ct)
    {
        Exception lastError = null;

        // Trims each entry, drops empty ones and removes case-insensitive duplicates while keeping
        // the first spelling. For example, "a, b,,A" becomes ["a", "b"]. An empty result skips the
        // loop and goes straight to the throw below, with a null inner exception.
        var hostNames = requestedHost.Split([','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .ToArray();

        logSpecial("EViewServerFailover RequestedHost=" + requestedHost + " Dns1=" + Dns1 + " Dns2=" + Dns2 + " Port=" + port);

        for (int i = 0; i < hostNames.Length; i++)
            {
            string ep = hostNames[i];
            if (ep == null || ep.Length == 0)
                continue;

            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(AttemptTimeoutMs);

            try
                {
                logSpecial("EViewServerFailover: Probing " + ep);

                IPAddress[] addrs = await ResolveV4DnsAsync(ep, attemptCts.Token).ConfigureAwait(false);

                for (int j = 0; j < addrs.Length; j++)
                    {
                    IPAddress addr = addrs[j];

                    TcpClient clientAttempt = new TcpClient();
                    clientAttempt.NoDelay = true;
                    // These 8-second timeouts apply to blocking reads and writes on the returned
                    // client. They do not affect the connect above.
                    clientAttempt.ReceiveTimeout = 8000;
                    clientAttempt.SendTimeout = 8000;

                    try
                        {
                        await clientAttempt.ConnectAsync(addr, port, attemptCts.Token).ConfigureAwait(false);
                        _lastConnectedAddress = addr.ToString();
                        logSpecial("EViewServerFailover: Probe [" + ep + ":" + port + "] " + addr + " - CONNECTED");
                        return clientAttempt;
                        }
                    catch (Exception ex)
                        {
                        lastError = ex;
                        // Releases the failed socket before the next address is tried. After a
                        // success, the client is not disposed here; it belongs to the caller.
                        SafeDispose(clientAttempt);
                        // Caller cancellation ends the whole search. Timeouts from this host's own
                        // budget fall through, so the next address or host is still tried.
                        ct.ThrowIfCancellationRequested();
                        logSpecial("EViewServerFailover: Probe [" + ep + ":" + port + "] " + addr + " - " + ex.Message);
                        }
                    }
                }
            catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                lastError = ex;
                logSpecial("EViewServerFailover: Probe [" + ep + ":" + port + "] - " + ex.Message);
                }
            }

        throw new IOException("Connection Failure " + requestedHost, lastError);
    }

    /// <summary>
    /// Returns every IPv4 address for the host, in DNS order. It throws IOException when DNS
    /// returns nothing, or returns only non-IPv4 addresses.
    /// </summary>
    private static async Task<IPAddress[]> ResolveV4DnsAsync(string host, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        if (addresses.Length == 0)
            throw new IOException("DNS returned no addresses for " + host);

        IPAddress[] selected = addresses.Where(static a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
        if (selected.Length == 0)
            throw new IOException("DNS returned no IPv4 addresses for " + host);

        logSpecial("EViewServerFailover: Resolved " + host + " -> " + string.Join<IPAddress>(",", selected));
        return selected;
    }

    private static void SafeDispose(TcpClient client)
    {
        // Any error from Dispose is swallowed, so the connect error already stored stays the one
        // reported.
        try { client?.Dispose(); } catch { }
    }
}
