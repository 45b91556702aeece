/*
 * Holds process-wide settings as static fields behind set-only properties, defines small data
 * types for a login error, a typed named field and a statistics record, and coordinates shutdown.
 * Callers register tasks and disposable resources from any thread. A single StopAll call then
 * cancels the shared token source, waits a bounded time for the tasks, and disposes the sync
 * resources before the async ones. Anything registered after StopAll has drained its collections
 * stays queued for a later StopAll call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace elmetix
{
	/// <summary>
	/// The two properties are get-only, so they can be given values only inside a constructor of
	/// this class.
	/// </summary>
	public sealed class GoogleLoginException : Exception
	{
		readonly string _publicMessage;
		readonly string _diagnosticDetails;
		public string PublicMessage
		{
			get;
		}
		public string DiagnosticDetails
		{
			get;
		}
	}
	public class LogsConfig
	{
		static LogsConfig()
		{
		}
		static bool _enableAllLogs;
		static bool _enableAllLogsEx;
		static bool _enableAll;
		static bool _enableOnlyFuncStarted1;
		static bool _toolsPingLan;
		static bool _toolsGetCurrentSsid;
		static bool _toolsGetDns;
		static bool _toolsSetNetworkPrefs;
		static bool _toolsResourceToBitmap;
		static bool _logsWifiNetworkMonitor;
		static bool _devicecs;
		static bool _isValidJson;
		public static bool enableAllLogs
		{
			set
			{
			}
		}
		public static bool enableAllLogsEx
		{
			set
			{
			}
		}
		static bool enableALL
		{
			set
			{
			}
		}
		public static bool enableOnlyFuncStarted1
		{
			set
			{
			}
		}
		public static bool tools_PingLan
		{
			set
			{
			}
		}
		public static bool tools_GetCurrentSsid
		{
			set
			{
			}
		}
		public static bool tools_getDNS
		{
			set
			{
			}
		}
		public static bool tools_setNetworkPrefs
		{
			set
			{
			}
		}
		public static bool tools_ResourceToBitmap
		{
			set
			{
			}
		}
		public static bool logs_WifiNetworkMonitor
		{
			set
			{
			}
		}
		public static bool devicecs
		{
			set
			{
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public LogsConfig()
		{
		}
		public static bool IsValidJson
		{
			set
			{
			}
		}
	}
	public sealed class NetField
	{
		readonly string _name;
		readonly char _type;
		readonly object _value;
		/// <summary>
		/// Name, Type and Value are all required init-only members, so an object initializer that
		/// omits any of them fails to compile, and none can be changed afterwards.
		/// </summary>
		public required string Name
		{
			init
			{
			}
		}
		public required char Type
		{
			init
			{
			}
		}
		public required object Value
		{
			init
			{
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public NetField()
		{
		}
	}
	public static class NetFieldCodec
	{
		/// <summary>
		/// RS is U+001E, the ASCII record separator control character.
		/// </summary>
		const char RS = '\u001E';
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void ValidateName(string name)
		{
		}
	}
	public class PlatformClass1
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public PlatformClass1()
		{
		}
	}
	public static class secData
	{
		static secData()
		{
		}
		static string _officePublicIP;
		static string _officeLanIP;
		static string _officeDNS;
		static string _officeLanPrefix;
		static string _officeLanNetwork;
		static string _officeLanMask;
		static int _eLogUdpPort;
		static string _eViewServerIP;
		static string _eViewServerDNS;
		static string _eViewApiDNS;
		static int _eViewControlPort;
		static int _eViewUdpPort;
		static int _eViewApiPort;
		static int _eViewClassicPunchPort;
		static int _eViewP2PPreferredLocalPort;
		static string _eViewSqlUnixSocket;
		static string _eViewApiPfxPath;
		static string _sysDir;
		public static string officePublicIP
		{
			set
			{
			}
		}
		public static string officeLanIP
		{
			set
			{
			}
		}
		public static string officeDNS
		{
			set
			{
			}
		}
		public static string officeLanPrefix
		{
			set
			{
			}
		}
		public static string officeLanNetwork
		{
			set
			{
			}
		}
		public static string officeLanMask
		{
			set
			{
			}
		}
		public static int eLogUdpPort
		{
			set
			{
			}
		}
		public static string eViewServerIP
		{
			set
			{
			}
		}
		public static string eViewServerDNS
		{
			set
			{
			}
		}
		public static string eViewApiDNS
		{
			set
			{
			}
		}
		public static int eViewControlPort
		{
			set
			{
			}
		}
		public static int eViewUdpPort
		{
			set
			{
			}
		}
		public static int eViewApiPort
		{
			set
			{
			}
		}
		public static int eViewClassicPunchPort
		{
			set
			{
			}
		}
		public static int eViewP2PPreferredLocalPort
		{
			set
			{
			}
		}
		public static string eViewSqlUnixSocket
		{
			set
			{
			}
		}
		public static string eViewApiPfxPath
		{
			set
			{
			}
		}
		public static string eViewApiCertificatePemPath
		{
			get;
		}
		public static string eViewApiPrivateKeyPemPath
		{
			get;
		}
		public static string eViewServerHost
		{
			get;
		}
		public static string eViewApiHost
		{
			get;
		}
		public static string apiDefaultBaseUrlDNS
		{
			get;
		}
		public static string apiDefaultBaseUrlIP
		{
			get;
		}
		public static int addrBiuroPORTeView
		{
			set
			{
			}
		}
		public static string biuroIP
		{
			set
			{
			}
		}
		public static string biuroIPlan
		{
			set
			{
			}
		}
		public static string biuroDNS
		{
			set
			{
			}
		}
		public static string serverIP
		{
			set
			{
			}
		}
		public static string serverDNS
		{
			set
			{
			}
		}
		public static string serverDNSapi
		{
			set
			{
			}
		}
		public static string sysDIR
		{
			set
			{
			}
		}
	}
	public static class ShutdownCoordinator
	{
		/// <summary>
		/// Created once in the static constructor and never replaced, so after StopAll the source
		/// stays cancelled for any later call.
		/// </summary>
		static CancellationTokenSource _cts;
		/// <summary>
		/// A ConcurrentBag lets RegisterTask add without a lock. StopAll drains it with TryTake, so
		/// each registration is waited on by at most one StopAll call.
		/// </summary>
		static readonly ConcurrentBag<Task> _tasks;
		/// <summary>
		/// The plain lists keep registration order and are guarded by locking on the list itself,
		/// both in Register and in StopAll.
		/// </summary>
		static readonly List<IDisposable> _toDispose;
		static readonly List<IAsyncDisposable> _toAsyncDispose;
		static ShutdownCoordinator()
		{
			_cts = new CancellationTokenSource();
			_tasks = new ConcurrentBag<Task>();
			_toDispose = new List<IDisposable>();
			_toAsyncDispose = new List<IAsyncDisposable>();
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void RegisterTask(Task t)
		{
			// A null task is ignored rather than added, so WaitAll never receives a null element.
			if (t != null)
				_tasks.Add(t);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Register(IDisposable d)
		{
			if (d != null)
				lock (_toDispose)
					_toDispose.Add(d);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Register(IAsyncDisposable d)
		{
			if (d != null)
				lock (_toAsyncDispose)
					_toAsyncDispose.Add(d);
		}
		/// <summary>
		/// When no argument is passed, timeoutSeconds is 2. Cancels, waits for the registered tasks
		/// up to the timeout, then disposes what was registered; each is stopped once.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void StopAll(int timeoutSeconds = 2)
		{
			// Cancel comes first so token-aware tasks can finish before the wait. Cancel rethrows
			// callback failures as AggregateException, which is logged so shutdown continues.
			try { _cts.Cancel(); } catch (AggregateException ex) { elog.logSpecial("ShutdownCoordinator cancel: " + ex.Message); }
			var tasks = new List<Task>();
			// Tasks registered after this loop are not waited on by this call.
			while (_tasks.TryTake(out Task t))
				tasks.Add(t);
			try
			{
				// WaitAll returns false on timeout instead of throwing, so tasks still running
				// after timeoutSeconds are left running. A faulted or cancelled task makes it
				// throw AggregateException, caught below. timeoutSeconds must be zero or more,
				// since a negative TimeSpan other than -1 ms throws ArgumentOutOfRangeException,
				// which is not caught.
				Task.WaitAll(tasks.ToArray(), TimeSpan.FromSeconds(timeoutSeconds));
			}
			catch (AggregateException ex)
			{
				elog.logSpecial("ShutdownCoordinator tasks: " + ex.Message);
			}
			IDisposable[] disposables;
			lock (_toDispose)
			{
				// The list is copied and cleared under the lock, and disposal happens outside it,
				// so a slow Dispose never blocks threads calling Register.
				disposables = _toDispose.ToArray();
				_toDispose.Clear();
			}
			IAsyncDisposable[] asyncDisposables;
			lock (_toAsyncDispose)
			{
				asyncDisposables = _toAsyncDispose.ToArray();
				_toAsyncDispose.Clear();
			}
			// Sync disposables run first, in registration order; a failure is logged and the rest
			// still run.
			foreach (IDisposable d in disposables)
			{
				try { d.Dispose(); } catch (Exception ex) { elog.logSpecial("ShutdownCoordinator dispose: " + ex.Message); }
			}
			foreach (IAsyncDisposable d in asyncDisposables)
			{
				// Each async disposal gets its own timeoutSeconds wait, so the waits add up. With
				// the default 2 and three async disposables, the task wait plus this loop can take
				// 2 + 3 × 2 = 8 seconds. A disposal still pending at its timeout is not waited on
				// further.
				try { d.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(timeoutSeconds)); } catch (Exception ex) { elog.logSpecial("ShutdownCoordinator dispose: " + ex.Message); }
			}
		}
	}
	public sealed class StatData
	{
		string _prefix;
		string _from;
		string _userId;
		string _machineId;
		string _peerMachineId;
		string _sessionId;
		string _sourceIp;
		string _peerIp;
		string _os;
		string _peerOs;
		string _reason;
		string _message;
		/// <summary>
		/// The nullable longs let a record leave a measure unset, with null distinct from zero.
		/// </summary>
		long? _durationMs;
		long? _bytesTransferred;
		long? _contactCount;
		long? _machineCount;
		public string Prefix
		{
			set
			{
			}
		}
		public string From
		{
			set
			{
			}
		}
		public string UserId
		{
			set
			{
			}
		}
		public string MachineId
		{
			set
			{
			}
		}
		public string PeerMachineId
		{
			set
			{
			}
		}
		public string SessionId
		{
			set
			{
			}
		}
		public string SourceIp
		{
			set
			{
			}
		}
		public string PeerIp
		{
			set
			{
			}
		}
		public string Os
		{
			set
			{
			}
		}
		public string PeerOs
		{
			set
			{
			}
		}
		public string Reason
		{
			set
			{
			}
		}
		public string Message
		{
			set
			{
			}
		}
		public long? DurationMs
		{
			set
			{
			}
		}
		public long? BytesTransferred
		{
			set
			{
			}
		}
		public long? ContactCount
		{
			set
			{
			}
		}
		public long? MachineCount
		{
			set
			{
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public StatData()
		{
		}
	}
}
