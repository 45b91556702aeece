/*
 * Shared definitions: a byte-sized system-action enum, an interface for access responses with Ok,
 * Code and Error, and theme-mode strings. It also sets session-timeout bounds in minutes, a
 * stream-profile range and clipboard option bit flags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Values run 1–12 with no 0, so default(RemoteSystemAction) names no member.
/// </summary>
public enum RemoteSystemAction : byte
{
    RebootNow = 1,
    ConsoleAdmin = 2,
    ExploreC = 3,
    ExploreIntel = 4,
    ExploreSys = 5,
    CmdSys = 6,
    CmdIntel = 7,
    CmdC = 8,
    CleanTempAdmin = 9,
    ScreenCoverEnable = 10,
    ScreenCoverDisable = 11,
    ScreenCoverStatus = 12
}

public interface IEViewApiMachineAccessResponse
{
    bool Ok { get; }
    string Code { get; }
    string Error { get; }
}

public static class EViewThemeMode
{
    public const string System = "system";
    public const string Light = "light";
    public const string Dark = "dark";
}

public static class EViewSessionTimeout
{
    /// <summary>
    /// Bounds run 1 to 360 minutes, with 20 as the default and 10 for guests.
    /// </summary>
    public const int MinMinutes = 1;
    public const int MaxMinutes = 360;
    public const int DefaultMinutes = 20;
    public const int GuestMinutes = 10;
}

public static class EViewDefaultStreamQuality
{
    /// <summary>
    /// 0 stands for Auto, and explicit profiles run 1–10.
    /// </summary>
    public const int Auto = 0;
    public const int MinProfileId = 1;
    public const int MaxProfileId = 10;
}

public static class EViewClipboardOptions
{
    /// <summary>
    /// These are bit flags: Mask is 1 | 2 = 3, and Default has only synchronization on.
    /// </summary>
    public const int SynchronizationEnabled = 1;
    public const int AlwaysShowCopyNotification = 2;
    public const int Default = SynchronizationEnabled;
    public const int Mask = SynchronizationEnabled | AlwaysShowCopyNotification;
}
