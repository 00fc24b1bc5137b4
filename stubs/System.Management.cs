// Stand-in for Windows Management Instrumentation (System.Management), which exists on Windows only.
// Compiled in place of the package elsewhere: a watcher polls SerialPort.GetPortNames() and raises
// EventArrived for each serial port that appeared (__InstanceCreationEvent) or disappeared (__InstanceDeletionEvent).
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace System.Management
{
    public class WqlEventQuery
    {
        /// <summary>
        /// The condition argument is ignored in this stub, unlike System.Management, where it is
        /// part of the WQL query that filters the events; here the event class name alone decides
        /// between ports that appeared and ports that disappeared.
        /// </summary>
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            EventClassName = eventClassName;
            WithinInterval = withinInterval;
        }

        public string EventClassName { get; }

        public TimeSpan WithinInterval { get; }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private readonly WqlEventQuery query;
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private string[] knownPorts;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            this.query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            knownPorts = SerialPort.GetPortNames();
            stopped.Reset();
            new Thread(Poll) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            stopped.Set();
        }

        public void Dispose()
        {
            Stop();
        }

        private void Poll()
        {
            while (!stopped.WaitOne(query.WithinInterval))
            {
                string[] ports = SerialPort.GetPortNames();
                IEnumerable<string> changed = query.EventClassName == "__InstanceCreationEvent" ? ports.Except(knownPorts) : knownPorts.Except(ports);
                knownPorts = ports;

                foreach (string port in changed.ToList())
                {
                    ManagementBaseObject targetInstance = new ManagementBaseObject();
                    targetInstance["DeviceID"] = port;
                    ManagementBaseObject newEvent = new ManagementBaseObject();
                    newEvent["TargetInstance"] = targetInstance;
                    EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
                }
            }
        }
    }
}
