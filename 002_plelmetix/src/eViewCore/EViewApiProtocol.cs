/*
 * Shared protocol declarations. FileManagerProtocol holds byte message codes, a transport envelope
 * code with magic bytes, size and count limits, a directory-entry type and binary write helpers
 * for strings and integers. RemoteSystemActionDefinition pairs a RemoteSystemAction with a label
 * and a separator flag. SvcInteractiveProcessRequest and SvcInteractiveProcessResponse are
 * settable message types for an interactive-process exchange. EViewAppType exposes a run id, the
 * current app type and capabilities, and imports the Windows package-name call.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace pl.elmetix.eViewCore;

public static class FileManagerProtocol
{
    /// <summary>
    /// File-manager codes run in order from 100 to 108, one byte each.
    /// </summary>
    public const byte BrowseRequest = 100;
    public const byte BrowseResponse = 101;
    public const byte DownloadRequest = 102;
    public const byte TransferStart = 103;
    public const byte EntryBegin = 104;
    public const byte Chunk = 105;
    public const byte EntryEnd = 106;
    public const byte TransferEnd = 107;
    public const byte Cancel = 108;

    /// <summary>
    /// Type 95 lies below the 100–108 file-manager range, so it cannot be confused with those
    /// codes.
    /// </summary>
    public const byte TransportEnvelopeType = 95;

    private static readonly byte[] TransportEnvelopeMagic;

    /// <summary>
    /// One directory listing item; its write time travels as UTC ticks in a long, not as a
    /// DateTime.
    /// </summary>
    public sealed class Entry
    {
        private string name;
        private string fullPath;
        private bool isDirectory;
        private long size;
        private long lastWriteTimeUtcTicks;

        public string Name { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        public string FullPath { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        public bool IsDirectory { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        public long Size { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

        public long LastWriteTimeUtcTicks { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
    }

    private const byte BrowseMetadataVersion = 2;

    private static readonly byte[] BrowseMetadataMagic;

    /// <summary>
    /// 32 × 1024 = 32,768 bytes per chunk; the browse target is 24 × 1024 = 24,576 bytes.
    /// </summary>
    public const int ChunkBytes = 32 * 1024;

    public const int BrowseChunkTargetBytes = 24 * 1024;

    /// <summary>
    /// 64 × 1024 = 65,536 bytes.
    /// </summary>
    public const int MaxTextBytes = 64 * 1024;

    public const int MaxEntryCount = 100_000;

    /// <summary>
    /// 16 × 1024³ = 17,179,869,184 bytes, more than int.MaxValue; the L on the first factor makes
    /// the whole product long, so it does not overflow as int arithmetic would.
    /// </summary>
    public const long MaxSingleFileBytes = 16L * 1024 * 1024 * 1024;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WriteString(Stream stream, string value)
    {
    }

    /// <summary>
    /// The byte-array overloads take the write position by ref, so one index is shared across
    /// successive calls on the same buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WriteBytes(byte[] data, ref int idx, byte[] value)
    {
    }

    /// <summary>
    /// Stream overloads mirror the byte-array ones for 32-bit and 64-bit integers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WriteI32(Stream stream, int value)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WriteI64(Stream stream, long value)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WriteI32(byte[] data, ref int idx, int value)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WriteI64(byte[] data, ref int idx, long value)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static FileManagerProtocol()
    {
    }
}

/// <summary>
/// Immutable value describing one remote system action entry; separatorBefore defaults to false.
/// </summary>
public readonly struct RemoteSystemActionDefinition
{
    private readonly RemoteSystemAction action;

    private readonly string label;

    private readonly bool separatorBefore;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RemoteSystemActionDefinition(RemoteSystemAction action, string label, bool separatorBefore = false)
    {
        // Assignment runs right to left: each argument is stored in the get-only auto property
        // first, then copied into the private field, so both hold the same value.
        this.action = Action = action;
        this.label = Label = label;
        this.separatorBefore = SeparatorBefore = separatorBefore;
    }

    public RemoteSystemAction Action
    {
        [MethodImpl(MethodImplOptions.NoInlining)] get;
    }

    public string Label
    {
        [MethodImpl(MethodImplOptions.NoInlining)] get;
    }

    public bool SeparatorBefore
    {
        [MethodImpl(MethodImplOptions.NoInlining)] get;
    }
}

/// <summary>
/// Both this request and the response carry a RequestId string alongside their other fields.
/// </summary>
public sealed class SvcInteractiveProcessRequest
{
    private string requestId;
    private SvcInteractiveProcessAction action;
    private int clientProcessId;
    private string authorizationToken;

    public string RequestId { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

    public SvcInteractiveProcessAction Action { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

    public int ClientProcessId { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

    public string AuthorizationToken { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
}

/// <summary>
/// Reports the outcome, a message, the process id, the user name and whether the process runs
/// elevated.
/// </summary>
public sealed class SvcInteractiveProcessResponse
{
    private string requestId;
    private bool success;
    private string message;
    private int processId;
    private string userName;
    private bool elevated;

    public string RequestId { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

    public bool Success { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

    public string Message { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

    public int ProcessId { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

    public string UserName { [MethodImpl(MethodImplOptions.NoInlining)] set { } }

    public bool Elevated { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
}

public static class EViewAppType
{
    /// <summary>
    /// Static readonly, so it can only be assigned in the static constructor and is fixed for the
    /// process lifetime.
    /// </summary>
    public static readonly string RunId;

    public static readonly string Current;

    /// <summary>
    /// Win32 kernel32 import, Windows only: the length goes in and out by ref, and the name is
    /// written into the StringBuilder. A non-zero return means failure, such as a process without
    /// package identity or a buffer that is too small.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

    /// <summary>
    /// Get-only static property, settable only during static initialization.
    /// </summary>
    public static string Capabilities
    {
        [MethodImpl(MethodImplOptions.NoInlining)] get;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static EViewAppType()
    {
    }
}
