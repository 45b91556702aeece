namespace pl.elmetix.MyDeskViewerO {
    static partial class RuntimeDebugLogging {
        /// <summary>
        /// Appends one line to LocalLogPath while logging is enabled, with secrets
        /// (password=…, token=…) replaced by SecretPattern. Logging never throws.
        /// </summary>
        internal static void LogLocal(string eventName, string message) {
            if (!_enabled)
                return;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + eventName + "] " + message;
            line = SecretPattern.Replace(line, "$1$2***");
            try {
                lock (Sync) {
                    Directory.CreateDirectory(Path.GetDirectoryName(LocalLogPath)!);
                    File.AppendAllText(LocalLogPath, line + Environment.NewLine);
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }

    /// <summary>
    /// The debug switches of the pages (settings switch, 🐾 button). Hands on to
    /// RuntimeDebugLogging, which keeps the flag and the client debug log.
    /// </summary>
    internal static class Debugger {
        internal static bool DebugMode {
            get { RuntimeDebugLogging.Initialize(); return RuntimeDebugLogging.Enabled; }
            set { if (value != RuntimeDebugLogging.Enabled) RuntimeDebugLogging.SetEnabled(value); }
        }

        internal static string LogFilePath => RuntimeDebugLogging.LocalLogPath;

        /// <summary>The page that shows the debug state.</summary>
        internal static Page? MainPage { get; set; }

        internal static void Debug(string message) => RuntimeDebugLogging.LogLocal("debug", message);

        /// <summary>The page title carries 🐾 while debug logging is on.</summary>
        internal static void UpdateLogLabel() {
            if (MainPage != null)
                MainPage.Title = (MainPage.Title ?? "").Replace(" 🐾", "") + (DebugMode ? " 🐾" : "");
        }

        /// <summary>Starts the log file anew (OverwriteLog) or keeps appending.</summary>
        internal static void Create(bool OverwriteLog) {
            if (OverwriteLog) {
                try { File.Delete(LogFilePath); } catch (IOException) { }
            }
            Debug("debug log started");
        }

        internal static void InitialiseDevelop() => DebugMode = true;

        internal static void InitialiseRelease() => DebugMode = false;
    }
}
