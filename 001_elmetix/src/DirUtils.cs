using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace elmetix;

public enum AppTaskResultCode
{
    Success,
    Error
}

public sealed record AppTaskResult(AppTaskResultCode status, string message);

public enum MethodFileSize
{
    zero
}

public static class AppTask
{
    /// <summary>
    /// Task lines are ordinary elog lines.
    /// </summary>
    public static void addLog(string msg)
    {
        elog.log("AppTask " + msg, false, true);
    }
}

public static class DirUtils
{
    /// <summary>
    /// Deletes everything inside path and keeps the folder itself.
    /// </summary>
    public static Task<AppTaskResult> CleanDirSafe(string name, string path)
    {
        // Only IO and access errors become an Error result. Other exceptions, such as
        // ArgumentException for an empty path, fault the returned task instead. A missing folder
        // throws DirectoryNotFoundException, which is an IOException, so it yields Error.
        return Task.Run(() =>
        {
            try
            {
                var dir = new DirectoryInfo(path);
                // A failure midway leaves the folder partly emptied; nothing already deleted is
                // restored.
                foreach (FileInfo file in dir.EnumerateFiles())
                    file.Delete();
                foreach (DirectoryInfo sub in dir.EnumerateDirectories())
                    sub.Delete(true);
                AppTask.addLog($"CleanDirSafe {name} {path}");
                return new AppTaskResult(AppTaskResultCode.Success, "");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                AppTask.addLog($"CleanDirSafe {name} {path} {ex.Message}");
                return new AppTaskResult(AppTaskResultCode.Error, ex.Message);
            }
        });
    }

    /// <summary>
    /// Copies source into target recursively, skipping entries whose name is in skips and files
    /// whose extension is in skipExtensions. Returns the number of files copied.
    /// </summary>
    public static int CopyDirectory(string source, string target, string[] skipExtensions, string[] skips)
    {
        int copied = 0;
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
        {
            string name = Path.GetFileName(file);
            // Names are matched without regard to case. A null array skips nothing.
            // Path.GetExtension includes the dot, so skipExtensions entries must look like ".tmp".
            if (skips?.Contains(name, StringComparer.OrdinalIgnoreCase) == true
                || skipExtensions?.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase) == true)
                continue;
            // An existing file in target is overwritten.
            File.Copy(file, Path.Combine(target, name), true);
            copied++;
        }
        foreach (string dir in Directory.GetDirectories(source))
        {
            string name = Path.GetFileName(dir);
            if (skips?.Contains(name, StringComparer.OrdinalIgnoreCase) == true)
                continue;
            copied += CopyDirectory(dir, Path.Combine(target, name), skipExtensions, skips);
        }
        return copied;
    }

    /// <summary>
    /// Only the top level is listed. Any value other than zero gives an empty list.
    /// </summary>
    public static List<FileInfo> FileListForSize(this DirectoryInfo dir, MethodFileSize method)
    {
        return dir.EnumerateFiles().Where(f => method == MethodFileSize.zero && f.Length == 0).ToList();
    }
}
