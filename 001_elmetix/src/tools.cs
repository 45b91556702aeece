/*
 * Provides static helpers for killing processes by name, for file and directory work done through
 * native functions in elmetixASM.dll, for a device identifier computed once per process, and for
 * copying a project tree to a backup folder. The copy and move helpers create the destination
 * folder before they call the native function. The device identifier is tried from several sources
 * in turn: cache_bestDeviceId, then a cache file beside the application, then hardware queries.
 * Any freshly computed value is written back to that cache file. CopyVSprojectDirectory cleans the
 * build output folders, picks a target folder name under _copyProjectPath, and copies the tree
 * using the _copySkips list.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace elmetix
{
	public static partial class tools
	{
		private static bool _logsLocal;
		private static bool _logsLocalEx;
		private static string _elogPrefix;
		private static DateTime _startedAtx;
		private static string _startedAt;
		private static string _startedAtDay;
		/// <summary>
		/// Root folder for project copies. It is set through copy_projectPath, or filled by
		/// GetSetPaths with Documents/projects_copy when it is blank.
		/// </summary>
		private static string _copyProjectPath;
		/// <summary>
		/// Skip list passed unchanged to DirUtils.CopyDirectory; it is set through copy_skips.
		/// </summary>
		private static string[] _copySkips;
		private readonly static string[] copy_projectSkipExtensions;
		private static string _version1;
		private static string _version2;
		private static Mutex mutex;
		private static string _zip7path;
		private static string _addrExternal;
		private static bool _atHome;

		public static readonly JsonSerializerOptions optionsJsonCaseTrue;
		public static readonly JsonSerializerOptions optionsJsonIdent;

		private const string elmetixASM64 = "elmetixASM.dll";

		/// <summary>
		/// Each native function takes UTF-16 paths (CharSet.Unicode) and is bound by its exact
		/// W-suffixed name, so the DLL must export these names as written.
		/// </summary>
		[DllImport(elmetixASM64, CharSet = CharSet.Unicode, ExactSpelling = true)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern int DirDeleteW(string path);
		[DllImport(elmetixASM64, CharSet = CharSet.Unicode, ExactSpelling = true)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern int FileDeleteW(string path);
		[DllImport(elmetixASM64, CharSet = CharSet.Unicode, ExactSpelling = true)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern int FileCopyW(string srcpath, string dstpath);
		[DllImport(elmetixASM64, CharSet = CharSet.Unicode, ExactSpelling = true)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern int FileMoveW(string srcpath, string dstpath);
		[DllImport(elmetixASM64, CharSet = CharSet.Unicode, ExactSpelling = true)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern ulong DirScanCountW(string path);
		/// <summary>
		/// Public sentinel equal to ulong.MaxValue, the largest value the native ulong counters can
		/// return.
		/// </summary>
		public const ulong dirCountError = ulong.MaxValue;
		[DllImport(elmetixASM64, CharSet = CharSet.Unicode, ExactSpelling = true)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static extern ulong DirCleanCountW(string path);

		private static bool logsLocal { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		private static bool logsLocalEx { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		private static string elogPrefix { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		public static DateTime startedAtx { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		public static string startedAt { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		public static string startedAtDay { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		public static string copy_projectPath { [MethodImpl(MethodImplOptions.NoInlining)] set { _copyProjectPath = value; } }
		public static string[] copy_skips { [MethodImpl(MethodImplOptions.NoInlining)] set { _copySkips = value; } }
		public static string version1 { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		public static string version2 { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		private static string zip7path { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		public static string addrExternal { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		public static string addrLogLocal { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		public static string appkaName { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		public static bool atHome { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		/// <summary>
		/// Reads the local clock, not UTC, on every access.
		/// </summary>
		public static DateTime now { [MethodImpl(MethodImplOptions.NoInlining)] get { return DateTime.Now; } }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void killProcByNameWithoutMe(string name)
		{
			using var current = Process.GetCurrentProcess();
			var currentId = current.Id;
			foreach (var p in Process.GetProcessesByName(name))
			{
				// Each Process object is disposed, including the skipped current one.
				using (p)
				{
					if (p.Id == currentId)
					{
						continue;
					}

					p.Kill();
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void killProcByName(string name)
		{
			foreach (var p in Process.GetProcessesByName(name))
			{
				using (p)
				{
					p.Kill();
				}
			}
		}

		/// <summary>
		/// The path is resolved against AppContext.BaseDirectory, so the cache file sits beside the
		/// application binaries whatever the working directory is.
		/// </summary>
		private static string MachineIdCachePath => Path.Combine(AppContext.BaseDirectory, MachineGuid.uuidFallbackCachePath);
		/// <summary>
		/// Serializes cache writes between threads of this process only.
		/// </summary>
		private static readonly Lock _machineIdCacheSync = new();
		/// <summary>
		/// Blank ids are never written and stored values are trimmed. Write failures are swallowed,
		/// so building the id never fails because of the disk.
		/// </summary>
		private static void TryWriteMachineIdCache(string machineId)
		{
			if (string.IsNullOrWhiteSpace(machineId))
			{
				return;
			}

			try
			{
				lock (_machineIdCacheSync)
				{
					File.WriteAllText(MachineIdCachePath, machineId.Trim());
				}
			}
			catch
			{
				// ignore cache write failure
			}
		}

		/// <summary>
		/// Lazy&lt;T&gt; with the default thread-safety mode runs this factory once, and every
		/// caller gets the same string for the life of the process.
		/// </summary>
		private static readonly Lazy<string> _bestDeviceId = new(() =>
		{
			// A value from cache_bestDeviceId takes priority and also refreshes the file copy.
			string machineId = cache_bestDeviceId.get();
			if (!string.IsNullOrWhiteSpace(machineId))
			{
				TryWriteMachineIdCache(machineId);
				return machineId;
			}

			try
			{
				string cachePath = MachineIdCachePath;
				if (File.Exists(cachePath))
				{
					// A cached value is returned trimmed and is not rewritten.
					string cachedMachineId = File.ReadAllText(cachePath);
					if (!string.IsNullOrWhiteSpace(cachedMachineId))
					{
						return cachedMachineId.Trim();
					}
				}

				if (probablyOS.isWindows())
				{
					// The Windows id is built from parts added in order: '|', the csproduct UUID
					// (or "bios1" on failure), '|', then the BIOS serial (or "bios2"). It is
					// stored as is, not hashed, unlike the non-Windows branch.
					WmicUtility wmicUtility = WmicUtility.create();
					wmicUtility.Add('|');
					try
					{
						AppTask.addLog($"MachineName    {Environment.MachineName}    {MachineGuid.TryGet()}    {DateTime.UtcNow:s}   ");
						object csp = WmicUtility.tryGet("csproduct", "UUID");
						wmicUtility.Add(csp);
						AppTask.addLog($"Win UUID    {csp}    {MachineGuid.TryGet()}    {DateTime.UtcNow:s}   ");
					}
					catch (Exception exp)
					{
						AppTask.addLog($"MachineName errs  {Environment.MachineName}    {MachineGuid.TryGet()}    {DateTime.UtcNow:s}  {exp.Message}");
						wmicUtility.Add("bios1");
					}
					wmicUtility.Add('|');
					try
					{
						object bios = WmicUtility.tryGet("bios", "SerialNumber");
						wmicUtility.Add(bios);
					}
					catch
					{
						wmicUtility.Add("bios2");
					}

					machineId = wmicUtility.ToString();
					TryWriteMachineIdCache(machineId);
					return machineId;
				}
				// Off Windows, the parts form "MAC|machine-id|". For example, if no interface
				// matches and machine-id is empty, the string becomes "|machine-id-unavailable|"
				// before hashing.
				const string defValue = "machine-id-unavailable";
				StringBuilder sb = new StringBuilder();
				try
				{
					NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
					// First throws when no interface has this exact name and is up and not a
					// loopback; the catch then leaves the MAC slot empty.
					string MAC = nis.First(ni =>
							ni.Name == "Интернет" &&
							ni.OperationalStatus == OperationalStatus.Up &&
							ni.NetworkInterfaceType != NetworkInterfaceType.Loopback).GetPhysicalAddress().ToString();
					sb.Append(MAC).Append('|');
				}
				catch
				{
					sb.Append('|');
				}
				// The returned text is appended as received, with no trimming, so any trailing
				// newline becomes part of the hashed input.
				string machine_id = runCommandNoErr.text("/etc/machine-id");
				if (!string.IsNullOrWhiteSpace(machine_id))
				{
					// Короткое хэширование не нужно — можно использовать как есть,
					// но если хочется единообразия, можно взять SHA256 этого значения.
					sb.Append(machine_id).Append('|');
				}
				else
				{
					AppTask.addLog("machine_id empty");
					sb.Append(defValue).Append('|');
				}
				// SHA256 (кросс-платформенно OK)
				byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
				// Convert.ToHexString yields 64 uppercase hex characters for the 32-byte SHA-256
				// digest.
				machineId = Convert.ToHexString(hash);
				TryWriteMachineIdCache(machineId);
				return machineId;
			}
			catch
			{
				// Any exception in the file read or the queries above falls back to
				// WmicUtility.tryGetMachine, and that value is cached too.
				machineId = WmicUtility.tryGetMachine();
				TryWriteMachineIdCache(machineId);
				return machineId;
			}
		});
		private static readonly int giveUPafter;
		private static string _pubDNSip;
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void fileMoveBackground(string srcpath, string dstpath)
		{
			// Null or blank paths return quietly, before any folder is created.
			if (string.IsNullOrWhiteSpace(srcpath) || string.IsNullOrWhiteSpace(dstpath))
			{
				return;
			}

			// dstpath needs a directory part. For a bare file name, GetDirectoryName returns an
			// empty string and CreateDirectory throws.
			string dstDir = Path.GetDirectoryName(dstpath);
			if (!Directory.Exists(dstDir))
			{
				Directory.CreateDirectory(dstDir);
			}
			FileMoveW(srcpath, dstpath);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void fileCopyBackground(string srcpath, string dstpath)
		{
			if (string.IsNullOrWhiteSpace(srcpath) || string.IsNullOrWhiteSpace(dstpath))
			{
				return;
			}

			string dstDir = Path.GetDirectoryName(dstpath);
			if (!Directory.Exists(dstDir))
			{
				Directory.CreateDirectory(dstDir);
			}
			FileCopyW(srcpath, dstpath);            
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void fileDeleteBackground(string path)
		{
			// The native return code is discarded.
			_ = FileDeleteW(path);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void fileDelete(string path)
		{
			FileDeleteW(path);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void fileCopy(string srcpath, string dstpath)
		{
			// There is no blank check here, so a null dstpath reaches Directory.CreateDirectory
			// and throws.
			string dstDir = Path.GetDirectoryName(dstpath);
			if (!Directory.Exists(dstDir))
			{
				Directory.CreateDirectory(dstDir);
			}
			FileCopyW(srcpath, dstpath);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void fileMove(string srcpath, string dstpath)
		{
			string dstDir = Path.GetDirectoryName(dstpath);
			if (!Directory.Exists(dstDir))
			{
				Directory.CreateDirectory(dstDir);
			}
			
			FileMoveW(srcpath, dstpath);
			// Polls up to 100 times, 3 ms apart (about 300 ms plus overhead), until the
			// destination exists. It returns silently either way.
			for (int i = 0; i < 100; i++)
			{
				if (Path.Exists(dstpath)) break;
				Thread.Sleep(3);
			}
		}
                  
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void fileDeleteForeachSizeZero(string path)
		{
			// Each FileInfo that FileListForSize returns for MethodFileSize.zero is deleted by
			// full path through the native call.
			new DirectoryInfo(path).FileListForSize(MethodFileSize.zero).ForEach(delegate (FileInfo file)
			{
				FileDeleteW(file.FullName);
			});
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void dirDelete(string path)
		{
			DirDeleteW(path);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void dirDeleteBackground(string path)
		{
			_ = DirDeleteW(path);  
		}
		public static string pubDNSip { [MethodImpl(MethodImplOptions.NoInlining)] set { } }
		private const string srcRelease1 = "release";
		/// <summary>
		/// An unset or blank copy path falls back to the absolute Documents/projects_copy.
		/// </summary>
		private static void GetSetPaths()
		{
			// DoNotVerify returns the Documents path without checking that it exists. The
			// projects_copy folder itself is not created here.
			if (string.IsNullOrWhiteSpace(_copyProjectPath))
				_copyProjectPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "projects_copy");
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static async void CopyVSprojectDirectory(string text, int what = 1, [CallerMemberName] string from = "")
		{
			if (text == null)
			{
				text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
			}

			string srcBin = Path.Combine(text, "elmetix", "bin");
			if (Directory.Exists(srcBin) && (what == 2 || what == 1))
			{
				// After a failed clean there is a single retry 19 ms later, and the retry's result
				// is not checked.
				if (what == 2 && (await DirUtils.CleanDirSafe("binDebug2", srcBin)).status != AppTaskResultCode.Success)
				{
					await Task.Delay(19);
					await DirUtils.CleanDirSafe("binDebugAgain", srcBin);
				}
				else if (what == 1 && (await DirUtils.CleanDirSafe("binDebug1", srcBin)).status != AppTaskResultCode.Success)
				{
					await Task.Delay(19);
					await DirUtils.CleanDirSafe("binDebugAgain", srcBin);
				}
			}

			string srcObj = Path.Combine(text, "elmetix", "obj");
			if (Directory.Exists(srcObj) && (what == 2 || what == 1))
			{
				if (what == 2 && (await DirUtils.CleanDirSafe("objDebug2", srcObj)).status != AppTaskResultCode.Success)
				{
					await Task.Delay(19);
					await DirUtils.CleanDirSafe("objDebugAgain", srcObj);
				}
				else if (what == 1 && (await DirUtils.CleanDirSafe("objDebug1", srcObj)).status != AppTaskResultCode.Success)
				{
					await Task.Delay(19);
					await DirUtils.CleanDirSafe("objDebugAgain", srcObj);
				}
			}

			string srcRelease = Path.Combine(text, "elmetix", srcRelease1);
			if (Directory.Exists(srcRelease))
			{
				// The release folder is cleaned only when what is 1.
				if (what == 1 && (await DirUtils.CleanDirSafe("releaseAll", srcRelease)).status != AppTaskResultCode.Success)
				{
					await Task.Delay(19);
					await DirUtils.CleanDirSafe("objDebugAgain", srcRelease);
				}
			}

			// Fills the default copy root on first use if copy_projectPath was never given a
			// non-blank value.
			if (string.IsNullOrWhiteSpace(_copyProjectPath))
			{
				GetSetPaths();
			}
			string targetDir = Path.Combine(_copyProjectPath, "elmetix");
			// At most three "_copy" suffixes are added. For example, elmetix becomes
			// elmetix_copy, then elmetix_copy_copy, and stops at elmetix_copy_copy_copy even if
			// that folder exists.
			if (Directory.Exists(targetDir))
			{
				targetDir += "_copy";
				if (Directory.Exists(targetDir))
				{
					targetDir += "_copy";
					if (Directory.Exists(targetDir))
					{
						targetDir += "_copy";
					}
				}
			}

			logsLocal = false;
			logsLocalEx = false;
			elogPrefix = $"CopyVSprojectDirectory {text}    {targetDir}";
			try
			{
				// Copies the whole text folder, not only its elmetix subfolder, into targetDir.
				// The result is discarded, so this catch sees only exceptions thrown synchronously
				// by the call.
				_ = DirUtils.CopyDirectory(text, targetDir, null, _copySkips);
			}
			catch (Exception ex)
			{
				AppTask.addLog(ex.ToString());
			}
		}
	}
}
