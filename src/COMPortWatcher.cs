/*
 * Reports serial ports appearing and disappearing by subscribing to WMI creation and deletion
 * events for Win32_SerialPort. WMI is polled at a one-second interval, and each port's DeviceID
 * string is passed to caller-supplied callbacks. The constructor stores the callbacks, and
 * StartWatching creates and starts the watchers. The private handlers pull DeviceID out of each
 * event's TargetInstance and invoke the matching callback. StopWatching or Dispose stops, unhooks
 * and releases the watchers; the insertion watcher is created only when an insertion callback was
 * given.
 */
using System;
using System.Management;

namespace SerialPortMonitor
{
    public class COMPortWatcher : IDisposable
    {
        /// <summary>
        /// Set by StartWatching and reset to null by Dispose; the insertion watcher stays null when
        /// no insertion callback was supplied.
        /// </summary>
        private ManagementEventWatcher removalWatcher;
        private ManagementEventWatcher insertionWatcher;

        private readonly Action<string> onDeviceRemoved;
        private readonly Action<string> onDeviceInserted;
        /// <summary>
        /// Once set, later Dispose calls do nothing, so disposing twice is harmless.
        /// </summary>
        private bool disposedValue;

        public COMPortWatcher(Action<string> onDeviceRemoved, Action<string> onDeviceInserted = null)
        {
            // The removal callback is required, while the insertion callback may be null, which
            // disables insertion watching entirely.
            this.onDeviceRemoved = onDeviceRemoved ?? throw new ArgumentNullException(nameof(onDeviceRemoved));
            this.onDeviceInserted = onDeviceInserted;
        }

        public void StartWatching()
        {
            try
            {
                // The one-second TimeSpan is the WQL WITHIN polling interval, so a removal may be
                // reported up to about a second after it happens.
                var removalQuery = new WqlEventQuery("__InstanceDeletionEvent", new TimeSpan(0, 0, 1), "TargetInstance ISA 'Win32_SerialPort'");
                removalWatcher = new ManagementEventWatcher(removalQuery);
                removalWatcher.EventArrived += DeviceRemoved;
                removalWatcher.Start();

                if (onDeviceInserted != null)
                {
                    var insertionQuery = new WqlEventQuery("__InstanceCreationEvent", new TimeSpan(0, 0, 1), "TargetInstance ISA 'Win32_SerialPort'");
                    insertionWatcher = new ManagementEventWatcher(insertionQuery);
                    insertionWatcher.EventArrived += DeviceInserted;
                    insertionWatcher.Start();
                }

                Console.WriteLine("Started watching for COM port changes...");
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the caller cannot tell whether watching started; a
                // failure after the removal watcher started leaves that watcher running.
                Console.WriteLine("An error occurred while starting watchers: " + ex.Message);
            }
        }

        public void StopWatching()
        {
            Dispose();
        }

        private void DeviceRemoved(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // TargetInstance is the Win32_SerialPort object the event describes; its DeviceID,
                // typically the COM name, is what the callback receives.
                var targetInstance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
                string deviceId = (string)targetInstance["DeviceID"];

                Console.WriteLine("[Removed] COM device: " + deviceId);
                onDeviceRemoved?.Invoke(deviceId);
            }
            catch (Exception ex)
            {
                // Exceptions, including ones thrown by the callback, are logged and swallowed here
                // rather than escaping from the event handler.
                Console.WriteLine("Error handling device removal: " + ex.Message);
            }
        }

        private void DeviceInserted(object sender, EventArrivedEventArgs e)
        {
            try
            {
                var targetInstance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
                string deviceId = (string)targetInstance["DeviceID"];

                Console.WriteLine("[Inserted] COM device: " + deviceId);
                onDeviceInserted?.Invoke(deviceId);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error handling device insertion: " + ex.Message);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Each watcher is stopped before its handler is detached and it is disposed,
                    // then nulled so it is not touched again.
                    if (removalWatcher != null)
                    {
                        removalWatcher.Stop();
                        removalWatcher.EventArrived -= DeviceRemoved;
                        removalWatcher.Dispose();
                        removalWatcher = null;
                    }

                    if (insertionWatcher != null)
                    {
                        insertionWatcher.Stop();
                        insertionWatcher.EventArrived -= DeviceInserted;
                        insertionWatcher.Dispose();
                        insertionWatcher = null;
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
