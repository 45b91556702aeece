/*
 * Stand-in for the eView relay and the remote computers behind it (a server that commands other
 * machines is not rebuilt). Machines are given on the command line (id, optional session
 * password); each keeps a real framebuffer drawn with SkiaSharp that shows the input it received:
 * a click leaves a dot where it landed, a right click a square, a drag its line, typed text is
 * drawn, Enter starts a line, Backspace deletes, Tab indents, Esc clears the line. It speaks the
 * relay protocol of the README: a full frame on request, the changed rectangle as a tile on poll,
 * the password asked for and a wrong one refused, closing on bye.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using pl.elmetix.eViewCore;
using SkiaSharp;

namespace EViewRelay;

public sealed class RemoteMachine
{
    public const int Width = 800, Height = 600;
    private readonly SKBitmap _marks = new(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul);
    private readonly List<StringBuilder> _lines = new() { new StringBuilder() };
    private SKPointI _pointer, _pressedAt;
    private int _buttons;

    public RemoteMachine(string id, string? password)
    {
        Id = id;
        Password = password;
        using var canvas = new SKCanvas(_marks);
        canvas.Clear(new SKColor(0x1E, 0x3A, 0x5F));
        using var font = new SKFont(SKTypeface.Default, 22);
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        canvas.DrawText("Remote computer " + id, 20, 36, font, paint);
        Render();
    }

    public string Id { get; }
    public string? Password { get; }
    /// <summary>The screen as the remote computer shows it.</summary>
    public SKBitmap Screen { get; } = new(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul);
    public string Text { get { lock (this) return string.Join("\n", _lines); } }
    /// <summary>Every input applied, in order, e.g. "click 10,20", "text ab", "key 13".</summary>
    public ConcurrentQueue<string> Log { get; } = new();
    public event Action? Changed;

    public static RemoteMachine Parse(string spec)
    {
        string[] parts = spec.Split(':', 2);
        return new RemoteMachine(parts[0], parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null);
    }

    public byte[] Png()
    {
        lock (this) return Screen.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    private void Render()
    {
        using var canvas = new SKCanvas(Screen);
        canvas.DrawBitmap(_marks, 0, 0);
        using var font = new SKFont(SKTypeface.Default, 20);
        using var paint = new SKPaint { Color = SKColors.Yellow, IsAntialias = true };
        for (int i = 0; i < _lines.Count; i++)
            canvas.DrawText(_lines[i].ToString(), 20, 80 + i * 26, font, paint);
    }

    private void Mark(Action<SKCanvas> draw)
    {
        using var canvas = new SKCanvas(_marks);
        draw(canvas);
    }

    /// <summary>Applies one input packet (RemoteAdminProtocol types) to the screen.</summary>
    public void Apply(byte[] p)
    {
        int I(int at) => BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(at, 4));
        lock (this)
        {
            switch (p[0])
            {
                case RemoteAdminProtocol.MouseMovePacketType when p.Length >= 9:
                    _pointer = new SKPointI(I(1), I(5));
                    break;
                case RemoteAdminProtocol.MouseButtonPacketType when p.Length >= 10:
                    var at = new SKPointI(I(1), I(5));
                    int buttons = p[9];
                    if ((buttons & 1) != 0 && (_buttons & 1) == 0)
                        _pressedAt = at;
                    else if ((buttons & 1) != 0 && at != _pointer)
                        Mark(c => c.DrawLine(_pointer, at, new SKPaint { Color = SKColors.Cyan, StrokeWidth = 3 }));
                    else if ((buttons & 1) == 0 && (_buttons & 1) != 0)
                    {
                        if (Math.Abs(at.X - _pressedAt.X) + Math.Abs(at.Y - _pressedAt.Y) <= 2)
                        {
                            Mark(c => c.DrawCircle(at.X, at.Y, 6, new SKPaint { Color = SKColors.Red, IsAntialias = true }));
                            Log.Enqueue($"click {at.X},{at.Y}");
                        }
                        else
                        {
                            Log.Enqueue($"drag {_pressedAt.X},{_pressedAt.Y} -> {at.X},{at.Y}");
                        }
                    }
                    if ((buttons & 2) != 0 && (_buttons & 2) == 0)
                    {
                        Mark(c => c.DrawRect(at.X - 6, at.Y - 6, 12, 12, new SKPaint { Color = SKColors.LimeGreen }));
                        Log.Enqueue($"right-click {at.X},{at.Y}");
                    }
                    _buttons = buttons;
                    _pointer = at;
                    break;
                case RemoteAdminProtocol.TextPacketType:
                    string text = Encoding.UTF8.GetString(p, 1, p.Length - 1);
                    _lines[^1].Append(text);
                    Log.Enqueue("text " + text);
                    break;
                case RemoteAdminProtocol.KeyPacketType when p.Length >= 2:
                    int count = p.Length >= 3 ? Math.Max(1, (int)p[2]) : 1;
                    for (int i = 0; i < count; i++)
                        Key(p[1]);
                    Log.Enqueue("key " + p[1] + (count > 1 ? " x" + count : ""));
                    break;
                default:
                    return;
            }
            Render();
        }
        Changed?.Invoke();
    }

    private void Key(byte vk)
    {
        StringBuilder line = _lines[^1];
        switch (vk)
        {
            case 0x0D: _lines.Add(new StringBuilder()); break;
            case 0x09: line.Append("    "); break;
            case 0x1B: line.Clear(); break;
            case 0x08:
                if (line.Length > 0) line.Length--;
                else if (_lines.Count > 1) _lines.RemoveAt(_lines.Count - 1);
                break;
        }
    }
}

public sealed class Relay : IDisposable
{
    private const int ChunkBytes = 48 * 1024;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<ViewerConnection, byte> _viewers = new();
    private int _nextId, _nextSid;

    public Relay(int port, IEnumerable<RemoteMachine> machines)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        Machines = machines.ToDictionary(m => m.Id);
    }

    public IReadOnlyDictionary<string, RemoteMachine> Machines { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
                catch (Exception) when (_cts.IsCancellationRequested) { return; }
                var viewer = new ViewerConnection(this, client, Interlocked.Increment(ref _nextId));
                _viewers[viewer] = 0;
                _ = viewer.RunAsync(_cts.Token).ContinueWith(_ => _viewers.TryRemove(viewer, out byte _));
            }
        });
    }

    internal int NextSid() => Interlocked.Increment(ref _nextSid);

    /// <summary>The remote side ends every session with the machine; returns how many.</summary>
    public int CloseSessions(string machineId)
    {
        int closed = 0;
        foreach (ViewerConnection viewer in _viewers.Keys.Where(v => v.Machine?.Id == machineId))
        {
            viewer.Close("Session closed by the remote computer");
            closed++;
        }
        return closed;
    }

    /// <summary>Tells the WebServer the machines are online, as their agents would, every 30 s.</summary>
    public async Task ReportOnlineAsync(string apiBaseUrl, CancellationToken ct)
    {
        using var client = new api(apiBaseUrl);
        long started = Environment.TickCount64;
        while (!ct.IsCancellationRequested)
        {
            foreach (RemoteMachine machine in Machines.Values)
            {
                try { await client.WriteMachineTelemetryAsync(machine.Id, "relay-" + machine.Id, "online", (Environment.TickCount64 - started) / 1000, ct); }
                catch (Exception ex) when (ex is HttpRequestException || ex is EViewException) { Console.WriteLine("telemetry: " + ex.Message); }
            }
            await Task.Delay(30_000, ct);
        }
    }

    internal static IEnumerable<byte[]> Chunks(byte type, byte[] header, byte[] data)
    {
        int count = Math.Max(1, (data.Length + ChunkBytes - 1) / ChunkBytes);
        for (int i = 0; i < count; i++)
        {
            int offset = i * ChunkBytes, len = Math.Min(ChunkBytes, data.Length - offset);
            var packet = new byte[1 + header.Length + 12 + len];
            packet[0] = type;
            header.CopyTo(packet, 1);
            int at = 1 + header.Length;
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(at), ChunkBytes);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(at + 4), i);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(at + 8), count);
            Array.Copy(data, offset, packet, at + 12, len);
            yield return packet;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        foreach (ViewerConnection viewer in _viewers.Keys) viewer.Close(null);
    }
}

/// <summary>One viewer's connection: the text lines of the relay protocol.</summary>
internal sealed class ViewerConnection(Relay relay, TcpClient client, int id)
{
    private const int MaxPasswordAttempts = 3;
    private readonly SemaphoreSlim _send = new(1, 1);
    private StreamWriter? _writer;
    private SKBitmap? _sent;
    private int _captureSeq, _tileKey, _passwordAttempts, _sid;
    private bool _pollWaiting;

    public RemoteMachine? Machine { get; private set; }

    public async Task RunAsync(CancellationToken ct)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            // A TLS client hello (0x16) gets no answer: this stand-in speaks plain text only.
            byte[] first = new byte[1];
            if (await stream.ReadAsync(first, ct) != 1 || first[0] == 0x16)
                return;
            var reader = new StreamReader(new PrefixStream(first[0], stream), new UTF8Encoding(false));
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            try
            {
                string? line;
                while ((line = await reader.ReadLineAsync(ct)) != null)
                {
                    string[] parts = line.Split(' ', 2);
                    string arg = parts.Length > 1 ? parts[1] : "";
                    switch (parts[0])
                    {
                        case "HELLO": await Send("WELCOME " + id); break;
                        case "CONNECT": await ConnectAsync(arg); break;
                        case "PASS": await PasswordAsync(arg); break;
                        case "ADMINBIN" when _sid != 0: await PacketAsync(Convert.FromBase64String(arg)); break;
                        case "BYE": return;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException || ex is FormatException) { }
            finally
            {
                if (Machine != null) Machine.Changed -= OnChanged;
            }
        }
    }

    private async Task Send(string line)
    {
        await _send.WaitAsync();
        try { await _writer!.WriteLineAsync(line); }
        finally { _send.Release(); }
    }

    private Task SendPacket(byte[] packet) => Send(RemoteAdminProtocol.ReliableRelayCommand + " " + Convert.ToBase64String(packet));

    public void Close(string? reason)
    {
        try
        {
            if (reason != null) Send("CLOSE " + reason).Wait(2000);
            client.Close();
        }
        catch (Exception ex) when (ex is IOException || ex is AggregateException || ex is ObjectDisposedException) { }
    }

    private async Task ConnectAsync(string machineId)
    {
        if (!relay.Machines.TryGetValue(machineId.Trim(), out RemoteMachine? machine))
        {
            await Send("CLOSE Unknown or offline machine " + machineId);
            client.Close();
            return;
        }
        Machine = machine;
        await Send($"PEER id={id + 1000} role=host name={Uri.EscapeDataString("Remote computer " + machine.Id)} device={Uri.EscapeDataString(machine.Id)} screen={RemoteMachine.Width}x{RemoteMachine.Height}");
        if (machine.Password == null) await AcceptAsync();
        else await Send("PASSWORD");
    }

    private async Task PasswordAsync(string password)
    {
        if (Machine?.Password == null || _sid != 0) return;
        if (password == Machine.Password) { await AcceptAsync(); return; }
        if (++_passwordAttempts >= MaxPasswordAttempts)
        {
            await Send("CLOSE Wrong password");
            client.Close();
            return;
        }
        await Send("PASSWORD wrong");
    }

    private async Task AcceptAsync()
    {
        _sid = relay.NextSid();
        Machine!.Changed += OnChanged;
        await Send("ACCEPT " + _sid);
    }

    private void OnChanged()
    {
        if (_pollWaiting) _ = SendChangesAsync();
    }

    private async Task PacketAsync(byte[] p)
    {
        if (p.Length == 0) return;
        switch (p[0])
        {
            case 61 when p.Length >= 3:
                if (p[1] == 1) await SendFullAsync();
                else await SendChangesAsync();
                break;
            case 73:
                break;
            default:
                Machine!.Apply(p);
                break;
        }
    }

    /// <summary>The whole screen as PNG in capture chunks: [seq][kind 0][w][h][totalLen].</summary>
    private async Task SendFullAsync()
    {
        byte[] png;
        lock (Machine!)
        {
            _sent?.Dispose();
            _sent = Machine.Screen.Copy();
            png = _sent.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        }
        var header = new byte[1 + 4 * 4 + 4];
        BinaryPrimitives.WriteInt32LittleEndian(header, ++_captureSeq);
        header[4] = 0;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(5), RemoteMachine.Width);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(9), RemoteMachine.Height);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(13), png.Length);
        foreach (byte[] packet in Relay.Chunks(70, header[..17], png))
            await SendPacket(packet);
    }

    /// <summary>
    /// The rectangle that changed since the last frame or tile sent, as one PNG tile; with no
    /// change the poll waits for the next one.
    /// </summary>
    private async Task SendChangesAsync()
    {
        if (_sent == null) { await SendFullAsync(); return; }
        byte[] png;
        SKRectI box;
        lock (Machine!)
        {
            box = ChangedBox(_sent, Machine.Screen);
            _pollWaiting = box.IsEmpty;
            if (box.IsEmpty) return;
            using var tile = new SKBitmap(box.Width, box.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            Machine.Screen.ExtractSubset(tile, box);
            png = tile.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            _sent.Dispose();
            _sent = Machine.Screen.Copy();
        }
        byte[] payload = [0, 0, 1, .. png];
        var header = new byte[6 * 4];
        int[] values = [++_tileKey, box.Left, box.Top, box.Width, box.Height, payload.Length];
        for (int i = 0; i < values.Length; i++)
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(i * 4), values[i]);
        foreach (byte[] packet in Relay.Chunks(71, header, payload))
            await SendPacket(packet);
    }

    private static SKRectI ChangedBox(SKBitmap a, SKBitmap b)
    {
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        ReadOnlySpan<uint> pa = a.GetPixelSpan().Length > 0 ? System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(a.GetPixelSpan()) : default;
        ReadOnlySpan<uint> pb = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(b.GetPixelSpan());
        for (int y = 0; y < b.Height; y++)
            for (int x = 0; x < b.Width; x++)
                if (pa[y * b.Width + x] != pb[y * b.Width + x])
                {
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
        return right < 0 ? SKRectI.Empty : new SKRectI(left, top, right + 1, bottom + 1);
    }

    /// <summary>The stream with the first byte, read to tell TLS from plain, put back in front.</summary>
    private sealed class PrefixStream(byte first, Stream inner) : Stream
    {
        private bool _firstRead;
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!_firstRead && count > 0) { _firstRead = true; buffer[offset] = first; return 1; }
            return inner.Read(buffer, offset, count);
        }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (!_firstRead && buffer.Length > 0) { _firstRead = true; buffer.Span[0] = first; return 1; }
            return await inner.ReadAsync(buffer, ct);
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
