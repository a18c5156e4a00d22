// Stand-in for the Windows session and shell calls (WTS console session, CreateProcessAsUser, the
// notifier's Start-menu shortcut): this machine has one console session, whose user is named by the
// environment variable TRANSFORM_CONSOLE_USER, and programs start as plain child processes.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace TransformLib.LibToastLauncher {
    public static class ProcessLauncherNormal {
        public static uint WTSGetActiveConsoleSessionId() {
            return 1;
        }

        public static bool StartProcessWithNormal(string app, string commandLine, bool visible) {
            return ProcessLauncher.Start(commandLine, null);
        }
    }

    public static class ProcessLauncher {
        public static bool StartProcessAsUser(string app, string commandLine, string dir, IntPtr token) {
            return Start(commandLine, dir);
        }

        /// <summary>
        /// The command line's first token, quoted or not, is the program and the rest its
        /// arguments; returns false when it can't be started.
        /// </summary>
        internal static bool Start(string commandLine, string dir) {
            Match m = Regex.Match(commandLine, "^\\s*(?:\"([^\"]*)\"|(\\S+))\\s*(.*)$");
            try {
                string program = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                var info = new ProcessStartInfo(program, m.Groups[3].Value) { UseShellExecute = false, WorkingDirectory = dir ?? "" };
                using (Process.Start(info)) {
                }
                return true;
            }
            catch (Exception) {
                return false;
            }
        }
    }

    public static class SessionFinder {
        /// <summary>
        /// The token of the user logged on at the console, or IntPtr.Zero when nobody is.
        /// </summary>
        public static IntPtr GetCurrentUserToken() {
            string user = Environment.GetEnvironmentVariable("TRANSFORM_CONSOLE_USER");
            return string.IsNullOrEmpty(user) ? IntPtr.Zero : new WindowsIdentity(user).Token;
        }

        public static IntPtr GetLocalInteractiveSession() {
            return GetCurrentUserToken();
        }
    }

    /// <summary>
    /// Toasts need the notifier's shortcut; here it is the text file TransformNotifier.lnk beside the
    /// service, naming the notifier's path.
    /// </summary>
    public class LibToastInstaller {
        public bool TryCreateShortcut() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string shortcut = Path.Combine(dir, "TransformNotifier.lnk");
            if (!File.Exists(shortcut)) {
                File.WriteAllText(shortcut, Path.Combine(dir, "TransformNotifier.exe"));
            }
            return File.Exists(shortcut);
        }
    }
}
