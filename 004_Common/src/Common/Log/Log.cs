namespace Common.Log
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Newtonsoft.Json;

    /// <summary>
    /// Writes the process's entries to the Windows event log, under the log that CreateLog names
    /// (the entry assembly's name until then).
    /// </summary>
    public static class Log
    {
        private static string _source = AppDomain.CurrentDomain.FriendlyName;

        public static void CreateEventSources(string[] logNames)
        {
            foreach (string logName in logNames)
            {
                if (!EventLog.SourceExists(logName))
                {
                    EventLog.CreateEventSource(logName, logName);
                }
            }
        }

        public static void CreateLog(string logName)
        {
            if (!EventLog.SourceExists(logName))
            {
                EventLog.CreateEventSource(logName, logName);
            }
            _source = logName;
        }

        /// <summary>
        /// Writes an Event Viewer custom view that gathers the given logs under the service's name.
        /// </summary>
        public static void CreateEventViewerCustomView(string serviceId, string version, string[] logNames)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Event Viewer", "Views");
            Directory.CreateDirectory(folder);
            string selects = string.Empty;
            foreach (string logName in logNames)
            {
                selects += $"<Select Path=\"{logName}\">*</Select>";
            }
            File.WriteAllText(Path.Combine(folder, serviceId + ".xml"),
                $"<ViewerConfig><QueryConfig><QueryParams><UserQuery /></QueryParams><QueryNode><Name>{serviceId} {version}</Name>" +
                $"<QueryList><Query Id=\"0\">{selects}</Query></QueryList></QueryNode></QueryConfig></ViewerConfig>");
        }

        public static void LogException(Exception exception, string context)
        {
            WriteEntry(context + Environment.NewLine + exception, EventLogEntryType.Error);
        }

        public static void WriteInfoLog(string message)
        {
            WriteEntry(message, EventLogEntryType.Information);
        }

        public static void WriteWarningLog(string message)
        {
            WriteEntry(message, EventLogEntryType.Warning);
        }

        public static void WriteErrorLog(string message)
        {
            WriteEntry(message, EventLogEntryType.Error);
        }

        public static string JsonToString(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        private static void WriteEntry(string message, EventLogEntryType type)
        {
            EventLog.WriteEntry(_source, message, type);
        }
    }
}
