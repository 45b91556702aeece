using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerO {
    /// <summary>
    /// The app's one eViewCore client: its base URL from AppConfig (or ApiClient.SetBase) and its
    /// session from ApiSessionService, else the phone's device id.
    /// </summary>
    internal static class EnrollmentContext {
        private static readonly object Sync = new();
        private static api? _api;
        private static string _baseUrl = AppConfig.ApiBaseUrl;

        internal static Task<api> ApiCore() {
            lock (Sync) {
                if (_api == null) {
                    _api = new api(_baseUrl);
                    if (ApiSessionService.TryGetCredentials(out ControlSessionCredentials credentials))
                        _api.SetSession(credentials.Token, credentials.DeviceId);
                    else
                        _api.SetDeviceId(PhoneMachineId.Current);
                }
                return Task.FromResult(_api);
            }
        }

        /// <summary>Points the client at another server; the next ApiCore call builds it anew.</summary>
        internal static void SetBase(string baseUrl) {
            lock (Sync) {
                if (string.Equals(baseUrl, _api?.BaseUrl ?? _baseUrl, StringComparison.OrdinalIgnoreCase))
                    return;
                _baseUrl = baseUrl;
                _api?.Dispose();
                _api = null;
            }
        }
    }

    internal static class ApiClient {
        internal static void SetBase(string baseUrl) => EnrollmentContext.SetBase(baseUrl);
    }
}
