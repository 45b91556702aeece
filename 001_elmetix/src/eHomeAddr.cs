/*
 * Holds named endpoint strings, two fixed host names and a port, plus IPv4 connect helpers backed
 * by a process-wide DNS cache. ConnectAsync returns a NetworkStream that owns its socket, and
 * ConnectTcpClientAsync returns a TcpClient. Both resolve through ResolveV4DnsAsync, which returns
 * IP literals directly and otherwise serves a cached address or asks DNS. The first IPv4 result is
 * cached for 15 minutes. Any failure in either connect path, including cancellation or the
 * 3-second connect timeout, evicts the host from the cache, so the next call asks DNS again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using static elmetix.elog;

namespace elmetix;

public static class eHomeAddr
{
    // Public eHome endpoints
    public static readonly string logAddrPub        = "logAddrPub";
    public static readonly string logAddrInt        = "logAddrInt";
    public static readonly string biuroAddrPub      = "biuroAddrPub";
    public static readonly string eHomeServerAddrPub = "eHomeServerAddrPub";
    /// <summary>
    /// These const values are compiled into any assembly that uses them, so changing them requires
    /// rebuilding those callers. The static readonly strings are read at run time.
    /// </summary>
    public const    string       eNetLoggerHost     = "api.service.example";
    public const    string       localServerHost    = "local.service.example";

    // Private eHome network — internal addressing
    public static readonly string eHomeServerAddrInt = "eHomeServerAddrInt";
    public static readonly string apiAddrPub         = "apiAddrPub";
    public static readonly string webAddrPub         = "webAddrPub";

    // Router and well-known static addresses
    public static readonly string homeGatewayAddr = "homeGatewayAddr";
    public static readonly string phoneAddrInt    = "phoneAddrInt";
    public static readonly string watchAddrInt    = "watchAddrInt";
    public static readonly string tedeeBridgeAddr = "tedeeBridgeAddr";
    public static readonly string iRobotAddrInt   = "iRobotAddrInt";
    public static readonly string loopbackAddr    = "loopbackAddr";
    public static readonly string anyIPv4Addr     = "anyIPv4Addr";

    // Well-known port
    public const int eHomeServerApiPort = 31136;

    // Tuya device IPs
    public static readonly string tuyaRoleta1Addr  = "tuyaRoleta1Addr";
    public static readonly string tuyaRoleta2Addr  = "tuyaRoleta2Addr";
    public static readonly string tuyaRoleta3Addr  = "tuyaRoleta3Addr";
    public static readonly string tuyaRoleta4Addr  = "tuyaRoleta4Addr";

    // Tuya device IPs — named devices
    public static readonly string tuyaRoletaLewaUAlicjiAddr          = "tuyaRoletaLewaUAlicjiAddr";
    public static readonly string tuyaRoletaLewaUWiktoriiAddr         = "tuyaRoletaLewaUWiktoriiAddr";
    public static readonly string tuyaRoletaPrawaUAlicjiAddr          = "tuyaRoletaPrawaUAlicjiAddr";
    public static readonly string tuyaRoletaPrawaUWiktoriiAddr        = "tuyaRoletaPrawaUWiktoriiAddr";
    public static readonly string tuyaRoletaWKuchniAddr               = "tuyaRoletaWKuchniAddr";
    public static readonly string tuyaSwiatlaWToaletachAddr           = "tuyaSwiatlaWToaletachAddr";
    public static readonly string tuyaSwiatloAutoWPrzedpokojuAddr     = "tuyaSwiatloAutoWPrzedpokojuAddr";
    public static readonly string tuyaSwiatloDuzeAlicjiAddr          = "tuyaSwiatloDuzeAlicjiAddr";
    public static readonly string tuyaSwiatloWDuzymAddr               = "tuyaSwiatloWDuzymAddr";
    public static readonly string tuyaSwiatloWKuchniiAddr              = "tuyaSwiatloWKuchniiAddr";
    public static readonly string tuyaSwiatloWPrzedpokojuAddr          = "tuyaSwiatloWPrzedpokojuAddr";
    public static readonly string tuyaSwiatloWejscioweAddr             = "tuyaSwiatloWejscioweAddr";
    public static readonly string tuyaWiktoriiSwiatloGorneAddr          = "tuyaWiktoriiSwiatloGorneAddr";
    public static readonly string tuyaDuzaLampaAddr                    = "tuyaDuzaLampaAddr";
    public static readonly string tuyaLampkaKuchniaAutoAddr             = "tuyaLampkaKuchniaAutoAddr";
    public static readonly string tuyaLampkaPrzyBiurkuxAddr            = "tuyaLampkaPrzyBiurkuxAddr";
    public static readonly string tuyaLampkaWKuchniAddr                = "tuyaLampkaWKuchniAddr";
    public static readonly string tuyaLED3dAddr                        = "tuyaLED3dAddr";
    public static readonly string tuyaLedyAlicjiAddr                   = "tuyaLedyAlicjiAddr";
    public static readonly string tuyaLEDyBiurkoAddr                   = "tuyaLEDyBiurkoAddr";
    public static readonly string tuyaLedyWiltoriiAddr                 = "tuyaLedyWiltoriiAddr";
    public static readonly string tuyaIRobotPowerxAddr                = "tuyaIRobotPowerxAddr";
    public static readonly string tuyaMonitorPowerx1Addr               = "tuyaMonitorPowerx1Addr";
    public static readonly string tuyaPowerBiurkoAddr                  = "tuyaPowerBiurkoAddr";
    public static readonly string tuyaPowerBoxTemperatureAddr          = "tuyaPowerBoxTemperatureAddr";
    public static readonly string tuyaPowerEcoflowAddr                 = "tuyaPowerEcoflowAddr";
    public static readonly string tuyaTv0Addr                         = "tuyaTv0Addr";
    public static readonly string tuyaTv1Addr                         = "tuyaTv1Addr";
    public static readonly string tuyaAutoKuchniaAddr                  = "tuyaAutoKuchniaAddr";
    public static readonly string tuyaBalkonAddr                      = "tuyaBalkonAddr";
    public static readonly string tuyaCateyeAddr                      = "tuyaCateyeAddr";
    public static readonly string tuyaChargerAddr                     = "tuyaChargerAddr";
    public static readonly string tuyaChoinkaAddr                     = "tuyaChoinkaAddr";
    public static readonly string tuyaCirbxKuchniaAddr                 = "tuyaCirbxKuchniaAddr";
    public static readonly string tuyaCzujnikRoslinekAddr             = "tuyaCzujnikRoslinekAddr";
    public static readonly string tuyaDruk3dAddr                       = "tuyaDruk3dAddr";
    public static readonly string tuyaDrukarkaAddr                     = "tuyaDrukarkaAddr";
    public static readonly string tuyaDrukarka3dAddr                   = "tuyaDrukarka3dAddr";
    public static readonly string tuyaDrzwiWejscioweAddr              = "tuyaDrzwiWejscioweAddr";
    public static readonly string tuyaDzwonekAddr                      = "tuyaDzwonekAddr";
    public static readonly string tuyaEnergyMeter20A10Addr             = "tuyaEnergyMeter20A10Addr";
    public static readonly string tuyaEnergyMeter20AUnsafeAddr         = "tuyaEnergyMeter20AUnsafeAddr";
    public static readonly string tuyaGasSensorAddr                    = "tuyaGasSensorAddr";
    public static readonly string tuyaGlosnikiBigAddr                  = "tuyaGlosnikiBigAddr";
    public static readonly string tuyaHumidifierSettiAH9003Addr        = "tuyaHumidifierSettiAH9003Addr";
    public static readonly string tuyaKalafiorAlicjiAddr               = "tuyaKalafiorAlicjiAddr";
    public static readonly string tuyaKalafiorWiktoriiAddr            = "tuyaKalafiorWiktoriiAddr";
    public static readonly string tuyaKlodkaPiwnicaAddr                = "tuyaKlodkaPiwnicaAddr";
    public static readonly string tuyaLaptopFANsAddr                   = "tuyaLaptopFANsAddr";
    public static readonly string tuyaLicznik3Addr                     = "tuyaLicznik3Addr";
    public static readonly string tuyaLightSensorAddr                  = "tuyaLightSensorAddr";
    public static readonly string tuyaLustroAddr                       = "tuyaLustroAddr";
    public static readonly string tuyaMultiModeGatewayAddr             = "tuyaMultiModeGatewayAddr";
    public static readonly string tuyaNiszczarkaAddr                   = "tuyaNiszczarkaAddr";
    public static readonly string tuyaOknoAlicjiAddr                  = "tuyaOknoAlicjiAddr";
    public static readonly string tuyaOknoUWiktoriiAddr               = "tuyaOknoUWiktoriiAddr";
    public static readonly string tuyaPlugNewWhiteRound1Addr           = "tuyaPlugNewWhiteRound1Addr";
    public static readonly string tuyaPool1Addr                        = "tuyaPool1Addr";
    public static readonly string tuyaPool2Addr                        = "tuyaPool2Addr";
    public static readonly string tuyaPrzekaznik8xAddr                 = "tuyaPrzekaznik8xAddr";
    public static readonly string tuyaSanicoCzujnikPIRAddr             = "tuyaSanicoCzujnikPIRAddr";
    public static readonly string tuyaSanicoCzujnikZalaniaAddr         = "tuyaSanicoCzujnikZalaniaAddr";
    public static readonly string tuyaSensorLazienkaAddr               = "tuyaSensorLazienkaAddr";
    public static readonly string tuyaSensorTempAddr                   = "tuyaSensorTempAddr";
    public static readonly string tuyaSensorAddr                       = "tuyaSensorAddr";
    public static readonly string tuyaTempLaptopAddr                   = "tuyaTempLaptopAddr";
    public static readonly string tuyaTemperatureAndHumidityAlarmAddr  = "tuyaTemperatureAndHumidityAlarmAddr";
    public static readonly string tuyaTY021CH2Addr                     = "tuyaTY021CH2Addr";
    public static readonly string tuyaTY16WAddr                        = "tuyaTY16WAddr";
    public static readonly string tuyaWCAutoAddr                       = "tuyaWCAutoAddr";
    public static readonly string tuyaWentylatorLazienkaAddr           = "tuyaWentylatorLazienkaAddr";

    // === DNS CACHE ===

    private sealed record DnsCacheEntry(IPAddress Address, DateTimeOffset ExpiresAt);

    /// <summary>
    /// Keys are compared case-insensitively, so "Host.Example" and "host.example" share one entry.
    /// Two concurrent misses for a host both query DNS, and the later write wins.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DnsCacheEntry> DnsCache = new ConcurrentDictionary<string, DnsCacheEntry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An entry resolved at time t is served until t plus 15 minutes. Expired entries stay in the
    /// map until overwritten or invalidated.
    /// </summary>
    private static readonly TimeSpan DnsCacheTtl = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Bounds only the TCP connect. Name resolution happens before this timer starts and is limited
    /// only by the caller's token.
    /// </summary>
    private static readonly TimeSpan DnsConnectTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Connect to host:port over IPv4, using the DNS cache unless
    /// <paramref name="forceRefresh"/> is set. On failure the cached
    /// address for the host is dropped.
    /// </summary>
    public static async ValueTask<Stream> ConnectAsync(string host, int port, CancellationToken cancellationToken, bool forceRefresh = false)
    {
        // Declared outside the try so the catch can dispose a socket that was created but failed
        // to connect.
        Socket? socket = null;

        try
        {
            // The isv4 flag only reports whether the host parses as an IP literal; an IPv6 literal
            // also reports true.
            logSpecial("eHomeAddr.ConnectAsync:" + host + ":" + port + " - entered - isv4:" + IPAddress.TryParse(host, out _));

            socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true;

            var address = await ResolveV4DnsAsync(host, forceRefresh, cancellationToken).ConfigureAwait(false);

            logSpecial("eHomeAddr.ConnectAsync:" + host + ":" + port + " - connecting to " + address + " forceRefresh=" + forceRefresh);

            // Linked source: the connect stops on caller cancellation or after 3 seconds,
            // whichever comes first. It is disposed on return, so its timer does not affect the
            // returned stream.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(DnsConnectTimeout);

            await socket.ConnectAsync(address, port, cts.Token).ConfigureAwait(false);

            logSpecial("eHomeAddr.ConnectAsync:" + host + ":" + port + " - returning stream");

            // With ownsSocket set, disposing the stream closes the socket. From here on the caller
            // owns both.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (Exception)
        {
            // A null host reaches this point through the ArgumentNullException in resolution;
            // InvalidateDnsCache ignores null. For an IP literal there is no entry, so the
            // eviction does nothing.
            InvalidateDnsCache(host);
            try { socket?.Dispose(); } catch { }
            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Purge a host from the DNS cache (e.g., after a connect failure).
    /// </summary>
    public static void InvalidateDnsCache(string host)
    {
        // A host with no entry is a no-op, and matching ignores case.
        if (host == null) return;
        DnsCache.TryRemove(host, out _);
    }

    /// <summary>
    /// Clear the entire DNS cache.
    /// </summary>
    public static void ClearDnsCache()
    {
        // Afterwards every host name is looked up in DNS again on its next resolve. IP literals
        // are unaffected because they are never cached.
        DnsCache.Clear();
    }

    /// <summary>
    /// Connect to host:port and return a connected TcpClient, using the DNS cache.
    /// </summary>
    public static async Task<TcpClient> ConnectTcpClientAsync(string host, int port, CancellationToken cancellationToken)
    {
        // Passes false, so a valid cached address is reused.
        return await ConnectTcpClientAsync(host, port, cancellationToken, false).ConfigureAwait(false);
    }

    /// <summary>
    /// Connect to host:port and return a connected TcpClient. The DNS cache
    /// is bypassed when <paramref name="forceRefresh"/> is set.
    /// </summary>
    public static async Task<TcpClient> ConnectTcpClientAsync(string host, int port, CancellationToken cancellationToken, bool forceRefresh)
    {
        TcpClient? client = null;

        try
        {
            logSpecial("eHomeAddr.ConnectTcpClientAsync:" + host + ":" + port + " - entered");

            client = new TcpClient();
            client.NoDelay = true;
            // These 15-second timeouts govern blocking reads and writes on the client. They do not
            // bound the connect, which uses the 3-second token below.
            client.ReceiveTimeout = 15000;
            client.SendTimeout = 15000;

            var address = await ResolveV4DnsAsync(host, forceRefresh, cancellationToken).ConfigureAwait(false);

            logSpecial("eHomeAddr.ConnectTcpClientAsync:" + host + ":" + port + " - connecting to " + address + " forceRefresh=" + forceRefresh);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(DnsConnectTimeout);

            // On success the client goes to the caller, who must dispose it. On failure the catch
            // disposes it and evicts the host.
            await client.ConnectAsync(address, port, cts.Token).ConfigureAwait(false);

            logSpecial("eHomeAddr.ConnectTcpClientAsync:" + host + ":" + port + " - returning - connected=" + client.Connected);
            return client;
        }
        catch (Exception)
        {
            InvalidateDnsCache(host);
            try { client?.Dispose(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Resolve <paramref name="host"/> using the AddressFamily.InterNetwork
    /// overload of <see cref="Dns.GetHostAddressesAsync(string, AddressFamily, CancellationToken)"/>
    /// and cache the result.
    /// </summary>
    private static async Task<IPAddress> ResolveV4DnsAsync(string host, bool forceRefresh, CancellationToken cancellationToken)
    {
        // Checked before parsing or looking in the cache, so a null host never reaches the
        // dictionary.
        ArgumentNullException.ThrowIfNull(host);

        if (IPAddress.TryParse(host, out var literalAddress))
            {
            if (literalAddress.AddressFamily != AddressFamily.InterNetwork)
                throw new IOException("ResolveV4DnsAsync: " + host + " is an IPv6 literal — only IPv4 is supported");

            return literalAddress;
            }

        var cachedResolution = DnsCache.TryGetValue(host, out var cachedEntry);

        // The cache is used only when refresh was not forced, an entry exists and it has not
        // expired. A forced refresh skips this read but still stores its fresh result below.
        if (!forceRefresh && cachedResolution && cachedEntry is not null && cachedEntry.ExpiresAt > DateTimeOffset.UtcNow)
            {
            logSpecial("ResolveV4DnsAsync: " + host + " cached=" + cachedEntry.Address);
            return cachedEntry.Address;
            }

        var addresses = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, cancellationToken).ConfigureAwait(false);
        if (addresses.Length == 0)
            throw new IOException("ResolveV4DnsAsync: no addresses for " + host);

        // Drops any non-IPv4 entries that the family-filtered lookup might still return.
        var selected = addresses.Where(static a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
        if (selected.Length == 0)
            throw new IOException("ResolveV4DnsAsync: no IPv4 address for " + host);

        // Only the first IPv4 address is used and cached; there is no fallback. If DNS returns [A,
        // B], A is used until the entry expires or is evicted by a failure.
        var address = selected[0];
        var expiry  = DateTimeOffset.UtcNow + DnsCacheTtl;
        DnsCache[host] = new DnsCacheEntry(address, expiry);

        // v4only is true when the filter removed nothing.
        logSpecial("ResolveV4DnsAsync: " + host + " resolved=" + address + " v4only=" + (selected.Length == addresses.Length));
        return address;
    }
}
