// Stand-in for System.Management's WMI event watchers (Mono's copy throws NotImplementedException):
// a started watcher receives the Win32_DeviceChangeEvent that Stubs.Lightbar.RaiseDeviceChange
// raises, when its query asks for that EventType.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs { }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName) => QueryString = queryOrEventClassName;

        public string QueryString { get; }
    }

    public class ManagementEventWatcher
    {
        private static readonly List<ManagementEventWatcher> _started = new List<ManagementEventWatcher>();

        public WqlEventQuery Query { get; set; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            lock (_started) _started.Add(this);
        }

        public void Stop()
        {
            lock (_started) _started.Remove(this);
        }

        internal static void Raise(int eventType)
        {
            ManagementEventWatcher[] watchers;
            lock (_started) watchers = _started.ToArray();

            foreach (var watcher in watchers.Where(w => w.Query != null &&
                Regex.IsMatch(w.Query.QueryString, $@"\bEventType\s*=\s*{eventType}\b")))
            {
                watcher.EventArrived?.Invoke(watcher, new EventArrivedEventArgs());
            }
        }
    }
}
