// Stands in for System.Management's ManagementEventWatcher (stubs/System.Management replaces WMI):
// the process start and stop events of a WQL query (__InstanceCreationEvent/__InstanceDeletionEvent
// of Win32_Process, or Win32_ProcessStartTrace/Win32_ProcessStopTrace), seen by polling the
// process list in /proc, filtered by the query's process name condition (= or LIKE).
namespace System.Management
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;

    public class ManagementEventWatcher
    {
        private readonly string eventClass;
        private readonly bool tracesStarts;
        private readonly Regex processName;
        private readonly TimeSpan interval = TimeSpan.FromSeconds(1);
        private readonly object pollLock = new object();
        private Dictionary<string, Dictionary<string, object>> known;
        private Timer timer;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            var text = query.QueryString;
            eventClass = Regex.Match(text, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            tracesStarts = eventClass.Equals("__InstanceCreationEvent", StringComparison.OrdinalIgnoreCase) || eventClass.EndsWith("StartTrace", StringComparison.OrdinalIgnoreCase);
            if (!tracesStarts && !eventClass.Equals("__InstanceDeletionEvent", StringComparison.OrdinalIgnoreCase) && !eventClass.EndsWith("StopTrace", StringComparison.OrdinalIgnoreCase))
            {
                // WMI accepts any event query, but here anything other than a process start or
                // stop event throws.
                throw new NotSupportedException("Only process start and stop events are watched here: " + text);
            }
            var within = Regex.Match(text, @"\bWITHIN\s+([\d.]+)", RegexOptions.IgnoreCase);
            if (within.Success)
            {
                interval = TimeSpan.FromSeconds(double.Parse(within.Groups[1].Value, Globalization.CultureInfo.InvariantCulture));
            }
            // Only the process name condition filters events here, whereas WMI applies the whole
            // WHERE clause. LIKE's [ ] ranges are matched literally here.
            var name = Regex.Match(text, @"\b(?:TargetInstance\.)?(?:Process)?Name\s*(=|LIKE)\s*'([^']*)'", RegexOptions.IgnoreCase);
            var pattern = !name.Success ? ".*"
                : name.Groups[1].Value == "=" ? Regex.Escape(name.Groups[2].Value)
                : Regex.Escape(name.Groups[2].Value).Replace("%", ".*").Replace("_", ".");
            processName = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase);
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            lock (pollLock)
            {
                if (timer == null)
                {
                    known = ReadProcesses();
                    timer = new Timer(Poll, null, interval, interval);
                }
            }
        }

        public void Stop()
        {
            lock (pollLock)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private void Poll(object state)
        {
            if (!Monitor.TryEnter(pollLock))
            {
                return;
            }
            try
            {
                if (timer == null)
                {
                    return;
                }
                var now = ReadProcesses();
                var changed = (tracesStarts ? now.Where(p => !known.ContainsKey(p.Key)) : known.Where(p => !now.ContainsKey(p.Key)))
                    .Select(p => p.Value).Where(p => processName.IsMatch((string)p["Name"])).ToList();
                known = now;
                foreach (var process in changed)
                {
                    Raise(process);
                }
            }
            finally
            {
                Monitor.Exit(pollLock);
            }
        }

        private void Raise(Dictionary<string, object> process)
        {
            Dictionary<string, object> values;
            if (eventClass.StartsWith("__", StringComparison.Ordinal))
            {
                // This Win32_Process has only the five properties read below, whereas WMI's has
                // many more. Asking this one for any other property throws.
                values = new Dictionary<string, object> { { "TargetInstance", new ManagementBaseObject(null, process) } };
            }
            else
            {
                values = new Dictionary<string, object>
                {
                    { "ProcessName", process["Name"] },
                    { "ProcessID", process["ProcessId"] },
                    { "ParentProcessID", process["ParentProcessId"] }
                };
            }
            try
            {
                EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(null, values)));
            }
            catch (Exception)
            {
                // As with WMI's event sink, a handler's failure does not reach the watcher.
            }
        }

        /// <summary>
        /// The running processes as Win32_Process would show them, keyed by id and start time so a
        /// reused id is a new process. A program run by mono is named after its .exe.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> ReadProcesses()
        {
            var processes = new Dictionary<string, Dictionary<string, object>>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!uint.TryParse(Path.GetFileName(dir), out var pid))
                {
                    continue;
                }
                try
                {
                    var stat = File.ReadAllText(dir + "/stat");
                    var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    var args = File.ReadAllText(dir + "/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                    var path = args.Length == 0 ? stat.Substring(stat.IndexOf('(') + 1, stat.LastIndexOf(')') - stat.IndexOf('(') - 1) : args[0];
                    if (Path.GetFileName(path).StartsWith("mono", StringComparison.Ordinal))
                    {
                        path = args.FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) ?? path;
                    }
                    processes[pid + ":" + fields[19]] = new Dictionary<string, object>
                    {
                        { "Name", Path.GetFileName(path) },
                        { "ProcessId", pid },
                        { "ParentProcessId", uint.Parse(fields[1]) },
                        { "ExecutablePath", path },
                        { "CommandLine", string.Join(" ", args) }
                    };
                }
                catch (IOException)
                {
                    // The process ended while it was read.
                }
            }
            return processes;
        }
    }
}
