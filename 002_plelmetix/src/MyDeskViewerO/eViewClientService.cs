/*
 * Connects a viewer to a relay over TCP, trying SecureTransport first and falling back to a plain
 * failover connection. It then speaks a line-based text protocol and rebuilds screen images from
 * the binary packets the relay sends. ConnectAsync sets up the streams, sends HELLO and CONNECT,
 * and starts ReceiveLoopAsync. That loop handles each line; ADMINBIN lines decode into packets,
 * which HandlePacket routes to HandleTileChunk or HandleCaptureChunk. Those reassemble chunks into
 * per-key buffers, capped by age, count and total bytes, raise frame events when a buffer is
 * complete, and update the adaptive-window counters. Outgoing input and frame requests go through
 * SendPacketAsync and SendLineAsync, which serialize writes with a semaphore. CloseAsync and the
 * receive loop both end in Cleanup, and _closedByUs decides whether OnDisconnected fires.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;
using elmetix;
using pl.elmetix.eViewCore;
using SkiaSharp;

namespace pl.elmetix.MyDeskViewerO;

/// <summary>
/// Route of the current session: ResetSessionRouteState puts it back to Pending, and an ACCEPT line
/// from the relay sets Relay through ApplyServerRoute.
/// </summary>
enum SessionRouteMode
{
    Pending,
    Direct,
    Relay
}

public sealed partial class eViewClientService
{
    private const string elogPrefix = "eViewClientService.cs";
    private static readonly bool logsLocal = true;
    private const byte PacketCaptureForceFull = 61;
    private const byte PacketStreamProfile = 63;
    private const byte PacketDesktopSwitchState = 64;
    private const byte PacketCaptureAck = 73;
    private const byte PacketClipboardSetText = 80;
    private const byte PacketClipboardRequestText = 81;
    private const byte PacketClipboardTextResponse = 82;
    private const int MaxClipboardTextBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Upper bounds checked before any reassembly buffer is allocated, so a chunk header claiming a
    /// huge totalLen or chunkCount is dropped instead of allocated.
    /// </summary>
    private const int MaxCaptureAssemblyBytes = 64 * 1024 * 1024;
    private const int MaxFrameDimension = 16384;
    /// <summary>
    /// Raw BGRA frames are checked against this separately, because the dimension cap alone allows
    /// 16384 x 16384 x 4 = 1,073,741,824 bytes, far above 167,772,160. A 4096 x 2160 frame needs
    /// 35,389,440 bytes and passes.
    /// </summary>
    private const int MaxDecodedFrameBytes = 160 * 1024 * 1024;
    private const int MaxTileAssemblyBytes = 16 * 1024 * 1024;
    private const int MaxCaptureChunkCount = 128 * 1024;
    private const int MaxTileChunkCount = 32 * 1024;
    /// <summary>
    /// Caps on bytes and entries held in the pending dictionaries at once, enforced by the two Trim
    /// methods before a new assembly is added.
    /// </summary>
    private const int MaxPendingCaptureBytes = 128 * 1024 * 1024;
    private const int MaxPendingTileBytes = 64 * 1024 * 1024;
    private const int MaxPendingTileCount = 64;

    private TcpClient? _tcp;
    private NetworkStream? _networkStream;
    private SslStream? _sslStream;
    private Stream? _stream;
    private bool _controlEncrypted;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Serializes writes to the shared StreamWriter, so lines from the receive loop, input methods
    /// and acks never interleave; SendLineAsync waits at most SendTimeoutMs for it.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private const int ConnectTimeoutMs = 12000;
    private const int SendTimeoutMs = 5000;
    /// <summary>
    /// In-flight tile reassemblies keyed by the tileKey from the packet header; only touched from
    /// the receive loop through HandlePacket, and cleared on connect.
    /// </summary>
    private readonly Dictionary<int, TileAssembly> _tileAsm = new();
    /// <summary>
    /// In-flight full-capture reassemblies keyed by capture sequence number.
    /// </summary>
    private readonly Dictionary<int, CaptureAssembly> _captureAsm = new();
    private readonly SemaphoreSlim _frameApplyLock = new(1, 1);
    private byte[]? _rawFrame;
    private int _rawW;
    private int _rawH;
    private volatile bool _ecoDxBaseReady;
    private int _lastAppliedCaptureSequence;
    private int _lastCaptureAckSentSequence;
    private long _lastCaptureAckSentTick;
    private long _lastImmediateFullRequestTick;
    private const int CaptureAckIntervalMs = 250;
    private const int CaptureAckFrameStep = 4;
    private const int ImmediateFullDependencyCooldownMs = 250;
    private const int ImmediateFullGeneralCooldownMs = 2500;
    private long _lastEcoDxFrameTick;
    private long _lastRawBgraUiPushTick;
    private const int RawBgraUiPushMinMs = 80;

    private UdpClient? _p2pUdp;
    private CancellationTokenSource? _p2pCts;
    private Task? _p2pReceiveTask;
    private int _p2pUdpLocalPort;
    private P2PPeerHint? _lastP2PHint;
    private readonly Lock _p2pDirectLock = new();
    private IPEndPoint? _p2pDirectEndpoint;
    private string? _p2pDirectToken;
    private int _p2pDirectSid;
    private int _p2pDirectPeerId;
    private long _p2pDirectLastSeenTick;
    private bool _p2pDirectReady;
    private int _p2pDirectBinSeq;
    private string? _p2pDirectCryptoKey;
    private long _p2pCryptoNegotiatedTick;
    private int _p2pCryptoFallbackRequested;

    private int _p2pDirectTestSeq;
    private int _p2pDirectTestStarted;

    private readonly Lock _p2pRxStatsLock = new();
    private long _p2pRxStatsReceived;
    private long _p2pRxStatsMissing;
    private long _p2pRxStatsDuplicate;
    private long _p2pRxStatsOutOfOrder;
    private int _p2pRxStatsLargestGap;
    private int _p2pRxStatsLastSeq;
    private long _p2pRxStatsLastLogTick;
    private long _adaptiveWindowBytes;
    private long _adaptiveWindowCompletedFrames;
    private long _adaptiveWindowChunkedFrames;
    private long _adaptiveWindowDroppedAssemblies;
    private long _adaptiveWindowAssemblyTotalMs;
    private long _adaptiveWindowMaxAssemblyMs;

    /// <summary>
    /// Adds the time from creation to completion of an assembly to the window total, capped at
    /// 60,000 ms per assembly, and raises the window maximum. For example, created at tick 1,000
    /// and completed at 1,350 adds 350 ms. A non-positive createdTick means no creation time was
    /// recorded and is ignored.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RecordAdaptiveAssembly(long createdTick)
    {
        if (createdTick <= 0)
            return;
        var elapsed = Environment.TickCount64 - createdTick;
        var ms = elapsed <= 0 ? 0 : elapsed;
        Interlocked.Add(ref _adaptiveWindowAssemblyTotalMs, Math.Min(ms, 60_000));
        var current = Interlocked.Read(ref _adaptiveWindowMaxAssemblyMs);
        // Lock-free maximum: retries the compare-exchange until either the stored maximum is
        // already at least ms, or this thread's value is stored without another thread changing it
        // in between.
        while (ms > current && Interlocked.CompareExchange(ref _adaptiveWindowMaxAssemblyMs, ms, current) != current)
        {
            current = Interlocked.Read(ref _adaptiveWindowMaxAssemblyMs);
        }
    }

    /// <summary>
    /// Immutable snapshot shape for the adaptive transport counters above, combining assembly
    /// figures with direct-route receive statistics.
    /// </summary>
    internal readonly record struct AdaptiveTransportWindow(
        long Bytes,
        int Frames,
        int ChunkedFrames,
        int DroppedAssemblies,
        double AverageAssemblyMs,
        double MaxAssemblyMs,
        long P2PReceived,
        long P2PMissing,
        long P2POutOfOrder);

    private const int P2PDirectTtlMs = 15000;
    private const int P2PDirectProbeRefreshMs = 10000;
    private const int P2PDirectMaxBinaryPayloadBytes = 53248;
    private const int MaxUdpDatagramBytes = 60000;
    private static readonly bool EnableP2PDataTest = true;
    private const int P2PDataTestRounds = 1;
    private const int P2PDataTestDelayMs = 1000;
    private readonly Dictionary<int, string> _peerDeviceIds = new();
    private int _pendingTargetId;
    private string? _pendingTargetDeviceId;
    private int _connectFallbackSent;
    private int _sessionRouteMode = (int)SessionRouteMode.Pending;
    private int _relayRouteRequestSent;
    private int _directRouteLockSent;
    private int _directRouteProven;
    private bool _targetDirectOnly;
    private int _directFailoverRequestSent;
    private long _directRouteSinceTick;
    private long _relayRouteSinceTick;
    private long _lastRelayRecoveryProbeTick;
    private int _relayRecoveryAckCount;
    private int _relayRecoveryDirectRequestSent;
    private int _pendingStreamProfileId;
    private bool _guestControlClient;
    private string? _guestAccessPassword;
    private const int ConnectDeviceIdFallbackDelayMs = 1500;
    private const int ServerRelayFallbackDelayMs = 12000;
    private const int RouteHealthCheckIntervalMs = 3000;
    private const int RelayRecoveryProbeIntervalMs = 3000;
    private const int RelayRecoveryStableMs = 2500;
    private const int RelayRecoveryAckRequired = 2;
    /// <summary>
    /// Set from the WELCOME line; 0 when the relay's argument is not an integer.
    /// </summary>
    public int MyId
    {
        get;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private set;
    }
    /// <summary>
    /// Session id from the ACCEPT line, zeroed by ResetSessionRouteState; ApplyTileImageAsync drops
    /// tiles while it is 0 or differs from the tile's sid.
    /// </summary>
    public int CurrentSid
    {
        get;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private set;
    }
    /// <summary>
    /// Updated from the screen field of a PEER line and again from the size of every completed
    /// capture, so it follows the latest frame.
    /// </summary>
    public int RemoteW
    {
        get;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private set;
    }
    public int RemoteH
    {
        get;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private set;
    }
    /// <summary>
    /// Refreshed by Touch on connect and on every line received, whatever its command.
    /// </summary>
    public long LastActivityTick
    {
        get;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private set;
    }
    public long LastFrameTick
    {
        get;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private set;
    }
    public event System.Action<string>? OnStatus;
    public event System.Action<string>? OnDisconnected;
    public event System.Action<int, int>? OnHello;
    public event System.Action<int>? OnSessionAccepted;
    public event System.Action<int, int, int, int, byte[]>? OnTileImage;
    public event System.Action<int, int, byte[]>? OnRawBgraFrame;
    public event System.Action<string>? OnCaptureStatus;
    public event System.Action<string>? OnTransportStatus;
    public event System.Action<byte[]>? OnFrameImage;
    public event System.Action<int, int, bool>? OnCursor;
    public event System.Action<string>? OnClipboardText;
    public System.Func<byte[], Task>? OnFileManagerPacketAsync
    {
        get;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        set;
    }
    public event System.Action<RemoteSystemAction, bool, string>? OnRemoteSystemActionResult;
    public event System.Action<string>? OnSessionClosed;
    public event System.Action<string>? OnDesktopSwitchState;
    public event System.Func<Task>? OnMachinePasswordRequired;

    /// <summary>
    /// Key naming the route target: the device id when one is pending, otherwise the session id.
    /// With no device id and CurrentSid 12 it yields "sid:12".
    /// </summary>
    private string SessionRouteTargetKey
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get
        {
            return string.IsNullOrWhiteSpace(_pendingTargetDeviceId)
                ? ("sid:" + CurrentSid.ToString())
                : ("device:" + _pendingTargetDeviceId!);
        }
    }


    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ResetSessionRouteState()
    {
        _sessionRouteMode = (int)SessionRouteMode.Pending;
        CurrentSid = 0;
    }

    /// <summary>
    /// Records the relay-assigned session and its route together; from is filled by the compiler
    /// with the caller's name and is not used in the log line.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ApplyServerRoute(int sid, SessionRouteMode route, [System.Runtime.CompilerServices.CallerMemberNameAttribute] string from = "")
    {
        CurrentSid = sid;
        _sessionRouteMode = (int)route;
        Log("accepted sid=" + CurrentSid + " route=" + (SessionRouteMode)_sessionRouteMode);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void HandleClipboardText(byte[] payload, ref int idx)
    {
    }

    /// <summary>
    /// Makes room before a new tile assembly is added. First every entry older than
    /// AdaptiveTransportConfig.AssemblyExpirationMs is removed, and each removal counts as a
    /// dropped assembly. Then the oldest entries by CreatedTick are evicted until fewer than
    /// maxCount remain and the held bytes plus incomingBytes fit in maxBytes. With maxCount 64 and
    /// 64 pending, exactly one is evicted.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void TrimPendingAssemblies(Dictionary<int, TileAssembly> pending, int incomingBytes, long maxBytes, int maxCount)
    {
        var now = Environment.TickCount64;
        var expired = pending
            .Where(p => now - p.Value.CreatedTick > AdaptiveTransportConfig.AssemblyExpirationMs)
            .Select(p => p.Key)
            .ToList();
        foreach (var key in expired)
        {
            if (pending.Remove(key))
                Interlocked.Increment(ref _adaptiveWindowDroppedAssemblies);
        }

        // A negative size or one larger than the whole budget could never fit, so the method stops
        // after expiry and does not evict live assemblies for nothing.
        if (incomingBytes < 0 || incomingBytes > maxBytes)
            return;

        // Held size is the allocated buffer length, falling back to the declared TotalLen when no
        // buffer exists.
        long total = pending.Values.Sum(v => (long)(v.Buf?.Length ?? v.TotalLen));
        while (pending.Count >= maxCount || total + incomingBytes > maxBytes)
        {
            // On an empty dictionary FirstOrDefault yields a default pair whose Value is null,
            // which ends the loop.
            var oldest = pending.OrderBy(p => p.Value.CreatedTick).FirstOrDefault();
            if (oldest.Value == null)
                break;
            total -= oldest.Value.Buf?.Length ?? oldest.Value.TotalLen;
            if (pending.Remove(oldest.Key))
                Interlocked.Increment(ref _adaptiveWindowDroppedAssemblies);
        }
    }

    /// <summary>
    /// Same expiry-then-evict scheme as TrimPendingAssemblies for full captures, with a fixed limit
    /// of 4 entries and MaxPendingCaptureBytes. With 4 captures pending, the oldest is dropped so
    /// the incoming one becomes the fourth.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void TrimPendingCaptureAssemblies(int incomingBytes)
    {
        var now = Environment.TickCount64;
        var expired = _captureAsm
            .Where(p => now - p.Value.CreatedTick > AdaptiveTransportConfig.AssemblyExpirationMs)
            .Select(p => p.Key)
            .ToList();
        foreach (var key in expired)
        {
            if (_captureAsm.Remove(key))
                Interlocked.Increment(ref _adaptiveWindowDroppedAssemblies);
        }

        if (incomingBytes < 0 || incomingBytes > MaxPendingCaptureBytes)
            return;

        long total = _captureAsm.Values.Sum(v => (long)(v.Buf?.Length ?? v.TotalLen));
        while (_captureAsm.Count >= 4 || total + incomingBytes > MaxPendingCaptureBytes)
        {
            var oldest = _captureAsm.OrderBy(p => p.Value.CreatedTick).FirstOrDefault();
            if (oldest.Value == null)
                break;
            total -= oldest.Value.Buf?.Length ?? oldest.Value.TotalLen;
            if (_captureAsm.Remove(oldest.Key))
                Interlocked.Increment(ref _adaptiveWindowDroppedAssemblies);
        }
    }

    /// <summary>
    /// Collects one chunk of a tile into its assembly. The first chunk seen for a key, whatever its
    /// index, creates the assembly from that chunk's header. Later chunks are read against the
    /// stored header. When every chunk index has arrived, the buffer goes to ApplyTileImageAsync
    /// along with the current session id.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void HandleTileChunk(int tileKey, int x, int y, int w, int h, int totalLen, int chunkSize,
        int chunkIndex, int chunkCount, byte[] data, int payloadOffset, int payloadLen)
    {
        if (totalLen <= 0 || totalLen > MaxTileAssemblyBytes || chunkSize <= 0 || chunkCount <= 0 || chunkCount > MaxTileChunkCount)
            return;
        // Written as offset > Length - len, not offset + len > Length, so large values cannot
        // overflow int and slip past the check.
        if (payloadOffset < 0 || payloadLen < 0 || payloadOffset > data.Length - payloadLen)
            return;
        TileAssembly? a;
        if (!_tileAsm.TryGetValue(tileKey, out a))
        {
            var tileBytes = totalLen > 0 ? totalLen : Math.Max(w * h * 4, chunkSize * chunkCount);
            TrimPendingAssemblies(_tileAsm, tileBytes, MaxPendingTileBytes, MaxPendingTileCount);
            a = new TileAssembly
            {
                X = x,
                Y = y,
                W = w,
                H = h,
                TotalLen = totalLen,
                ChunkSize = chunkSize,
                ChunkCount = chunkCount,
                Buf = new byte[totalLen],
                Got = new bool[chunkCount],
                CreatedTick = Environment.TickCount64
            };
            _tileAsm[tileKey] = a;
        }

        // The index is checked against the ChunkCount stored from the first chunk, not against
        // this packet's own count.
        if (chunkIndex < 0 || chunkIndex >= a.ChunkCount)
            return;
        // Long multiplication keeps a large index times size from overflowing. With chunkSize
        // 16384 and index 3, off is 49152; if TotalLen is 60000, at most 10848 bytes are copied
        // from this chunk.
        var off = (long)chunkIndex * a.ChunkSize;
        if (off >= a.TotalLen)
            return;
        var len = (int)Math.Min(payloadLen, a.TotalLen - off);
        if (len <= 0)
            return;
        // A repeated chunk is not copied or counted again, but it still refreshes LastTick below.
        if (!a.Got![chunkIndex])
        {
            a.Got[chunkIndex] = true;
            a.GotCount++;
            Array.Copy(data, payloadOffset, a.Buf!, (int)off, len);
        }

        a.LastTick = Environment.TickCount64;
        // The entry is removed before the image is applied, so a late duplicate with the same key
        // starts a fresh assembly rather than re-emitting this one.
        if (a.GotCount >= a.ChunkCount)
        {
            var bytes = a.Buf!;
            _tileAsm.Remove(tileKey);
            RecordAdaptiveAssembly(a.CreatedTick);
            Interlocked.Increment(ref _adaptiveWindowCompletedFrames);
            Interlocked.Increment(ref _adaptiveWindowChunkedFrames);
            Interlocked.Add(ref _adaptiveWindowBytes, bytes.Length);
            // Not awaited; ApplyTileImageAsync does its work synchronously and returns a completed
            // task.
            _ = ApplyTileImageAsync(a.X, a.Y, a.W, a.H, bytes, CurrentSid, elogPrefix, 0);
        }
    }

    /// <summary>
    /// Called by ConnectAsync so chunks left over from an earlier connection cannot complete into
    /// the new session.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ResetCaptureDependencyState()
    {
        _captureAsm.Clear();
        _tileAsm.Clear();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ResetP2PRxStats()
    {
        lock (_p2pRxStatsLock)
        {
            _p2pRxStatsReceived = 0;
            _p2pRxStatsMissing = 0;
            _p2pRxStatsDuplicate = 0;
            _p2pRxStatsOutOfOrder = 0;
            _p2pRxStatsLargestGap = 0;
            _p2pRxStatsLastSeq = 0;
            _p2pRxStatsLastLogTick = Environment.TickCount64;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void MarkEcoDxFrame(long now)
    {
        _lastEcoDxFrameTick = now;
    }



    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void EnsureRawFrame(int w, int h)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void CleanupAssemblies(long now)
    {
    }

    /// <summary>
    /// Reads a "WxH" screen field such as "1920x1080" into ScreenW 1920 and ScreenH 1080; entries
    /// are trimmed, so "1920 x 1080" also works. Anything else leaves the existing values, which
    /// are 0 on a new PeerInfoDto.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ParseScreen(string value, PeerInfoDto p)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        var split = value.Split('x', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (split.Length != 2 || !int.TryParse(split[0], out var w) || !int.TryParse(split[1], out var h))
            return;
        p.ScreenW = w;
        p.ScreenH = h;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void StartP2PDirectDataTest(string token, int sid, int peerId, IPEndPoint endpoint, string source, [System.Runtime.CompilerServices.CallerMemberNameAttribute] string from = "")
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ClearP2PDirect(string reason, [System.Runtime.CompilerServices.CallerMemberNameAttribute] string from = "")
    {
    }

    /// <summary>
    /// Adds each host:port token of a list separated by whitespace, ';', ',' or '|'. A token must
    /// split on ':' into exactly two parts, so IPv6 literals are skipped. The port must be in
    /// 1..65535 and the host must pass P2PAddressUtils.TryGetDiscoveryRoutableAddress. An address
    /// and port already in the list is not added twice.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void AddEndpoint(List<IPEndPoint> endpoints, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        foreach (var token in value.Split(new[] { ' ', '\t', '\r', '\n', ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var split = token.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length != 2 || !int.TryParse(split[^1], out var port) || port < 1 || port > IPEndPoint.MaxPort)
                continue;
            if (!P2PAddressUtils.TryGetDiscoveryRoutableAddress(split[0], out var addr))
                continue;

            var ep = new IPEndPoint(addr, port);
            if (endpoints.All(x => !x.Address.Equals(ep.Address) || x.Port != ep.Port))
                endpoints.Add(ep);
        }
    }


    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Touch()
    {
        LastActivityTick = Environment.TickCount64;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void MarkFrame()
    {
        LastFrameTick = Environment.TickCount64;
    }
    /// <summary>
    /// Set true only after the reader and writer exist, and false at the start of Cleanup;
    /// RequestFrameAsync and PollQueue send nothing while it is false.
    /// </summary>
    public bool IsConnected
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get;
        private set;
    }
    /// <summary>
    /// "TLS" when the control stream is encrypted, otherwise "plain"; set during ConnectAsync.
    /// </summary>
    public string SecurityStatusShort
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get;
        private set;
    }

    // Relay protocol (README, "The relay protocol"): UTF-8 text lines; binary packets travel as
    // "ADMINBIN <base64>" lines, their first byte being the packet type.
    private const byte PacketCaptureChunk = 70;
    private const byte PacketTileChunk = 71;
    private Task? _receiveTask;
    /// <summary>
    /// Counts PASSWORD prompts in the current connection; only the first one uses the stored guest
    /// password.
    /// </summary>
    private int _passwordAttempts;
    private string _passwordPrompt = "Session password";
    /// <summary>
    /// 0 while the connection is live; set to 1 by CloseAsync, by a CLOSE line or at the end of the
    /// receive loop. Whichever sets it first decides whether the receive loop treats the ending as
    /// expected.
    /// </summary>
    private int _closedByUs;

    /// <summary>
    /// Each setter adds a subscriber rather than replacing one, so assigning the same handler twice
    /// makes it run twice.
    /// </summary>
    public Action<string> StatusHandler { set => OnStatus += value; }
    public Action<string> SessionClosedHandler { set => OnSessionClosed += value; }
    public Action<string> TransportDisconnectedHandler { set => OnDisconnected += value; }
    public Action<int> AcceptedHandler { set => OnSessionAccepted += value; }
    public Action<byte[]> FrameImageHandler { set => OnFrameImage += value; }
    public Action<int, int, byte[]> RawFrameHandler { set => OnRawBgraFrame += value; }
    public Action<int, int, int, int, byte[]> TileHandler { set => OnTileImage += value; }
    /// <summary>Asked for the session password with a prompt text; null cancels.</summary>
    public Func<string, Task<string?>> PasswordHandler
    {
        // Each assignment subscribes a wrapper that asks for a password using the latest prompt
        // text. A null answer closes the session with BYE and the "Password not given" reason; any
        // other answer is sent as a PASS line.
        set => OnMachinePasswordRequired += async () =>
        {
            string? password = await value(_passwordPrompt).ConfigureAwait(false);
            if (password == null)
                await CloseAsync(true, "Password not given").ConfigureAwait(false);
            else
                await SendLineAsync("PASS " + password).ConfigureAwait(false);
        };
    }
    /// <summary>Told when the remote keyboard input state changes.</summary>
    public Action<bool>? KeyboardStateHandler { get; set; }

    public sealed record DebugState(bool DebugEnabled);

    public DebugState GetDebug() => new(RuntimeDebugLogging.Enabled);

    public void ToggleDebug() => RuntimeDebugLogging.SetEnabled(!RuntimeDebugLogging.Enabled);

    /// <summary>
    /// Debug lines go to RuntimeDebugLogging under the "session" category.
    /// </summary>
    private void Log(string line)
    {
        RuntimeDebugLogging.LogLocal("session", line);
    }

    /// <summary>
    /// Connects to the relay (first reachable host of the list), TLS first and plain after, then
    /// asks for the target machine. Password and acceptance arrive through the events.
    /// </summary>
    public async Task ConnectAsync(string relayHosts, int port, string targetMachineId, string? password, bool guest, CancellationToken ct = default)
    {
        // Tears down any previous connection without BYE and without a closed event, so the old
        // receive loop ends quietly.
        await CloseAsync(false, null).ConfigureAwait(false);
        // Linked source: either the caller's token or Cleanup's Cancel stops the receive loop
        // started below.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _closedByUs = 0;
        _passwordAttempts = 0;
        _guestControlClient = guest;
        // An empty password counts as none, so the first PASSWORD prompt goes to the handler
        // instead of sending an empty PASS.
        _guestAccessPassword = string.IsNullOrEmpty(password) ? null : password;
        _pendingTargetDeviceId = targetMachineId;
        ResetSessionRouteState();
        ResetCaptureDependencyState();

        // Returns null when no secure connection was made, in which case the plain failover
        // connect below is used and control traffic is unencrypted.
        SecureTransportConnection? secure = await SecureTransport.TryConnectAsync(relayHosts, port, _cts.Token).ConfigureAwait(false);
        if (secure != null)
        {
            (_tcp, _networkStream, _sslStream, _stream) = (secure.Tcp, secure.NetworkStream, secure.SslStream, secure.Stream);
            _controlEncrypted = SecureTransportConnection.Encrypted;
        }
        else
        {
            _tcp = await EViewServerFailover.ConnectAsync(relayHosts, port, _cts.Token).ConfigureAwait(false);
            _networkStream = _tcp.GetStream();
            _sslStream = null;
            _stream = _networkStream;
            _controlEncrypted = false;
        }
        SecurityStatusShort = _controlEncrypted ? "TLS" : "plain";
        _reader = new StreamReader(_stream, new System.Text.UTF8Encoding(false));
        // AutoFlush sends each line immediately. "\n" matches the line protocol, and UTF-8 without
        // a BOM keeps a byte-order mark from being prefixed to the first line.
        _writer = new StreamWriter(_stream, new System.Text.UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        IsConnected = true;
        Touch();
        OnStatus?.Invoke("Connected to relay (" + SecurityStatusShort + ")");
        // HELLO identifies this viewer before CONNECT names the target; both are sent before the
        // receive loop starts, so the relay's replies are read only after these two lines are
        // written.
        await SendLineAsync("HELLO viewer " + PhoneMachineId.Current).ConfigureAwait(false);
        await SendLineAsync("CONNECT " + targetMachineId).ConfigureAwait(false);
        // The token is captured here so the loop stays tied to this connection even if a later
        // ConnectAsync replaces _cts.
        CancellationToken token = _cts.Token;
        _receiveTask = Task.Run(() => ReceiveLoopAsync(token));
    }

    private async Task SendLineAsync(string line)
    {
        // Snapshot of the writer, so a Cleanup that nulls the field mid-call cannot cause a null
        // dereference. Throws InvalidOperationException when not connected and TimeoutException
        // when the lock is not free within 5 s; the write itself has no timeout.
        StreamWriter? writer = _writer;
        if (writer == null) throw new InvalidOperationException("Not connected");
        if (!await _sendLock.WaitAsync(SendTimeoutMs).ConfigureAwait(false))
            throw new TimeoutException("Send timed out");
        try
        {
            await writer.WriteLineAsync(line).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Frames a binary packet as the type byte followed by the payload, base64-encodes it and sends
    /// it after the ReliableRelayCommand prefix. A capture ack with a 4-byte payload becomes 5
    /// bytes, or 8 base64 characters.
    /// </summary>
    private Task SendPacketAsync(byte type, params byte[] payload)
    {
        var packet = new byte[1 + payload.Length];
        packet[0] = type;
        payload.CopyTo(packet, 1);
        return SendLineAsync(RemoteAdminProtocol.ReliableRelayCommand + " " + Convert.ToBase64String(packet));
    }

    /// <summary>
    /// Packs ints as consecutive 4-byte little-endian values, matching how HandlePacket reads
    /// headers; Ints(1, 2) gives 01 00 00 00 02 00 00 00.
    /// </summary>
    private static byte[] Ints(params int[] values)
    {
        var bytes = new byte[values.Length * 4];
        for (int i = 0; i < values.Length; i++)
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(i * 4), values[i]);
        return bytes;
    }

    /// <summary>
    /// Reads lines until the stream ends, cancellation is requested or a CLOSE arrives. Each line
    /// splits at its first space into a command and an argument, and commands not listed are
    /// ignored. The listed I/O, disposal, cancellation and base64 errors turn into a "Connection
    /// lost" reason.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        string reason = "Connection closed";
        try
        {
            while (!ct.IsCancellationRequested)
            {
                string? line = await _reader!.ReadLineAsync(ct).ConfigureAwait(false);
                if (line == null)
                    break;
                Touch();
                string[] parts = line.Split(' ', 2);
                string arg = parts.Length > 1 ? parts[1] : "";
                switch (parts[0])
                {
                    case "WELCOME":
                        MyId = int.TryParse(arg, out int id) ? id : 0;
                        OnHello?.Invoke(MyId, 0);
                        break;
                    case "PEER":
                        var peer = new PeerInfoDto();
                        // PEER arguments are space-separated key=value pairs with URL-escaped
                        // values; unknown keys are skipped, and a missing or non-numeric id leaves
                        // Id at 0.
                        foreach (string pair in arg.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] kv = pair.Split('=', 2);
                            string value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                            switch (kv[0])
                            {
                                case "id": peer.Id = int.TryParse(value, out int pid) ? pid : 0; break;
                                case "role": peer.Role = value; break;
                                case "name": peer.Name = value; break;
                                case "device": peer.DeviceId = value; break;
                                case "screen": ParseScreen(value, peer); break;
                            }
                        }
                        // The last PEER line received becomes the pending target, and its screen
                        // size replaces RemoteW and RemoteH, even when it is 0 x 0.
                        _peerDeviceIds[peer.Id] = peer.DeviceId;
                        _pendingTargetId = peer.Id;
                        (RemoteW, RemoteH) = (peer.ScreenW, peer.ScreenH);
                        OnStatus?.Invoke("Found " + (peer.Name ?? peer.DeviceId));
                        break;
                    case "PASSWORD":
                        // The relay asks again after a wrong password ("PASSWORD wrong") and closes
                        // the session after too many.
                        _passwordPrompt = arg == "wrong" ? "Wrong password, try again" : "Session password";
                        // The first prompt reuses the guest password when there is one. Later
                        // prompts go to the password handler without awaiting it, so the loop
                        // keeps reading while the user types. With no handler the session is
                        // closed with BYE.
                        if (_passwordAttempts++ == 0 && _guestAccessPassword != null)
                            await SendLineAsync("PASS " + _guestAccessPassword).ConfigureAwait(false);
                        else if (OnMachinePasswordRequired != null)
                            _ = OnMachinePasswordRequired.Invoke();
                        else
                            await CloseAsync(true, "Password required").ConfigureAwait(false);
                        break;
                    case "ACCEPT":
                        // A non-numeric session id becomes 0, and tiles are then ignored by
                        // ApplyTileImageAsync.
                        ApplyServerRoute(int.TryParse(arg, out int sid) ? sid : 0, SessionRouteMode.Relay);
                        OnSessionAccepted?.Invoke(CurrentSid);
                        break;
                    case "ADMINBIN":
                        // Malformed base64 throws FormatException, which the catch below turns
                        // into a lost connection.
                        HandlePacket(Convert.FromBase64String(arg));
                        break;
                    case "ERROR":
                        OnStatus?.Invoke(arg);
                        break;
                    case "CLOSE":
                        // Marks the close as handled and returns from inside the try, so the tail
                        // below does not run and OnDisconnected is not raised; OnSessionClosed
                        // carries the relay's reason instead.
                        reason = arg.Length > 0 ? arg : "Session closed";
                        Interlocked.Exchange(ref _closedByUs, 1);
                        Cleanup();
                        OnSessionClosed?.Invoke(reason);
                        return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is OperationCanceledException || ex is FormatException)
        {
            reason = "Connection lost: " + ex.Message;
        }
        // Exchange returns the previous flag: 1 means CloseAsync already ended the session on
        // purpose, so only an unexpected end raises OnDisconnected.
        bool expected = Interlocked.Exchange(ref _closedByUs, 1) == 1;
        Cleanup();
        if (!expected)
            OnDisconnected?.Invoke(reason);
    }

    /// <summary>
    /// Routes a decoded packet by its first byte; an empty packet reads as type 0 and, like any
    /// other type, is ignored. The length guards make every header int readable and require at
    /// least one payload byte. The tile header is 1 + 9 × 4 = 37 bytes. The capture header is 1 + 4
    /// + 1 + 6 × 4 = 30 bytes.
    /// </summary>
    private void HandlePacket(byte[] p)
    {
        int I(int at) => BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(at, 4));
        switch (p.Length > 0 ? p[0] : 0)
        {
            case PacketTileChunk when p.Length > 37:
                // [71][tileKey][x][y][w][h][totalLen][chunkSize][chunkIndex][chunkCount][bytes]
                HandleTileChunk(I(1), I(5), I(9), I(13), I(17), I(21), I(25), I(29), I(33), p, 37, p.Length - 37);
                break;
            case PacketCaptureChunk when p.Length > 30:
                // [70][seq][kind][w][h][totalLen][chunkSize][chunkIndex][chunkCount][bytes]
                HandleCaptureChunk(I(1), p[5], I(6), I(10), I(14), I(18), I(22), I(26), p, 30, p.Length - 30);
                break;
        }
    }

    /// <summary>
    /// One chunk of a full capture: [seq][kind: 0 encoded image, 1 raw BGRA][w][h][totalLen]
    /// [chunkSize][chunkIndex][chunkCount][bytes].
    /// </summary>
    private void HandleCaptureChunk(int seq, byte kind, int w, int h, int totalLen, int chunkSize, int chunkIndex, int chunkCount, byte[] data, int offset, int len)
    {
        if (totalLen <= 0 || totalLen > MaxCaptureAssemblyBytes || chunkSize <= 0 || chunkCount <= 0 || chunkCount > MaxCaptureChunkCount)
            return;
        if (w <= 0 || h <= 0 || w > MaxFrameDimension || h > MaxFrameDimension || (kind == 1 && (long)w * h * 4 > MaxDecodedFrameBytes))
            return;
        if (!_captureAsm.TryGetValue(seq, out CaptureAssembly? a))
        {
            // Trimming runs only when a new sequence starts, before its buffer is allocated.
            TrimPendingCaptureAssemblies(totalLen);
            a = new CaptureAssembly
            {
                CaptureKind = kind, W = w, H = h, TotalLen = totalLen, ChunkSize = chunkSize, ChunkCount = chunkCount,
                Buf = new byte[totalLen], Got = new bool[chunkCount], CreatedTick = Environment.TickCount64
            };
            _captureAsm[seq] = a;
        }
        if (chunkIndex < 0 || chunkIndex >= a.ChunkCount)
            return;
        // There is no separate offset check here: when off is at or past TotalLen, n is zero or
        // negative and the chunk is dropped. With chunkSize 65536, index 2 and TotalLen 150000, n
        // is min(len, 18928).
        long off = (long)chunkIndex * a.ChunkSize;
        int n = (int)Math.Min(len, a.TotalLen - off);
        if (n <= 0)
            return;
        if (!a.Got![chunkIndex])
        {
            a.Got[chunkIndex] = true;
            a.GotCount++;
            Array.Copy(data, offset, a.Buf!, (int)off, n);
        }
        a.LastTick = Environment.TickCount64;
        // Nothing happens for the frame until every chunk index has been seen at least once.
        if (a.GotCount < a.ChunkCount)
            return;
        _captureAsm.Remove(seq);
        RecordAdaptiveAssembly(a.CreatedTick);
        Interlocked.Increment(ref _adaptiveWindowCompletedFrames);
        Interlocked.Add(ref _adaptiveWindowBytes, a.Buf!.Length);
        (RemoteW, RemoteH) = (a.W, a.H);
        MarkFrame();
        // Kind 1 is kept as the latest raw BGRA frame with its size; any other kind is passed on
        // as an encoded image.
        if (a.CaptureKind == 1)
        {
            _rawFrame = a.Buf;
            (_rawW, _rawH) = (a.W, a.H);
            OnRawBgraFrame?.Invoke(a.W, a.H, a.Buf);
        }
        else
        {
            OnFrameImage?.Invoke(a.Buf);
        }
        // The applied sequence and the ack bookkeeping move together, because every completed
        // capture is acked at once.
        _lastAppliedCaptureSequence = seq;
        _lastCaptureAckSentSequence = seq;
        _lastCaptureAckSentTick = Environment.TickCount64;
        // Not awaited; a failed ack is only logged and does not affect the frame already
        // delivered.
        _ = SendPacketAsync(PacketCaptureAck, Ints(seq)).ContinueWith(t => Log("capture ack failed: " + t.Exception?.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>A completed tile goes to the page only while its session is current.</summary>
    private Task ApplyTileImageAsync(int x, int y, int w, int h, byte[] bytes, int sid, string from, int attempt)
    {
        // A sid captured when the tile was assembled must still equal CurrentSid; tiles that
        // finish after a reconnect or before ACCEPT are dropped silently.
        if (sid != CurrentSid || CurrentSid == 0)
            return Task.CompletedTask;
        MarkFrame();
        Log($"tile {x},{y} {w}x{h} from {from} attempt {attempt}");
        OnTileImage?.Invoke(x, y, w, h, bytes);
        return Task.CompletedTask;
    }

    /// <summary>Asks for the whole screen (full) or for what changed since the last update.</summary>
    public Task RequestFrameAsync(bool full) => IsConnected ? SendPacketAsync(PacketCaptureForceFull, (byte)(full ? 1 : 0), 0) : Task.CompletedTask;

    /// <summary>
    /// Asks the relay for the next change of the screen, which it sends as one tile as soon as
    /// there is one. afterTile tells a follow-up poll from the first one.
    /// </summary>
    public Task PollQueue(bool afterTile = true) => IsConnected ? SendPacketAsync(PacketCaptureForceFull, 0, (byte)(afterTile ? 1 : 0)) : Task.CompletedTask;

    /// <summary>
    /// Moves the remote pointer to x,y with the given button mask (1 left, 2 right); a change of
    /// the mask presses or releases. wheel scrolls.
    /// </summary>
    public Task SendPointerAsync(int x, int y, int buttons, bool dragStart = false, int wheel = 0)
    {
        // A non-zero wheel sends only a wheel packet of x, y and wheel, and buttons and dragStart
        // are then not sent. Otherwise the button packet carries x and y as 4-byte ints plus one
        // byte each for the button mask, truncated to a byte, and the drag flag.
        Log($"pointer {x},{y} buttons={buttons} dragStart={dragStart} wheel={wheel}");
        if (wheel != 0)
            return SendPacketAsync(RemoteAdminProtocol.MouseWheelPacketType, Ints(x, y, wheel));
        return SendPacketAsync(RemoteAdminProtocol.MouseButtonPacketType, [.. Ints(x, y), (byte)buttons, (byte)(dragStart ? 1 : 0)]);
    }

    public async Task RightClickAsync(int x, int y)
    {
        // Move first, then press with mask 2 and release with mask 0; the release is the change of
        // mask that completes the click.
        await SendPacketAsync(RemoteAdminProtocol.MouseMovePacketType, Ints(x, y)).ConfigureAwait(false);
        await SendPointerAsync(x, y, 2).ConfigureAwait(false);
        await SendPointerAsync(x, y, 0).ConfigureAwait(false);
    }

    /// <summary>
    /// The second byte is a repeat count, as in SendBackspaceAsync; a plain key code is sent once.
    /// </summary>
    public Task SendKeyCodeAsync(byte virtualKey) => SendPacketAsync(RemoteAdminProtocol.KeyPacketType, virtualKey, 1);

    /// <summary>
    /// The count is clamped into one byte: 300 becomes 255 and 0 becomes 1.
    /// </summary>
    public Task SendBackspaceAsync(int count = 1) => SendPacketAsync(RemoteAdminProtocol.KeyPacketType, (byte)AppConfig.Keyboard.Backspace, (byte)Math.Clamp(count, 1, 255));

    /// <summary>
    /// Unlike RequestFrameAsync, these input methods do not check IsConnected; when there is no
    /// writer, SendLineAsync throws InvalidOperationException.
    /// </summary>
    public Task SendTextAsync(string text) => string.IsNullOrEmpty(text) ? Task.CompletedTask : SendPacketAsync(RemoteAdminProtocol.TextPacketType, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>The phone keyboard's state is local: it is reported back through KeyboardStateHandler.</summary>
    public Task SetKeyboardActiveAsync(bool active)
    {
        // Nothing is sent to the relay here.
        KeyboardStateHandler?.Invoke(active);
        return Task.CompletedTask;
    }

    /// <summary>Ends the session; with bye the relay is told first.</summary>
    public async Task CloseAsync(bool sendBye, string? reason)
    {
        // With no writer there is nothing to close; this also keeps a second close from raising
        // OnSessionClosed again.
        if (_writer == null)
            return;
        // Set before BYE, so the receive loop ending because of this close counts as expected and
        // does not raise OnDisconnected.
        Interlocked.Exchange(ref _closedByUs, 1);
        if (sendBye)
        {
            // Only I/O, disposal and send-timeout failures are swallowed, so a dead connection
            // still gets cleaned up below.
            try { await SendLineAsync("BYE").ConfigureAwait(false); } catch (IOException) { } catch (ObjectDisposedException) { } catch (TimeoutException) { }
        }
        Cleanup();
        if (reason != null)
            OnSessionClosed?.Invoke(reason);
    }

    /// <summary>
    /// Cancels the linked token first so the receive loop stops, then disposes the stream and the
    /// socket. The listed exceptions from those calls are swallowed. Clearing the fields makes
    /// later SendLineAsync calls throw "Not connected" and lets a repeated Cleanup pass through
    /// harmlessly.
    /// </summary>
    private void Cleanup()
    {
        IsConnected = false;
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        try { _stream?.Dispose(); } catch (IOException) { }
        try { _tcp?.Dispose(); } catch (SocketException) { }
        _writer = null;
        _reader = null;
        _stream = null;
        _sslStream = null;
        _networkStream = null;
        _tcp = null;
    }

    /// <summary>
    /// Peer description parsed from a PEER line; the shown parsing fills only Id, Role, Name,
    /// DeviceId, ScreenW and ScreenH.
    /// </summary>
    public sealed class PeerInfoDto
    {
        public int Id
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
        public string Role
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
        public string Udp
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
        public string Name
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
        public string Login
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
        public string DeviceId
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
        public string Version
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
        public string Remote
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
        public int ScreenW
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
        public int ScreenH
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
        public long SeenMs
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
        public long PingMs
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
        public long PongMs
        {
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set;
        }
    }

    /// <summary>
    /// Reassembly state for one tile. Buf holds TotalLen bytes, Got has one flag per chunk, and
    /// GotCount counts distinct chunks received. CreatedTick drives expiry, eviction order and
    /// assembly timing, and LastTick is refreshed on every chunk.
    /// </summary>
    private sealed class TileAssembly
    {
#pragma warning disable CS0649
        public int X;
        public int Y;
        public int W;
        public int H;
        public int TotalLen;
        public int ChunkSize;
        public int ChunkCount;
        public byte[]? Buf;
        public bool[]? Got;
        public int GotCount;
        public long LastTick;
        public long CreatedTick;
#pragma warning restore CS0649
    }

    /// <summary>
    /// Reassembly state for one full capture, laid out like TileAssembly; CaptureKind 1 means raw
    /// BGRA pixels and any other value an encoded image.
    /// </summary>
    private sealed class CaptureAssembly
    {
#pragma warning disable CS0649
        public byte CaptureKind;
        public int W;
        public int H;
        public int TotalLen;
        public int ChunkSize;
        public int ChunkCount;
        public byte[]? Buf;
        public bool[]? Got;
        public int GotCount;
        public long LastTick;
        public long CreatedTick;
#pragma warning restore CS0649
    }

    /// <summary>
    /// Hint about the remote peer for a direct session: session, token, key, identity and the
    /// peer's public and LAN addresses and ports.
    /// </summary>
    private sealed class P2PPeerHint
    {
#pragma warning disable CS0649
        public int Sid;
        public string? Token;
        public string? CryptoKey;
        public int PeerId;
        public string? PeerRole;
        public string? PeerName;
        public string? PeerPublicUdp;
        public string? PeerPublicTcp;
        public string? PeerLan;
        public string? PeerLans;
        public int PeerP2PUdp;
        public int PeerP2PTcp;
        public string? Reason;
#pragma warning restore CS0649
    }
}
