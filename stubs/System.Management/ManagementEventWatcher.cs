// Stand-in for System.Management.ManagementEventWatcher (WMI): instead of watching the USB devices it looks at the
// simulated module files in the folder named by MICPOWER_DEVICES every N seconds ("WITHIN N" in the query) and
// raises a creation or deletion event for each module file that appeared or disappeared, until Stop or Dispose.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery _query;
        private volatile bool _stopped;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            var within = Regex.Match(_query.QueryString, @"\bWITHIN\s+(\d+)", RegexOptions.IgnoreCase);
            var seconds = within.Success ? int.Parse(within.Groups[1].Value) : 1;
            var creation = _query.QueryString.IndexOf("__InstanceCreationEvent", StringComparison.OrdinalIgnoreCase) >= 0;
            var folder = Environment.GetEnvironmentVariable("MICPOWER_DEVICES");
            var known = ListModuleFiles(folder);
            var thread = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(seconds * 1000);
                    if (_stopped)
                    {
                        return;
                    }
                    HashSet<string> now;
                    try
                    {
                        now = ListModuleFiles(folder);
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                    var changed = creation ? now.Except(known) : known.Except(now);
                    known = now;
                    foreach (var name in changed.OrderBy(n => n, StringComparer.Ordinal))
                    {
                        Raise(name);
                    }
                }
            }) { Name = "ManagementEventWatcher", IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            // The flag is never cleared, so Start after Stop gives a thread that ends at its first
            // wake without raising anything, unlike WMI, where a stopped watcher can be started
            // again.
            _stopped = true;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Raise(string fileName)
        {
            // usb#vid_13e4&pid_0007#<devId>#{guid} -> USB\VID_13E4&PID_0007\<devId>
            var parts = fileName.Split('#');
            var device = new ManagementBaseObject(new Dictionary<string, object>
            {
                { "DeviceID", parts[0].ToUpperInvariant() + "\\" + parts[1].ToUpperInvariant() + "\\" + parts[2] }
            });
            var newEvent = new ManagementBaseObject(new Dictionary<string, object> { { "TargetInstance", device } });
            EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
        }

        private static HashSet<string> ListModuleFiles(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return new HashSet<string>();
            }
            return new HashSet<string>(Directory.GetFiles(folder).Select(Path.GetFileName).Where(n => n.Split('#').Length >= 3));
        }
    }
}
