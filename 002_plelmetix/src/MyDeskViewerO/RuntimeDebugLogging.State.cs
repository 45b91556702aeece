namespace pl.elmetix.MyDeskViewerO {
    static partial class RuntimeDebugLogging {
        const string PreferenceKey = "mydeskviewero.debug.enabled";
        const string AppName = "MyDeskViewerO";
        static readonly object Sync = new();
        /// <summary>
        /// Matches a credential-like key, ignoring case, then "=" or ":" and its value. The value
        /// runs up to the next whitespace, comma or semicolon, so "password=abc;x" matches
        /// "password=abc".
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex SecretPattern = new(
            "(?i)(password|pass|token|cookie|authorization|secret)\\s*([=:])\\s*[^\\s,;]+");
        /// <summary>
        /// Int rather than bool so Interlocked.Exchange can swap it; 1 means Initialize already
        /// ran.
        /// </summary>
        static int _initialized;
        /// <summary>
        /// Volatile so other threads see the latest value set by SetEnabled.
        /// </summary>
        static volatile bool _enabled;

        internal static bool Enabled {
            get { return _enabled; }
        }

        /// <summary>
        /// The path is rebuilt on each read, and nothing here creates the directory.
        /// </summary>
        internal static string LocalLogPath {
            get {
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    AppName,
                    "Logs");
                return Path.Combine(directory, "client-debug.log");
            }
        }

        internal static void Initialize() {
            // Only the first call reads the preference; later calls return at once.
            if (Interlocked.Exchange(ref _initialized, 1) != 0)
                return;
            // The flag persists across launches and defaults to false when never set.
            _enabled = Preferences.Default.Get(PreferenceKey, false);
            if (_enabled)
                LogLocal("debug-logging-start", "Debug logging left enabled for the next client launch.");
        }

        internal static void SetEnabled(bool enabled) {
            // The in-memory flag changes before it is persisted, and disabling returns without
            // writing an entry.
            _enabled = enabled;
            Preferences.Default.Set(PreferenceKey, enabled);
            if (!enabled)
                return;
            LogLocal("debug-logging-enabled", "Debug logging enabled before the current client session started.");
        }
    }
}
