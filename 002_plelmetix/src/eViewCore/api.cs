/*
 * Wraps one HTTP client for the eView web server. Each public call picks a method, a relative path
 * under api/v1 and an optional JSON body and passes them to SendAsync, which builds the request,
 * sends it, logs the status, and then either deserializes the success body or throws a typed
 * exception. The session token and device id are shared state on the instance: the login methods
 * store them on success, BuildRequest adds the device id to every request and the token to
 * authenticated ones, and LogoutAsync, ClearSession or SetDeviceId drop them. The machine
 * access-password and access-preference calls skip the user token and carry the machine id and
 * secret in the body. DownloadFullApk does not use SendAsync and checks the package's media type,
 * length and SHA-256 itself.
 */
using eView;
using pl.elmetix.eViewCore;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace pl.elmetix.eViewCore {
    /// <summary>
    /// Klient HTTP do eView.WebServer (MyDeskViewer), kontrakt ~/eview-server-2/api-contract.md.
    /// </summary>
    public sealed partial class api : IDisposable {
        private const string elogPrefix = "api.cs";

        /// <summary>Port domyślny spójny z WebServer.</summary>
        public static int DefaultPort { get; } = 8101;

        /// <summary>Prefiks ścieżek API — jedno źródło prawdy (kontrakt §7.5).</summary>
        public const string ApiPrefix = "api/v1";

        /// <summary>Nagłówek X-EView-Device (§7.0); wymagany m.in. przy QR.</summary>
        public const string DeviceHeaderName = "X-EView-Device";

        /// <summary>
        /// Shared by BuildRequest for request bodies and by OnFailure and DeserializeSuccess for
        /// responses. Case-insensitive matching lets camelCase JSON such as "token" bind to a Token
        /// property.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Either created and owned by the first constructor or injected through the second;
        /// _ownsHttpClient records which, so that Dispose knows whether to release it.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// True only when the first constructor built the client. An injected client belongs to its
        /// creator, for example a client factory, and Dispose leaves it open.
        /// </summary>
        private readonly bool _ownsHttpClient;
        /// <summary>
        /// JWT sent as a Bearer header on authenticated calls. It is null until a login succeeds or
        /// SetSession is called, and null again after ClearSession.
        /// </summary>
        private string _sessionToken;
        /// <summary>
        /// Sent as the X-EView-Device header on every request, authenticated or not. The token is
        /// bound to this id, which is why SetSession always stores both together and SetDeviceId
        /// drops the token.
        /// </summary>
        private string _deviceId;

        /// <param name="baseUrl">Tylko origin serwera — bez path/query/fragment (kontrakt §7.5); pusty gdy brak konfiguracji.</param>
        /// <param name="handler">Opcjonalny handler (np. <see cref="ApiCompatibilityMessageHandler"/>); pomijane przy wstrzykniętym <see cref="HttpClient"/>.</param>
        public api(string baseUrl = null, HttpMessageHandler handler = null) {
            BaseUrl = NormalizeBaseUrlOrEmpty(baseUrl);
            // disposeHandler: true means a handler passed in here is disposed together with the
            // client, so the caller must not reuse it after Dispose. The 25-second timeout applies
            // to each request, including the package download.
            _http = new HttpClient(handler ?? new HttpClientHandler(), disposeHandler: true) {
                Timeout = TimeSpan.FromSeconds(25)
            };
            // Every request from this client asks for JSON. An injected client keeps whatever
            // Accept header it already has.
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _ownsHttpClient = true;
        }

        /// <summary>Produkcyjny klient z wstrzykniętym HttpClient (np. IHttpClientFactory z handlerem kompatybilności).</summary>
        public api(HttpClient httpClient, string baseUrl = null) {
            // A null client is rejected up front. Otherwise the first request would fail much
            // later with a less obvious error.
            if (httpClient == null) throw new ArgumentNullException(nameof(httpClient));
            string normalized = NormalizeBaseUrlOrEmpty(baseUrl);
            // Only a non-empty value is checked, so no configuration still yields an instance with
            // an empty BaseUrl. Text that normalization left as-is, such as a relative path, fails
            // here with ArgumentException.
            if (!string.IsNullOrEmpty(normalized) && !Uri.IsWellFormedUriString(normalized, UriKind.Absolute)) {
                throw new ArgumentException("Invalid base URL", nameof(baseUrl));
            }
            BaseUrl = normalized;
            _http = httpClient;
            _ownsHttpClient = false;
        }

        /// <summary>Czy ustawiono token sesji.</summary>
        public bool HasSession => !string.IsNullOrWhiteSpace(_sessionToken);

        /// <summary>Aktualny token sesji (JWT) — do nagłówka Authorization.</summary>
        public string SessionToken => _sessionToken;

        /// <summary>Aktualny deviceId — spójny z nagłówkiem X-EView-Device.</summary>
        public string DeviceId => _deviceId;

        /// <summary>Ustaw po loginie; token wymaga tego samego deviceId co header X-EView-Device (§1.3, §7.0).</summary>
        public void SetSession(string token, string deviceId) {
            // Both checks run before either field is written, so a rejected call leaves the
            // previous session intact and never stores a token without a device id.
            if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("Token is required", nameof(token));
            if (string.IsNullOrWhiteSpace(deviceId)) throw new ArgumentException("Device ID is required", nameof(deviceId));
            _sessionToken = token;
            _deviceId = deviceId;
        }

        /// <summary>Wyczyść sesję (np. wylogowanie).</summary>
        public void ClearSession() {
            // Clears the device id as well, so later requests carry an empty device header until
            // SetDeviceId or a login sets it again.
            _sessionToken = null;
            _deviceId = null;
        }

        /// <summary>Zwolnij wewnętrzny HttpClient (gdy instancja należy do klienta).</summary>
        public void Dispose() {
            // An injected HttpClient is not disposed here. After Dispose on an owning instance,
            // any further call fails inside HttpClient.
            if (_ownsHttpClient) _http.Dispose();
        }

        // MARK: Health

        public async Task<EViewApiHealthResponse> HealthAsync(CancellationToken ct = default) {
            // Sent without a token and with no body, so it works before login. A non-success
            // status still throws, through OnFailure.
            return await SendAsync<NoApiRequestBody, EViewApiHealthResponse>(
                HttpMethod.Get,
                ApiPrefix + "/health",
                authenticated: false,
                ct: ct).ConfigureAwait(false);
        }

        // MARK: Telemetry

        /// <summary>
        /// Push zdarzenia telemetrii (np. startup URI pakietu), uwierzytelniony maszyną (§7.4: machineId + sekret).
        /// Serwer dopisuje wpis do logu maszyny (eview_machine_history, telemetry).
        /// </summary>
        public async Task<EViewApiMachineTelemetryWriteResponse> WriteMachineTelemetryAsync(string machineId, string machineSecret, string eventType, long uptimeSeconds, CancellationToken ct = default) {
            // Authenticated is left at its default of true, so a session token is attached if one
            // exists, next to the machine id and secret in the body. Uptime is capped at
            // int.MaxValue: for example 3,000,000,000 seconds is sent as 2,147,483,647.
            return await SendAsync<EViewApiMachineActivityRequest, EViewApiMachineTelemetryWriteResponse>(
                HttpMethod.Post,
                RouteMachineTelemetry.Path,
                new EViewApiMachineActivityRequest { MachineId = machineId, MachineSecret = machineSecret, EventType = eventType, UptimeSeconds = Math.Min(uptimeSeconds, int.MaxValue) },
                ct: ct).ConfigureAwait(false);
        }

        /// <summary>Reads the machine's current access password; the machine signs with its id and secret.</summary>
        public async Task<EViewApiMachineAccessPasswordResponse> FetchMachineAccessPasswordAsync(string machineId, string machineSecret, CancellationToken ct = default) {
            // Uses the same request type as SetMachineAccessPasswordAsync. Here Rotate is false
            // and Password is not set, so the server is only asked to read.
            return await SendAsync<EViewApiMachineAccessPasswordRequest, EViewApiMachineAccessPasswordResponse>(
                HttpMethod.Post,
                PathMachineAccessPassword,
                new EViewApiMachineAccessPasswordRequest { MachineId = machineId, MachineSecret = machineSecret, Rotate = false },
                authenticated: false,
                ct: ct).ConfigureAwait(false);
        }

        /// <summary>Sets the machine's access password; the machine signs with its id and secret.</summary>
        public async Task<EViewApiMachineAccessPasswordResponse> SetMachineAccessPasswordAsync(string machineId, string machineSecret, string password, CancellationToken ct = default) {
            // Posts to the separate "/set" path. Only Password is filled in beyond the machine
            // credentials, and Rotate keeps its default value.
            return await SendAsync<EViewApiMachineAccessPasswordRequest, EViewApiMachineAccessPasswordResponse>(
                HttpMethod.Post,
                PathMachineAccessPasswordSet,
                new EViewApiMachineAccessPasswordRequest { MachineId = machineId, MachineSecret = machineSecret, Password = password },
                authenticated: false,
                ct: ct).ConfigureAwait(false);
        }

        /// <summary>Reads whether the machine may be reached without a prompt.</summary>
        public async Task<EViewApiMachineAccessPreferenceResponse> FetchMachineAccessPreferenceAsync(string machineId, string machineSecret, CancellationToken ct = default) {
            // Read and write share one request type. The read sends AllowWithoutPrompt as null and
            // goes to the path without "/save".
            return await SendAsync<EViewApiMachineAccessPreferenceRequest, EViewApiMachineAccessPreferenceResponse>(
                HttpMethod.Post,
                PathMachineAccessPreferenceRead,
                new EViewApiMachineAccessPreferenceRequest { MachineId = machineId, MachineSecret = machineSecret, AllowWithoutPrompt = null },
                authenticated: false,
                ct: ct).ConfigureAwait(false);
        }

        /// <summary>Saves whether the machine may be reached without a prompt, as the operator set it.</summary>
        public async Task<EViewApiMachineAccessPreferenceResponse> SaveMachineAccessPreferenceFromOperatorSettingsAsync(string machineId, string machineSecret, bool allowWithoutPrompt, CancellationToken ct = default) {
            // Same request type as the read, but with a concrete true or false value and the
            // "/save" path.
            return await SendAsync<EViewApiMachineAccessPreferenceRequest, EViewApiMachineAccessPreferenceResponse>(
                HttpMethod.Post,
                PathMachineAccessPreferenceWrite,
                new EViewApiMachineAccessPreferenceRequest { MachineId = machineId, MachineSecret = machineSecret, AllowWithoutPrompt = allowWithoutPrompt },
                authenticated: false,
                ct: ct).ConfigureAwait(false);
        }

        /// <summary>The machine's last reported system information.</summary>
        public async Task<EViewApiMachineSystemResponse> FetchMachineSystemAsync(string machineId, CancellationToken ct = default) {
            // The machine id is escaped into the path by PathMonitorMachineSystem. No body and no
            // token are sent.
            return await SendAsync<NoApiRequestBody, EViewApiMachineSystemResponse>(
                HttpMethod.Get,
                PathMonitorMachineSystem(machineId),
                authenticated: false,
                ct: ct).ConfigureAwait(false);
        }

        /// <summary>Consumes a service-action intent granted for the machine.</summary>
        public async Task<EViewApiServiceActionConsumeResponse> ConsumeServiceActionIntentAsync(string token, string machineId, SvcInteractiveProcessAction action, CancellationToken ct = default) {
            // The action travels as its enum member name from ToString(), not as its number. The
            // token goes in the body, not in the Authorization header.
            return await SendAsync<EViewApiServiceActionConsumeRequest, EViewApiServiceActionConsumeResponse>(
                HttpMethod.Post,
                PathServiceActionConsume,
                new EViewApiServiceActionConsumeRequest { MachineId = machineId, Action = action.ToString(), Token = token },
                authenticated: false,
                ct: ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches the machine's recorded activity from the monitor path, the counterpart of
        /// FetchMachineSystemAsync.
        /// </summary>
        public async Task<EViewApiMachineActivityResponse> FetchMonitorMachineActivityAsync(string machineId, CancellationToken ct = default) {
            // Unauthenticated GET. The machine id is escaped into the path, and a null id gives a
            // path that ends in "activity/".
            return await SendAsync<NoApiRequestBody, EViewApiMachineActivityResponse>(
                HttpMethod.Get,
                PathMonitorMachineActivity(machineId),
                authenticated: false,
                ct: ct).ConfigureAwait(false);
        }

        // MARK: Auth (pełny flow login = ustawienie tokenu + deviceId zarazem)

        /// <summary>
        /// Logowanie hasłem (<c>POST /auth/login</c>, §3): na sukces ustawia sesję (token + deviceId spinane ten sam identyfikator, co X-EView-Device).
        /// </summary>
        public async Task<EViewApiPasswordLoginResponse> PasswordLoginAsync(string email, string password, string deviceId, CancellationToken ct = default) {
            // The login itself goes out without a token, but the device header still carries
            // whatever _deviceId currently holds. The deviceId argument travels in the body.
            EViewApiPasswordLoginResponse r = await SendAsync<EViewApiPasswordLoginRequest, EViewApiPasswordLoginResponse>(
                    HttpMethod.Post,
                    RouteAuthLogin.Path,
                    new EViewApiPasswordLoginRequest(email, password, deviceId),
                    authenticated: false,
                    ct: ct)
                .ConfigureAwait(false);

            // The session is stored only when the response holds a token. Otherwise the previous
            // session is left unchanged, and the caller decides from the response what comes next.
            if (r?.Token != null)
                SetSession(r.Token, deviceId);
            return r;
        }

        /// <summary>Logowanie Google ID token (§3, §7.6): na sukces ustawia sesję.</summary>
        public async Task<EViewApiGoogleLoginResponse> GoogleLoginAsync(string idToken, string deviceId, CancellationToken ct = default) {
            EViewApiGoogleLoginResponse r = await SendAsync<EViewApiGoogleLoginRequest, EViewApiGoogleLoginResponse>(
                    HttpMethod.Post,
                    RouteAuthGoogle.Path,
                    new EViewApiGoogleLoginRequest(idToken, deviceId),
                    authenticated: false,
                    ct: ct)
                .ConfigureAwait(false);
            // Same rule as for password login: a response without a token leaves any existing
            // session untouched.
            if (r?.Token != null) SetSession(r.Token, deviceId);
            return r;
        }

        /// <summary>Logowanie Microsoft access token (§3, §7.7): na sukces ustawia sesję.</summary>
        public async Task<EViewApiMicrosoftLoginResponse> MicrosoftLoginAsync(string accessToken, string deviceId, CancellationToken ct = default) {
            EViewApiMicrosoftLoginResponse r = await SendAsync<EViewApiMicrosoftLoginRequest, EViewApiMicrosoftLoginResponse>(
                    HttpMethod.Post,
                    RouteAuthMicrosoft.Path,
                    new EViewApiMicrosoftLoginRequest(accessToken, deviceId),
                    authenticated: false,
                    ct: ct)
                .ConfigureAwait(false);
            if (r?.Token != null) SetSession(r.Token, deviceId);
            return r;
        }

        /// <summary>Drugi krok logowania z MFA TOTP; na sukces ustawia sesję.</summary>
        public async Task<EViewApiMfaLoginResponse> MfaLoginAsync(string challengeId, string code, string deviceId, CancellationToken ct = default) {
            EViewApiMfaLoginResponse r = await SendAsync<EViewApiMfaLoginRequest, EViewApiMfaLoginResponse>(
                    HttpMethod.Post,
                    RouteAuthMfaLogin.Path,
                    new EViewApiMfaLoginRequest(challengeId, code, deviceId),
                    authenticated: false,
                    ct: ct)
                .ConfigureAwait(false);
            if (r?.Token != null) SetSession(r.Token, deviceId);
            return r;
        }

        /// <summary>Wylogowanie — serwer unieważnia sesję/tokeny, klient czyści lokalny stan.</summary>
        public async Task<EViewApiOkResponse> LogoutAsync(string deviceId, CancellationToken ct = default) {
            // Needs the current token, so it must run before the local session is cleared.
            EViewApiOkResponse r = await SendAsync<EViewApiLogoutRequest, EViewApiOkResponse>(
                    HttpMethod.Post,
                    RouteAuthLogout.Path,
                    new EViewApiLogoutRequest(deviceId),
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
            // Reached only when the server answered with success. A thrown failure such as 401
            // skips this line and leaves the token and device id in place.
            ClearSession();
            return r;
        }

        /// <summary>Ustaw deviceId; istniejąca sesja jest czyszczona.</summary>
        public void SetDeviceId(string deviceId) {
            // A token is bound to the device id it was issued with, so changing the id drops the
            // session. Unlike SetSession, this accepts a null or blank id.
            if (!string.IsNullOrWhiteSpace(_sessionToken)) ClearSession();
            _deviceId = deviceId;
        }

        // MARK: DTO mapping

        /// <summary>Pobierz aktualnie zalogowanego użytkownika (GET /me, §4.3): skalary + claims (role, permissions).</summary>
        public async Task<EViewApiUserDto> GetMeAsync(CancellationToken ct = default) {
            // Authenticated GET. Without a session no Authorization header is added, and the
            // server's 401 becomes EViewAuthenticationException.
            EViewApiMeResponse r = await SendAsync<NoApiRequestBody, EViewApiMeResponse>(
                    HttpMethod.Get,
                    RouteMe.Path,
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
            // Only the user object is returned, so the caller gets null when the response JSON has
            // no user field.
            return r?.User;
        }

        /// <summary>Pobierz listę urządzeń zalogowanego konta (<c>GET /api/v1/account/devices</c>).</summary>
        public async Task<EViewApiAccountDevicesResponse> GetAccountDevicesAsync(CancellationToken ct = default) {
            return await SendAsync<NoApiRequestBody, EViewApiAccountDevicesResponse>(
                    HttpMethod.Get,
                    RouteAccountDevices.Path,
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
        }

        /// <summary>Pobierz listę maszyn admin console (<c>GET /api/v1/admin/machines</c>).</summary>
        public async Task<EViewApiAdminMachinesResponse> GetAdminMachinesAsync(CancellationToken ct = default) {
            return await SendAsync<NoApiRequestBody, EViewApiAdminMachinesResponse>(
                    HttpMethod.Get,
                    RouteAdminMachines.Path,
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
        }

        /// <summary>Pobierz listę użytkowników admin console (<c>GET /api/v1/admin/users</c>).</summary>
        public async Task<EViewApiAdminUsersResponse> GetAdminUsersAsync(CancellationToken ct = default) {
            return await SendAsync<NoApiRequestBody, EViewApiAdminUsersResponse>(
                    HttpMethod.Get,
                    RouteAdminUsers.Path,
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
        }

        /// <summary>Pobierz rejestr usług i deklaratywne ACL dostępu (kontrakt §6 v5.4).</summary>
        public async Task<EViewApiBootstrapResponse> GetBootstrapAsync(CancellationToken ct = default) {
            return await SendAsync<NoApiRequestBody, EViewApiBootstrapResponse>(
                    HttpMethod.Get,
                    RouteBootstrap.Path,
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
        }

        /// <summary>Pobierz ustawienia operatora.</summary>
        public async Task<EViewApiSettingsDto> GetSettingsAsync(CancellationToken ct = default) {
            // GET and the PUT in UpdateSettingsAsync share one route. Both return only the
            // settings part of the response.
            EViewApiSettingsResponse r = await SendAsync<NoApiRequestBody, EViewApiSettingsResponse>(
                    HttpMethod.Get,
                    RouteSettings.Path,
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
            return r?.Settings;
        }

        /// <summary>Zapisz ustawienia operatora (patch).</summary>
        public async Task<EViewApiSettingsDto> UpdateSettingsAsync(EViewApiSettingsUpdateRequest request, CancellationToken ct = default) {
            // A null request throws before any network call is made.
            ArgumentNullException.ThrowIfNull(request);
            EViewApiSettingsResponse r = await SendAsync<EViewApiSettingsUpdateRequest, EViewApiSettingsResponse>(
                    HttpMethod.Put,
                    RouteSettings.Path,
                    request,
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
            return r?.Settings;
        }

        /// <summary>Pobierz zewnętrzną ścieżkę aktualizacji aplikacji (<c>GET /api/v1/updates/{app}/{buildType}/{platform}</c>).</summary>
        public async Task<EViewApiUpdateManifestResponse> GetAppUpdateManifestAsync(string appKind, int updateType, string platform, CancellationToken ct = default) {
            // appKind must have text, while platform may be empty. Neither value is escaped before
            // it goes into the path.
            ArgumentException.ThrowIfNullOrWhiteSpace(appKind);
            ArgumentNullException.ThrowIfNull(platform);
            // Only 0 selects the "dev" channel; every other value, negative ones included, selects
            // "pro".
            string buildType = updateType == 0 ? "dev" : "pro";
            // For example "viewer", 1 and "android" give "api/v1/updates/viewer/pro/android". The
            // invariant culture keeps the formatting stable on any machine locale.
            string url = string.Format(System.Globalization.CultureInfo.InvariantCulture, RouteAppUpdateManifest.FormatPath, appKind, buildType, platform);
            return await SendAsync<NoApiRequestBody, EViewApiUpdateManifestResponse>(
                    HttpMethod.Get,
                    url,
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Adds or changes a saved device in one POST, used by AddPeerAsync and UpdatePeerAsync.
        /// Whether it adds or changes follows from the PeerId in the request.
        /// </summary>
        public async Task<EViewApiPeerDto> UpsertDeviceAsync(EViewApiPeerUpsertRequest request, CancellationToken ct = default) {
            ArgumentNullException.ThrowIfNull(request);
            // A non-success status throws through OnFailure. A success body that deserializes to
            // null throws in DeserializeSuccess.
            EViewApiPeerResponse r = await SendAsync<EViewApiPeerUpsertRequest, EViewApiPeerResponse>(
                    HttpMethod.Post,
                    RoutePeers.Path,
                    request,
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
            // Returns only the peer from the response, or null when the response has none.
            return r?.Peer;
        }

        /// <summary>
        /// Removes a saved device by its numeric id. It reports true only when the server confirms
        /// the deletion.
        /// </summary>
        public async Task<bool> DeletePeerAsync(double peerId, string machineId, string userMachine, CancellationToken ct = default) {
            // A blank machine id or user machine returns false at once, without contacting the
            // server.
            if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(userMachine)) return false;
            // For example peerId 12 gives "api/v1/peers/12/delete".
            string url = PeerWire.PathDeletePeer(peerId);
            EViewApiDeletePeerResponse r = await SendAsync<EViewApiPeerDeleteRequest, EViewApiDeletePeerResponse>(
                HttpMethod.Post,
                url,
                new EViewApiPeerDeleteRequest { PeerId = peerId, MachineId = machineId, UserMachine = userMachine },
                authenticated: true,
                ct: ct).ConfigureAwait(false);
            // False covers both an explicit false and a missing Deleted field. HTTP errors still
            // throw rather than returning false.
            return r?.Deleted == true;
        }

        /// <summary>
        /// Overload for ids kept as text on the client. The text is parsed first and the call then
        /// goes through the numeric overload.
        /// </summary>
        public Task<bool> DeletePeerAsync(string peerClientId, string machineId, string userMachine, CancellationToken ct = default) {
            // For example "12" parses to 12.0, while "abc" or "1,5" fails under the invariant
            // culture and gives false with no request sent.
            if (!PeerWire.TryParseClientPeerIdToDouble(peerClientId, out double id)) return Task.FromResult(false);
            return DeletePeerAsync(id, machineId, userMachine, ct);
        }

        // MARK: API

        public async Task<EViewApiPeerFavoriteResponse> ToggleDeviceFavoriteAsync(double peerId, string machineId, string userMachine, int fav, CancellationToken ct = default) {
            // The id goes into the path and also into the body. The int fav value is passed
            // through as it is.
            string url = PeerWire.PathTogglePeerFavorite(peerId);
            return await SendAsync<EViewApiPeerFavoriteRequest, EViewApiPeerFavoriteResponse>(
                    HttpMethod.Post,
                    url,
                    new EViewApiPeerFavoriteRequest { PeerId = peerId, MachineId = machineId, UserMachine = userMachine, Fav = fav },
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Rozpocznij rejestrację/potwierdzenie TOTP (<c>POST /api/v1/auth/mfa/setup</c>) — zwraca sekret TOTP i URI OTP Auth (do QR) wymagane do autentykatorów.
        /// </summary>
        public async Task<EViewApiMfaSetupStartResponse> StartMfaSetupAsync(CancellationToken ct = default) {
            // POST with no body; the server creates the TOTP secret for the session user.
            return await SendAsync<NoApiRequestBody, EViewApiMfaSetupStartResponse>(
                HttpMethod.Post,
                RouteMfaSetup.Path,
                authenticated: true,
                ct: ct).ConfigureAwait(false);
        }

        /// <summary>Potwierdź kod TOTP (<c>POST /api/v1/auth/mfa/setup/confirm</c>) i włącz MFA dla konta; zwraca jednorazowe kody zapasowe.</summary>
        public async Task<EViewApiMfaSetupConfirmResponse> ConfirmMfaSetupAsync(string code, CancellationToken ct = default) {
            return await SendAsync<EViewApiMfaSetupConfirmRequest, EViewApiMfaSetupConfirmResponse>(
                    HttpMethod.Post,
                    RouteMfaSetupConfirm.Path,
                    new EViewApiMfaSetupConfirmRequest(code),
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
        }

        #region settings-mfa-setup, /api/v1/auth/mfa/status

        /// <summary>Pobierz stan logowania dwuetapowego użytkownika sesyjnego (<c>GET /api/v1/auth/mfa/status</c>).</summary>
        public async Task<EViewApiMfaStatusResponse> GetMfaStatusAsync(CancellationToken ct = default) {
            return await SendAsync<NoApiRequestBody, EViewApiMfaStatusResponse>(
                HttpMethod.Get,
                RouteMfaStatus.Path,
                authenticated: true,
                ct: ct).ConfigureAwait(false);
        }

        /// <summary>Wyłącz MFA (<c>POST /api/v1/auth/mfa/disable</c>; kontrakt §7.6.4).</summary>
        public async Task<EViewApiMfaStatusResponse> DisableMfaAsync(CancellationToken ct = default) {
            return await SendAsync<NoApiRequestBody, EViewApiMfaStatusResponse>(
                HttpMethod.Post,
                PathMfaDisable,
                authenticated: true,
                ct: ct).ConfigureAwait(false);
        }

        #endregion

        /// <summary>Shared transport boundary for API request/response mechanics.</summary>
        private async Task<TResponse> SendAsync<TRequest, TResponse>(
            HttpMethod method,
            string relativeUrl,
            TRequest body = default,
            bool authenticated = true,
            CancellationToken ct = default)
            where TResponse : class {
            // The request message is disposed when SendAsync returns or throws, and the response
            // below is disposed the same way.
            using var request = BuildRequest(method, relativeUrl, body, authenticated);
            using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read as text before the status is checked, so that a failure can pass
            // the server's message to OnFailure.
            string content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Logs, for example, "API 401 Unauthorized". The result of the diagnostic check is
            // discarded.
            _ = Services.Diagnostic.Check($"API {(int)response.StatusCode} {response.StatusCode}");
            // Adds a second log line naming the request body type and the path, so that a 401 can
            // be traced to one endpoint. With no body the type name is empty.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                _ = Services.Diagnostic.Check($"API Unauthorized: {body?.GetType().Name}/{relativeUrl}");
            }
            // OnFailure throws on every branch, so this return is never reached with a value.
            if (!response.IsSuccessStatusCode) {
                return OnFailure<TResponse>(response.StatusCode, content);
            }
            // Only a 2xx response gets here. Empty or malformed JSON makes JsonSerializer throw
            // JsonException, which passes straight to the caller.
            return DeserializeSuccess<TResponse>(content);
        }

        /// <summary>
        /// Builds the outgoing message for SendAsync from the instance's base URL, device id and
        /// token.
        /// </summary>
        private HttpRequestMessage BuildRequest<TRequest>(
            HttpMethod method,
            string relativeUrl,
            TRequest body,
            bool authenticated) {
            string url = BaseUrl + "/" + relativeUrl;
            var request = new HttpRequestMessage(method, url);
            // Added on every request, including unauthenticated ones such as login.
            request.Headers.Add(DeviceHeaderName, _deviceId);
            // Asking for authentication without a stored token sends the request without an
            // Authorization header. The server then decides, usually with a 401 that OnFailure
            // turns into EViewAuthenticationException.
            if (authenticated && !string.IsNullOrWhiteSpace(_sessionToken)) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _sessionToken);
            }
            // Null body means no content at all, which is how GET calls and body-less POSTs such
            // as StartMfaSetupAsync go out.
            if (body is not null) {
                request.Content = JsonContent.Create(body, options: JsonOptions);
            }
            return request;
        }

        /// <summary>
        /// Maps a non-success status to an exception. The generic return type exists only so that
        /// SendAsync can return the call's result; every path throws.
        /// </summary>
        private TResponse OnFailure<TResponse>(System.Net.HttpStatusCode status, string raw)
            where TResponse : class {
            // The error body is expected to look like {"error":"..."}. A body that is not such
            // JSON, for example HTML or plain text, leaves errors null.
            EViewApiErrorResponse errors;
            try {
                errors = JsonSerializer.Deserialize<EViewApiErrorResponse>(raw, JsonOptions);
            } catch (JsonException) {
                errors = null;
            }
            // Falls back to the whole raw body when there is no error field. For example a 403
            // with body "Forbidden" gives the message "Forbidden".
            string message = errors?.Error ?? raw;

            // 401 and 403 get their own exception types so that callers can handle re-login and
            // missing rights separately from other failures.
            switch ((int)status) {
                case 401: throw new EViewAuthenticationException(message, (int)status);
                case 403: throw new EViewAccessForbiddenException(message, (int)status);
                case 409:
                case 423:
                case 406:
                    throw new EViewRuntimeException(status, message);         // SessionConflict/MachineBusy/UnsupportedClient
                default:
                    // Any other status, such as 404 or 500, carries the full raw body rather than
                    // the parsed message.
                    throw new EViewServiceException(status, raw);
            }
        }

        /// <summary>
        /// Turns a 2xx body into TResponse for SendAsync.
        /// </summary>
        private TResponse DeserializeSuccess<TResponse>(string raw) where TResponse : class {
            TResponse r = JsonSerializer.Deserialize<TResponse>(raw, JsonOptions);
            // A body of the JSON literal null deserializes to null. It is reported as a 500-style
            // runtime error rather than returned.
            if (r is not null) return r;
            throw new EViewRuntimeException(System.Net.HttpStatusCode.InternalServerError, "API response deserialization failed.");
        }

        /// <summary>Downloads the Android package; id is its byte length and expectedSha256 its digest from the manifest.</summary>
        public async Task<byte[]> DownloadFullApk(
            long id,
            CancellationToken ct = default,
            string expectedSha256 = null) {
            // The path is fixed and does not go under api/v1. The request is built here rather
            // than by BuildRequest, so it carries neither the device header nor a token.
            using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/Client/eView.apk");
            HttpResponseMessage resp;
            try {
                // Reading only the headers lets the media type be checked before the body is
                // downloaded. Transport errors and timeouts are wrapped with a failure code from
                // DownloadIoMap.
                resp = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            } catch (HttpRequestException ex) {
                throw new EViewRuntimeException(ApiUpdateDownloadFailure.DownloadIoMap(ex), ex.Message, ex);
            } catch (TaskCanceledException ex) { // ct kill
                throw new EViewRuntimeException(ApiUpdateDownloadFailure.DownloadIoMap(ex), ex.Message, ex);
            } catch (IOException ex) {
                throw new EViewRuntimeException(ApiUpdateDownloadFailure.DownloadIoMap(ex), ex.Message, ex);
            }
            using HttpResponseMessage ownedResp = resp;

            // The media type decides acceptance, not the status code: only the Android package
            // type or application/octet-stream is read as the package. Anything else is sniffed so
            // that the exception can say what came instead.
            if (!IsApkMediaType(resp.Content.Headers.ContentType?.MediaType)) {
                ApkInvalidContentKind bad = await SniffApkContentKind(resp).ConfigureAwait(false);
                throw new EViewRuntimeException(ApiUpdateDownloadFailure.FileUnavailable(), "APK not served", new ApkContentException(bad));
            }

            byte[] buf;
            try {
                // The whole package is held in memory. Failures during the body read are wrapped
                // in the same way as during the send.
                buf = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            } catch (HttpRequestException ex) {
                throw new EViewRuntimeException(ApiUpdateDownloadFailure.DownloadIoMap(ex), ex.Message, ex);
            } catch (TaskCanceledException ex) { // ct kill
                throw new EViewRuntimeException(ApiUpdateDownloadFailure.DownloadIoMap(ex), ex.Message, ex);
            } catch (IOException ex) {
                throw new EViewRuntimeException(ApiUpdateDownloadFailure.DownloadIoMap(ex), ex.Message, ex);
            }

            // The length is compared with the expected byte count before hashing, so a truncated
            // download is reported as incomplete rather than as a hash mismatch.
            if (buf.Length != (int)id) {
                throw new EViewRuntimeException(ApiUpdateDownloadFailure.FileIncompleteSize(), $"Incomplete APK {buf.Length} != {id}");
            }
            // A missing expected digest is refused only after the full download. Without it the
            // package is never returned.
            if (string.IsNullOrWhiteSpace(expectedSha256)) throw new EViewException(System.Net.HttpStatusCode.BadRequest, "APK SHA256 is required");
            // ToHexString gives uppercase hex, which is why the comparison below ignores case.
            string actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(buf));
            // The expected value is trimmed, so a digest with surrounding whitespace or in
            // lowercase still matches.
            if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase)) {
                throw new EViewException(System.Net.HttpStatusCode.Conflict, "APK SHA256 mismatch");
            }

            return buf;
        }

        // MARK: Routes

        /// <summary>Origin serwera (scheme://host:port) albo pusty, gdy brak konfiguracji.</summary>
        public string BaseUrl { get; }

        /// <summary>
        /// Keeps only the origin of an absolute URL (path, query and fragment dropped); blank gives
        /// "". Text that is not an absolute URL is returned trimmed, for the caller to refuse.
        /// </summary>
        private static string NormalizeBaseUrlOrEmpty(string baseUrl) {
            // Null, empty and whitespace all give "", which the constructors treat as "no server
            // configured".
            if (string.IsNullOrWhiteSpace(baseUrl)) return "";
            string trimmed = baseUrl.Trim();
            return Uri.TryCreate(trimmed, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? uri.GetLeftPart(UriPartial.Authority)
                : trimmed.TrimEnd('/');
        }

        /// <summary>Ścieżka trasy; FormatPath to ta sama ścieżka z miejscami {0}, {1}… do string.Format.</summary>
        private sealed record ApiRoute(string Path) {
            /// <summary>
            /// Returns the same string as Path. Routes with {0}, {1}… placeholders, such as the
            /// update manifest, are passed to string.Format, and plain routes are used as they are.
            /// </summary>
            public string FormatPath => Path;
        }

        /// <summary>
        /// Every route is relative and has no leading slash; BuildRequest adds the one separator
        /// after BaseUrl.
        /// </summary>
        private static readonly ApiRoute RouteAuthLogin = new(ApiPrefix + "/auth/login");
        private static readonly ApiRoute RouteAuthGoogle = new(ApiPrefix + "/auth/google");
        private static readonly ApiRoute RouteAuthMicrosoft = new(ApiPrefix + "/auth/microsoft");
        private static readonly ApiRoute RouteAuthMfaLogin = new(ApiPrefix + "/auth/mfa/login");
        private static readonly ApiRoute RouteAuthLogout = new(ApiPrefix + "/auth/logout");
        private static readonly ApiRoute RouteMfaSetup = new(ApiPrefix + "/auth/mfa/setup");
        private static readonly ApiRoute RouteMfaSetupConfirm = new(ApiPrefix + "/auth/mfa/setup/confirm");
        private static readonly ApiRoute RouteMfaStatus = new(ApiPrefix + "/auth/mfa/status");
        private const string PathMfaDisable = ApiPrefix + "/auth/mfa/disable";
        private static readonly ApiRoute RouteMe = new(ApiPrefix + "/me");
        private static readonly ApiRoute RouteAccountDevices = new(ApiPrefix + "/account/devices");
        private static readonly ApiRoute RouteAdminMachines = new(ApiPrefix + "/admin/machines");
        private static readonly ApiRoute RouteAdminUsers = new(ApiPrefix + "/admin/users");
        private static readonly ApiRoute RouteBootstrap = new(ApiPrefix + "/bootstrap");
        private static readonly ApiRoute RouteSettings = new(ApiPrefix + "/settings");
        /// <summary>
        /// Three placeholders, filled in order with app kind, build type and platform in
        /// GetAppUpdateManifestAsync.
        /// </summary>
        private static readonly ApiRoute RouteAppUpdateManifest = new(ApiPrefix + "/updates/{0}/{1}/{2}");
        private static readonly ApiRoute RoutePeers = new(ApiPrefix + "/peers");
        private static readonly ApiRoute RouteGroups = new(ApiPrefix + "/devices/groups");
        private static readonly ApiRoute RouteGroupsEnsure = new(ApiPrefix + "/devices/groups/ensure");
        private static readonly ApiRoute RouteMachineTelemetry = new(ApiPrefix + "/machines/telemetry");
        private const string PathMachineAccessPassword = ApiPrefix + "/machines/access-password";
        private const string PathMachineAccessPasswordSet = ApiPrefix + "/machines/access-password/set";
        private const string PathMachineAccessPreferenceRead = ApiPrefix + "/machines/access-preference";
        private const string PathMachineAccessPreferenceWrite = ApiPrefix + "/machines/access-preference/save";
        private const string PathServiceActionConsume = ApiPrefix + "/service-actions/consume";

        /// <summary>
        /// The machine id is percent-escaped, so "PC 01" becomes "PC%2001", and a null id becomes
        /// an empty final segment.
        /// </summary>
        private static string PathMonitorMachineSystem(string machineId) => ApiPrefix + "/monitor/systeminfo/" + Uri.EscapeDataString(machineId ?? "");

        private static string PathMonitorMachineActivity(string machineId) => ApiPrefix + "/monitor/activity/" + Uri.EscapeDataString(machineId ?? "");

        /// <summary>Peer ids travel as invariant numbers in the path (peers/{id}/…).</summary>
        private static class PeerWire {
            /// <summary>
            /// The invariant culture makes 12.5 print as "12.5" rather than "12,5" on a comma
            /// locale. A whole number such as 12.0 prints as "12".
            /// </summary>
            public static string PathDeletePeer(double peerId) => RoutePeers.Path + "/" + peerId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/delete";

            public static string PathTogglePeerFavorite(double peerId) => RoutePeers.Path + "/" + peerId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/favorite";

            /// <summary>
            /// NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
            /// separator, so "1e3" parses to 1000 and "1,000" fails.
            /// </summary>
            public static bool TryParseClientPeerIdToDouble(string peerClientId, out double id) =>
                double.TryParse(peerClientId, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out id);
        }

        // MARK: Saved devices and categories (SavedPeerEditorPage)

        /// <summary>Kategorie konta (<c>GET /api/v1/devices/groups</c>).</summary>
        public async Task<EViewApiGroupDto[]> ListGroupsAsync(CancellationToken ct = default) {
            // Authenticated GET for the account's categories.
            EViewApiGroupsResponse r = await SendAsync<NoApiRequestBody, EViewApiGroupsResponse>(
                    HttpMethod.Get,
                    RouteGroups.Path,
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
            // A missing groups list gives an empty array, never null, so callers can enumerate the
            // result directly.
            return r?.Groups?.ToArray() ?? Array.Empty<EViewApiGroupDto>();
        }

        /// <summary>Pobierz albo utwórz kategorię po nazwie (<c>POST /api/v1/devices/groups/ensure</c>).</summary>
        public async Task<EViewApiGroupDto> CreateGroupAsync(string name, CancellationToken ct = default) {
            EViewApiGroupResponse r = await SendAsync<EViewApiEnsureGroupRequest, EViewApiGroupResponse>(
                    HttpMethod.Post,
                    RouteGroupsEnsure.Path,
                    new EViewApiEnsureGroupRequest { Name = name },
                    authenticated: true,
                    ct: ct)
                .ConfigureAwait(false);
            return r?.Group;
        }

        /// <summary>Dodaj zapisane urządzenie (PeerId 0 = dodaj).</summary>
        public Task<EViewApiPeerDto> AddPeerAsync(string name, string machineId, string password, string groupName, string description, CancellationToken ct = default) {
            // PeerId is left at its default, which marks the request as an add. Note the parameter
            // order: here password comes third, while UpdatePeerAsync takes it last.
            return UpsertDeviceAsync(new EViewApiPeerUpsertRequest {
                OwnName = name, MachineId = machineId, AccessPassword = password, GroupName = groupName, Description = description
            }, ct);
        }

        /// <summary>Zmień zapisane urządzenie o danym id.</summary>
        public Task<EViewApiPeerDto> UpdatePeerAsync(double id, string name, string machineId, string groupName, string description, string password, CancellationToken ct = default) {
            // Same upsert call as AddPeerAsync, with the existing id set so that the server
            // changes that entry.
            return UpsertDeviceAsync(new EViewApiPeerUpsertRequest {
                PeerId = id, OwnName = name, MachineId = machineId, AccessPassword = password, GroupName = groupName, Description = description
            }, ct);
        }

        // MARK: APK content checks

        private static bool IsApkMediaType(string mediaType) =>
            string.Equals(mediaType, "application/vnd.android.package-archive", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mediaType, "application/octet-stream", StringComparison.OrdinalIgnoreCase);

        /// <summary>Sniffs what was served instead of a package from the start of the body.</summary>
        private static async Task<ApkInvalidContentKind> SniffApkContentKind(HttpResponseMessage resp) {
            // Reads the whole body as text to classify it. The result feeds only the
            // ApkContentException, not the download result.
            string head;
            try {
                // Leading whitespace is removed first, so that "  <html>" still counts as HTML.
                // Only HttpRequestException maps to Unreadable; other errors propagate.
                head = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).TrimStart();
            } catch (HttpRequestException) {
                return ApkInvalidContentKind.Unreadable;
            }
            // Checked in order: empty, then a markup start "<", then a JSON start "{" or "[", and
            // anything else counts as plain text.
            if (head.Length == 0) return ApkInvalidContentKind.Empty;
            // For example a server error page beginning "<!DOCTYPE html>" is classed as Html.
            if (head.StartsWith("<", StringComparison.Ordinal)) return ApkInvalidContentKind.Html;
            if (head.StartsWith("{", StringComparison.Ordinal) || head.StartsWith("[", StringComparison.Ordinal)) return ApkInvalidContentKind.Json;
            return ApkInvalidContentKind.Text;
        }
    }
}
