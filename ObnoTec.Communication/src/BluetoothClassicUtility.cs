/*
 * Discovers nearby Bluetooth Classic devices and, on Windows, watches Plug and Play entities to
 * keep one Bluetooth adapter active. Discovery runs on a thread pool task that races an optional
 * timeout. StartDeviceMonitoring fills a shared dictionary keyed by DeviceID from a WMI query,
 * subscribes to WMI change events and opens a named-pipe channel to a helper service. Each
 * Bluetooth change updates the dictionary and restarts a one-second timer; the timer's tick
 * reports the devices and applies the selection policy through the pipe. All of that state is
 * guarded by deviceLocker, and StopDeviceMonitoring tears it down.
 */
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace ObnoTec.Communication
{
    public static class BluetoothClassicUtility
    {
        public static readonly TimeSpan InquiryLength = TimeSpan.FromSeconds(3);
        public static readonly int ReceiveTimeout = 1000;
        /// <summary>
        /// Named-pipe endpoint of the helper service that SetDeviceEnabled calls to change a
        /// device's enabled state.
        /// </summary>
        private const string pipeUri = "net.pipe://localhost/Verity.BluetoothHelperServicePipe";


        #region USB device monitoring
        /// <summary>
        /// Guards devices, watcher, devicesChange, the pipe objects and the timer, since WMI
        /// events, timer ticks and start or stop calls can arrive on different threads.
        /// </summary>
        private static readonly object deviceLocker = new object();
        private static readonly Dictionary<string, UsbBluetoothDevice> devices = new Dictionary<string, UsbBluetoothDevice>();
        /// <summary>
        /// Debounce timer: every Bluetooth change restarts it, so a burst of events produces a
        /// single tick one second after the last one.
        /// </summary>
        private static readonly System.Timers.Timer timer = new System.Timers.Timer(1000d);
        private static ManagementEventWatcher watcher;
        private static Action<IEnumerable<UsbBluetoothDevice>> devicesChange;
        private static ChannelFactory<IBluetoothHelperService> pipeFactory;
        private static IBluetoothHelperService channel;
        static BluetoothClassicUtility()
        {
            // Subscribed once here rather than in StartDeviceMonitoring, so repeated start and
            // stop cycles never add a second handler.
            timer.Elapsed += TimerElapsed;
        }
        #endregion

        public static bool IsBluetoothAvailable()
        {
            // On Linux a failed radio lookup throws and leaves its own synchronization context on
            // the thread, which would hang the caller's later awaits: no radio, and the caller's back
            var context = SynchronizationContext.Current;
            // Only AggregateException is turned into false; any other exception still propagates,
            // with the context restored by the finally block.
            try
            {
                return BluetoothRadio.Default != null;
            }
            catch (AggregateException)
            {
                return false;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        /// <summary>
        /// A msTimeout of -1 waits until the scan finishes or the token is cancelled.
        /// </summary>
        public static async Task<(string name, ulong address)[]> GetDevicesAsync(int msTimeout = -1, CancellationToken token = default)
        {
            var scan = new BtClassicScanExecution(token);
            return await scan.DiscoverDevicesAsync(msTimeout);
        }

        public static (string name, ulong address)[] GetDevices(int msTimeout = -1)
        {
            // Runs the async scan on a pool thread and blocks on it, so its continuations never
            // need the calling thread's synchronization context.
            return Task.Run(() => GetDevicesAsync(msTimeout)).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static void StartDeviceMonitoring(Action<IEnumerable<UsbBluetoothDevice>> change = null)
        {
            lock (deviceLocker)
            {
                // Monitor locks are reentrant, so calling StopDeviceMonitoring under the same lock
                // is allowed and clears any earlier session first.
                StopDeviceMonitoring();

                devicesChange = change;

                // WITHIN 10 makes WMI poll every 10 seconds, so creation, deletion and
                // modification of PnP entities are reported up to that long after they happen.
                watcher = new ManagementEventWatcher("SELECT * FROM __InstanceOperationEvent WITHIN 10 WHERE TargetInstance ISA 'Win32_PnPEntity'");
                watcher.EventArrived += EventArrived;
                watcher.Start();

                pipeFactory = new ChannelFactory<IBluetoothHelperService>(new NetNamedPipeBinding(), new EndpointAddress(pipeUri));
                channel = pipeFactory.CreateChannel();

                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
                {
                    foreach (var mbo in searcher.Get())
                    {
                        // Entities without a ClassGuid are skipped before a UsbBluetoothDevice is
                        // built from them.
                        if (mbo["ClassGuid"] == null)
                            continue;

                        var device = new UsbBluetoothDevice(mbo);
                        // Add throws if two entities report the same DeviceID, unlike the indexer
                        // used for change events.
                        if (device.IsBluetooth)
                            devices.Add(device.DeviceID, device);
                    }
                }

                // Applies the selection policy to the initial snapshot right away; an error
                // returned by the helper service surfaces as an exception from this call.
                UpdateDevices();
            }
        }

        public static void StopDeviceMonitoring()
        {
            lock (deviceLocker)
            {
                if (watcher != null)
                {
                    // The callback is cleared first; a tick that gets the lock after this call
                    // reports nothing, and its policy pass sees an empty dictionary and changes
                    // nothing.
                    devicesChange = null;

                    watcher.Dispose();
                    watcher = null;

                    devices.Clear();
                    timer.Stop();

                    // Closing the factory ends the pipe channel, and channel becomes null until
                    // the next StartDeviceMonitoring creates a new one.
                    pipeFactory.Close();
                    channel = null;
                }
            }
        }

        private static void EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                lock (deviceLocker)
                {
                    var mbo = e.NewEvent["TargetInstance"] as ManagementBaseObject;

                    // ClassName is the WMI event class; only __InstanceDeletionEvent removes the
                    // entry, while creation and modification insert or replace it by DeviceID.
                    var type = e.NewEvent.ClassPath.ClassName;

                    var device = new UsbBluetoothDevice(mbo);
                    if (device.IsBluetooth)
                    {
                        if (type == "__InstanceDeletionEvent")
                            devices.Remove(device.DeviceID);
                        else
                            devices[device.DeviceID] = device;

                        // Stop then Start restarts the one-second countdown, deferring the tick
                        // while events keep arriving.
                        timer.Stop();
                        timer.Start();
                    }
                }
            }
            finally
            {
            }
        }

        private static void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (deviceLocker)
            {
                // Passes the dictionary's live Values collection, not a copy, and runs while the
                // lock is held.
                devicesChange?.Invoke(devices.Values);
                UpdateDevices();
                // A Timers.Timer repeats by default, so it is stopped after each tick until the
                // next event restarts it.
                timer.Stop();
            }
        }

        /// <summary>
        /// Called only with deviceLocker held, and devices with ConfigManagerErrorCode 0 count as
        /// enabled. Example: one own stick with code 22 and one other adapter with code 0 leads the
        /// first rule to disable the other adapter and the second rule to enable the stick.
        /// </summary>
        private static void UpdateDevices()
        {
            var usbDevices = devices.Values;
            var ourUsbDevices = usbDevices.Where(x => x.IsOurStick).ToList();
            var otherUsbDevices = usbDevices.Where(x => !x.IsOurStick).ToList();

            var ourUsbDevicesEnabled = ourUsbDevices.Where(x => x.ConfigManagerErrorCode == 0).ToList();
            var otherUsbDevicesEnabled = otherUsbDevices.Where(x => x.ConfigManagerErrorCode == 0).ToList();

            System.Diagnostics.Debug.WriteLine("BT: other: {0} ({1}) ours: {2} ({3})", otherUsbDevices.Count, otherUsbDevicesEnabled.Count, ourUsbDevices.Count, ourUsbDevicesEnabled.Count);

            if (ourUsbDevices.Count > 0 && otherUsbDevicesEnabled.Count > 0)
            {
                System.Diagnostics.Debug.WriteLine("BT: Disabling other devices");

                otherUsbDevicesEnabled.ForEach(d => SetDeviceEnabled(d.ClassGuid, d.DeviceID, false));
            }

            if (ourUsbDevices.Count > 0 && ourUsbDevicesEnabled.Count == 0)
                EnableDevice(ourUsbDevices.First(), "our");

            // When no own stick is present, the first other adapter is enabled only if none of the
            // others is enabled already.
            if (ourUsbDevices.Count == 0 && otherUsbDevicesEnabled.Count == 0 && otherUsbDevices.Count > 0)
                EnableDevice(otherUsbDevices.First(), "other");
        }

        private static void EnableDevice(UsbBluetoothDevice d, string type)
        {
            // Code 10 only disables the device here; the resulting change event brings it back
            // through UpdateDevices, which enables it if its code is then 22.
            if (d.ConfigManagerErrorCode == 10)
            {
                System.Diagnostics.Debug.WriteLine("BT: Restarting " + type + " device");
                SetDeviceEnabled(d.ClassGuid, d.DeviceID, false);
            }
            else if (d.ConfigManagerErrorCode == 22)
            {
                System.Diagnostics.Debug.WriteLine("BT: Enabling" + type + " device");
                SetDeviceEnabled(d.ClassGuid, d.DeviceID, true);
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("BT: Unknown errorCode: " + d.ErrorCode);
            }
        }

        private static void SetDeviceEnabled(Guid classGuid, string instanceId, bool enable)
        {
            // The helper returns null on success and an error message otherwise, which becomes an
            // exception thrown to the caller of the policy pass.
            var error = channel.SetDeviceEnabled(classGuid, instanceId, enable);
            if (error != null)
                throw new Exception(error);
        }

        private class BtClassicScanExecution
        {
            CancellationToken cancellationToken;

            public BtClassicScanExecution(CancellationToken cancellationToken)
            {
                this.cancellationToken = cancellationToken;
            }

            public async Task<(string name, ulong address)[]> DiscoverDevicesAsync(int msTimeout = -1)
            {
                // Fails fast if cancellation was requested before the scan starts.
                cancellationToken.ThrowIfCancellationRequested();

                // Runs the scan in this process: .NET 10 has no second application domain
                (string name, ulong address)[] result = null;
                Task scanTask = Task.Run(() =>
                {
                    var results = Enumerable.Empty<(string name, ulong address)>().ToArray();

                    try
                    {
                        using (var client = new BluetoothClient())
                        {
                            // Keeps only devices whose ClassOfDevice.Device value is 0x900 and
                            // reduces each one to its name and 64-bit address.
                            results = client
                                .DiscoverDevices()
                                .Where(x => (int)x.ClassOfDevice.Device == 0x900)
                                .Select(x => (x.DeviceName, x.DeviceAddress.ToUInt64()))
                                .ToArray();
                        }
                    }
                    catch (System.PlatformNotSupportedException)
                    {
                        // Ignore it, there is no BT radio
                    }
                    // Written only when the scan finishes; after a timeout the task keeps running,
                    // and a result that arrives late is not returned.
                    result = results;
                }, cancellationToken);

                try
                {
                    // The wait ends on whichever comes first: the scan finishing, the delay of
                    // msTimeout running out, or cancellation of the delay.
                    await Task.WhenAny(
                        Task.Delay(msTimeout, cancellationToken),
                        scanTask
                    ).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }

                // A null result means the timeout or cancellation came first, which yields an
                // empty array rather than an error.
                if (result == null) return Enumerable.Empty<(string name, ulong address)>().ToArray();
                return result.ToArray();
            }
        }

    }
}
