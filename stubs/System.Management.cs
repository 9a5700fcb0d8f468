// Stand-in for System.Management's WMI event watchers (Mono's copy throws NotImplementedException):
// a started watcher receives the Win32_DeviceChangeEvent that Stubs.Lightbar.RaiseDeviceChange
// raises, when its query asks for that EventType. As WMI does, a new query stops a running watcher.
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

        private WqlEventQuery _query;

        public WqlEventQuery Query
        {
            get => _query;
            set
            {
                Stop();
                _query = value;
            }
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            lock (_started) _started.Add(this);
        }

        public void Stop()
        {
            lock (_started) _started.Remove(this);
        }

        /// <summary>
        /// Gives the number of handlers that the event reached.
        /// </summary>
        internal static int Raise(int eventType)
        {
            ManagementEventWatcher[] watchers;
            lock (_started) watchers = _started.ToArray();

            var reached = 0;
            foreach (var watcher in watchers.Where(w => w.Query != null &&
                Regex.IsMatch(w.Query.QueryString, $@"\bEventType\s*=\s*{eventType}\b")))
            {
                reached += watcher.EventArrived?.GetInvocationList().Length ?? 0;
                watcher.EventArrived?.Invoke(watcher, new EventArrivedEventArgs());
            }

            return reached;
        }
    }
}
