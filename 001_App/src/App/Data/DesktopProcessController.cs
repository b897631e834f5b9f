/*
 * Starts and stops the desktop interface executable in user sessions, using process and file names
 * from SettingsStore. Starting in a session first kills any copy of the process already running
 * there. It then passes the path of the executable, beside the running assembly, to
 * ClientIdResolver. Every public method catches and logs its own exceptions, so callers get no
 * failure signal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Agent;
using Common.Log;
using nj;

namespace App.Data {
   internal static class DesktopProcessController {
      public static void RelaunchDesktopInterfaces() {
         try {
            // Settings are read again for every int the resolver yields. A failure in one start is
            // caught inside StartDesktopInterface, so the loop goes on to the next.
            foreach (int sessionId in ClientIdResolver.a()) {
               StartDesktopInterface(sessionId, SettingsStore.GetSettings().DesktopInterfaceFileName, SettingsStore.GetSettings().DesktopInterfaceProcessName);
            }
         }
         catch (Exception ex) {
            Log.LogException(ex, ResourceStrings.Ej());
         }
      }

      public static void RelaunchDesktopInterface(int sessionId) {
         try {
            StartDesktopInterface(sessionId, SettingsStore.GetSettings().DesktopInterfaceFileName, SettingsStore.GetSettings().DesktopInterfaceProcessName);
         }
         catch (Exception ex) {
            Log.LogException(ex, ResourceStrings.EK());
         }
      }

      public static void StartDesktopInterface(int sessionId, string executableName, string processName, bool enabled = true) {
         try {
            // Only processes in this session are killed; copies in other sessions keep running.
            if (IsProcessRunningInSession(sessionId, processName)) KillSessionProcesses(sessionId, processName);
            
            // CodeBase is a URI, so its path is unescaped before the directory is taken; a space
            // stored as %20 becomes a space again. A null directory falls back to empty, which
            // leaves executableName as a relative path.
            var assemblyPath = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            var executablePath = Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(assemblyPath.Path)) ?? string.Empty,
               executableName);
            // The boolean result only decides whether the success message is logged; false leaves
            // no log entry.
            if (ClientIdResolver.A(sessionId, executablePath, enabled, null, null, true)) {
               Log.WriteInfoLog(string.Format(ResourceStrings.Ek(), processName, sessionId));
            }
         }
         catch (Exception ex) {
            Log.LogException(ex, string.Format(ResourceStrings.EL(), processName, sessionId));
         }
      }

      /// <summary>
      /// Kills every process with the configured name in all sessions. An exception from one Kill
      /// stops the loop, leaving later processes running, and is logged.
      /// </summary>
      public static void KillDesktopProcesses() {
         try {
            var processesByName = Process.GetProcessesByName(SettingsStore.GetSettings().DesktopInterfaceProcessName).ToList();
            if (processesByName.Count <= 0) return;
            
            foreach (var process in processesByName) {
               process.Kill();
            }
            
            Log.WriteInfoLog(ResourceStrings.El());
         }
         catch (Exception ex) {
            Log.LogException(ex, ResourceStrings.EM());
         }
      }

      /// <summary>
      /// Same as KillDesktopProcesses but for any given name, which also goes into both log
      /// messages.
      /// </summary>
      public static void KillProcessesByName(string processName) {
         try {
            var processesByName = Process.GetProcessesByName(processName);
            if (processesByName.Length == 0) {
               return;
            }

            foreach (var process in processesByName) {
               process.Kill();
            }

            Log.WriteInfoLog(ResourceStrings.Em() + processName + ResourceStrings.EN());
         }
         catch (Exception ex) {
            Log.LogException(ex, ResourceStrings.En() + processName);
         }
      }

      private static void KillSessionProcesses(int sessionId, string processName) {
         try {
            var processesByName = Process.GetProcessesByName(processName).ToList();
            if (processesByName.Count <= 0) return;
            
            foreach (var process in processesByName.Where(process => process.SessionId == sessionId)) {
               process.Kill();
            }
            
            Log.WriteInfoLog(string.Format(ResourceStrings.EO(), processName, sessionId));
         }
         catch (Exception ex) {
            Log.LogException(ex, string.Format(ResourceStrings.Eo(), processName, sessionId));
         }
      }

      private static bool IsProcessRunningInSession(int sessionId, string processName) {
         var processesByName = Process.GetProcessesByName(processName);
         return processesByName.Any(process => process.SessionId == sessionId);
      }
   }
}
