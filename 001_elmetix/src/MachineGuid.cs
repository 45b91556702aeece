using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace elmetix;

/// <summary>
/// The sources tools reads a device id from.
/// </summary>
public static class MachineGuid
{
    public const string uuidFallbackCachePath = "machine-id.cache";

    /// <summary>
    /// The machine's own id: /etc/machine-id on Linux, the MachineGuid registry value on Windows;
    /// empty when neither can be read.
    /// </summary>
    public static string TryGet()
    {
        if (probablyOS.isWindows())
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "")?.ToString() ?? "";
        return runCommandNoErr.text("/etc/machine-id");
    }
}

/// <summary>
/// The best device id found earlier in this process, if any.
/// </summary>
public static class cache_bestDeviceId
{
    private static string _value;

    public static string get() => _value;
}

public static class probablyOS
{
    public static bool isWindows() => OperatingSystem.IsWindows();
}

public static class runCommandNoErr
{
    /// <summary>
    /// The trimmed text of a file, or empty when it can't be read.
    /// </summary>
    public static string text(string path)
    {
        try
        {
            return File.ReadAllText(path).Trim();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return "";
        }
    }
}

/// <summary>
/// Builds a device id from WMI values read with the wmic tool (Windows only).
/// </summary>
public sealed class WmicUtility
{
    private readonly StringBuilder _text = new StringBuilder();

    public static WmicUtility create() => new WmicUtility();

    public void Add(object value) => _text.Append(value);

    /// <summary>
    /// The value of one property of a WMI class; throws when wmic can't give it.
    /// </summary>
    public static object tryGet(string wmiClass, string property)
    {
        var start = new ProcessStartInfo("wmic", $"{wmiClass} get {property} /value")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        using Process process = Process.Start(start) ?? throw new InvalidOperationException("wmic did not start");
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        foreach (string line in output.Split('\n'))
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith(property + "=", StringComparison.OrdinalIgnoreCase) && trimmed.Length > property.Length + 1)
                return trimmed.Substring(property.Length + 1);
        }
        throw new InvalidOperationException($"wmic gave no {wmiClass}.{property}");
    }

    /// <summary>
    /// Last resort: the machine name.
    /// </summary>
    public static string tryGetMachine() => Environment.MachineName;

    public override string ToString() => _text.ToString();
}
