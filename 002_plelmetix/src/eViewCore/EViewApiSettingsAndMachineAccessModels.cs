/*
 * Plain data shapes for an eView API exchange: a settings update and its reply, requests and
 * replies for a machine's access preference, access password and alias, a service action token
 * consume, and a machine password check, plus machine state and group records. None of the types
 * holds logic; all are mutable property bags, so filling, sending and checking them is left to the
 * calling code. The three machine access replies share Ok, Code and Error through
 * IEViewApiMachineAccessResponse, so a caller can check success the same way for each. Each
 * machine access request identifies the machine by MachineId together with MachineSecret.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace pl.elmetix.eViewCore
{
	/// <summary>
	/// Every setting is a pair: the value and a bool with the same name plus Specified. Because a
	/// bool defaults to false and an int to 0, the flag is the only thing in this type that tells
	/// an untouched setting apart from one set to false or 0, for example SessionTimeoutMinutes
	/// left at 0 versus 0 sent on purpose.
	/// </summary>
	public sealed class EViewApiSettingsUpdateRequest
	{
		public bool LangSpecified { get; set; }
		public string Lang { get; set; }
		public bool MachinePasswordSpecified { get; set; }
		public string MachinePassword { get; set; }
		public bool AllowBetaUpdatesSpecified { get; set; }
		public bool AllowBetaUpdates { get; set; }
		public bool SessionTimeoutEnabledSpecified { get; set; }
		public bool SessionTimeoutEnabled { get; set; }
		public bool SessionTimeoutMinutesSpecified { get; set; }
		public int SessionTimeoutMinutes { get; set; }
		public bool DefaultStreamQualityProfileIdSpecified { get; set; }
		public int DefaultStreamQualityProfileId { get; set; }
		public bool ClipboardOptionsSpecified { get; set; }
		public int ClipboardOptions { get; set; }
		public bool AutoPauseMediaSpecified { get; set; }
		public bool AutoPauseMedia { get; set; }
		public bool ShowRemoteCursorSpecified { get; set; }
		public bool ShowRemoteCursor { get; set; }
		public bool ThemeModeSpecified { get; set; }
		public string ThemeMode { get; set; }
		public bool SmartFramesEnabledSpecified { get; set; }
		public bool SmartFramesEnabled { get; set; }
		public bool SmartFramesRequestFullOnDependencyLossSpecified { get; set; }
		public bool SmartFramesRequestFullOnDependencyLoss { get; set; }
		public bool SmartFramesIgnoreRightClickSpecified { get; set; }
		public bool SmartFramesIgnoreRightClick { get; set; }
	}

	public sealed class EViewApiSettingsResponse
	{
		public bool Ok { get; set; }
		public EViewApiSettingsDto Settings { get; set; }
	}

	public sealed class EViewApiMachineAccessPreferenceRequest
	{
		public string MachineId { get; set; }
		public string MachineSecret { get; set; }
		/// <summary>
		/// Null reads the stored preference; a value saves it.
		/// </summary>
		public bool? AllowWithoutPrompt { get; set; }
	}

	/// <summary>
	/// AllowWithoutPrompt is not nullable here, unlike in the request, so a reply always holds a
	/// value and shows false if it was never assigned.
	/// </summary>
	public sealed class EViewApiMachineAccessPreferenceResponse : IEViewApiMachineAccessResponse
	{
		public bool Ok { get; set; }
		public string Code { get; set; }
		public string Error { get; set; }
		public bool AllowWithoutPrompt { get; set; }
	}

	public sealed class EViewApiMachineAccessPasswordRequest
	{
		public string MachineId { get; set; }
		public string MachineSecret { get; set; }
		public string Password { get; set; }
		/// <summary>
		/// True asks the server for a new password; false only reads the current one.
		/// </summary>
		public bool Rotate { get; set; }
	}

	public sealed class EViewApiMachineAccessPasswordResponse : IEViewApiMachineAccessResponse
	{
		public bool Ok { get; set; }
		public string Code { get; set; }
		public string Error { get; set; }
		public string Password { get; set; }
	}

	public sealed class EViewApiMachineAliasRequest
	{
		public string MachineId { get; set; }
		public string MachineSecret { get; set; }
		public string Alias { get; set; }
	}

	public sealed class EViewApiMachineAliasResponse : IEViewApiMachineAccessResponse
	{
		public bool Ok { get; set; }
		public string Code { get; set; }
		public string Error { get; set; }
		public string MachineId { get; set; }
		public string Alias { get; set; }
		public bool Available { get; set; }
	}

	/// <summary>
	/// Action travels as text in this request, while EViewApiServiceActionConsumeResponse returns
	/// Action as an int.
	/// </summary>
	public sealed class EViewApiServiceActionConsumeRequest
	{
		public string Token { get; set; }
		public string MachineId { get; set; }
		/// <summary>
		/// The SvcInteractiveProcessAction's name.
		/// </summary>
		public string Action { get; set; }
	}

	public sealed class EViewApiServiceActionConsumeResponse
	{
		public bool Ok { get; set; }
		public bool Granted { get; set; }
		public string MachineId { get; set; }
		public int Action { get; set; }
	}

	public sealed class EViewApiMachinePasswordVerifyRequest
	{
		public int SourceServerId { get; set; }
		public int TargetServerId { get; set; }
		public string MachineId { get; set; }
		public string UserMachine { get; set; }
		public string Password { get; set; }
	}

	/// <summary>
	/// ExpiresAtUtc is not nullable, so if it is never assigned it holds DateTime.MinValue rather
	/// than null.
	/// </summary>
	public sealed class EViewApiMachinePasswordVerifyResponse
	{
		public bool Ok { get; set; }
		public bool Granted { get; set; }
		public DateTime ExpiresAtUtc { get; set; }
	}

	/// <summary>
	/// The three timestamps are nullable, so a machine with no recorded first sight, last sight or
	/// database write shows null instead of a default date; ScreenW and ScreenH stay 0 when no size
	/// was assigned.
	/// </summary>
	public sealed class EViewApiMachineStateDto
	{
		public string MachineId { get; set; }
		public DateTime? FirstSeenUtc { get; set; }
		public DateTime? LastSeenUtc { get; set; }
		public DateTime? LastDbUpdateUtc { get; set; }
		public string Login { get; set; }
		public string Name { get; set; }
		public string UserMachine { get; set; }
		public string RemoteEndpoint { get; set; }
		public string VersionText { get; set; }
		public int ScreenW { get; set; }
		public int ScreenH { get; set; }
		public bool Online { get; set; }
	}

	public sealed class EViewApiGroupDto
	{
		public double Id { get; set; }
		public string Name { get; set; }
		public EViewGroupKind Kind { get; set; }
	}

	/// <summary>
	/// Peers is the only member, and as the first it has the value 0, which is also what Kind holds
	/// in a new EViewApiGroupDto before it is set.
	/// </summary>
	public enum EViewGroupKind
	{
		Peers
	}
}
