/*
 * Discovers nearby devices that advertise the ObnotecService UUID. Initialize builds a filtered
 * watcher and starts a background consumer; the watcher's callback pushes only each advertiser's
 * address into a bounded channel. The consumer resolves each address to a device and caches its
 * name together with the time it was seen. Devices returns the cached entries seen within the last
 * 20 seconds. StartScan and StopScan throw until Initialize has run, and StartScan does nothing
 * when IsBluetoothAvailable is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace ObnoTec.Communication
{
    public static class BluetoothLEScan
    {
        static BluetoothLEScan()
        {
            // A capacity of 10 with DropWrite means addresses arriving while 10 are pending are
            // discarded rather than blocking the watcher callback. A dropped device is queued
            // again at its next advertisement.
            var channelOptions = new BoundedChannelOptions(10)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.DropWrite
            };
            _detectedDevicesAdvertisementChannel = Channel.CreateBounded<ulong>(channelOptions);
        }

        /// <summary>
        /// Seconds a cached device stays listed after it was last resolved.
        /// </summary>
        const int AvailableTimeout = 20;
        static BluetoothLEAdvertisementWatcher _watcher;
        static bool? _isBluetoothAvailable;
        /// <summary>
        /// Written together with _lastSeen under _cacheLock, so every key here also has a
        /// timestamp, which the indexer in GetAvailableCachedDevices relies on. Entries are only
        /// overwritten and never removed; the age filter is what hides stale devices.
        /// </summary>
        static Dictionary<ulong, string> _deviceCache = new Dictionary<ulong, string>();
        static Dictionary<ulong, DateTime> _lastSeen = new Dictionary<ulong, DateTime>();
        static readonly object _cacheLock = new object();
        private static Channel<ulong> _detectedDevicesAdvertisementChannel;
        private static bool _isInitialized = false;

        private static Task OnAdvertisementReceivedAsync(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs e)
        {
            // TryWrite returns false when the channel is full; the address is then dropped.
            _detectedDevicesAdvertisementChannel.Writer.TryWrite(e.BluetoothAddress);
            return Task.CompletedTask;
        }

        /// <summary>
        /// ToList runs inside the lock, so callers get a snapshot. Example: a device last seen at
        /// 12:00:00 is listed at 12:00:19.9 (19.9 &lt; 20) and gone at 12:00:20.
        /// </summary>
        private static IEnumerable<(ulong, string)> GetAvailableCachedDevices(DateTime now)
        {
            lock (_cacheLock)
                return _deviceCache.Where(x => (now - _lastSeen[x.Key]).TotalSeconds < AvailableTimeout).Select(x => (x.Key, x.Value)).ToList();
        }

        /// <summary>
        /// Each time data is signalled it drains all pending addresses, then waits again; the loop
        /// ends only when the channel's writer is completed.
        /// </summary>
        private static async Task ProcessDetectedDeviceAdvertisement()
        {
            var channel = _detectedDevicesAdvertisementChannel.Reader;
            while (await channel.WaitToReadAsync())
            {
                while (channel.TryRead(out var deviceId))
                {
                    try
                    {
                        var device = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(deviceId);
                        // Devices that resolve to null or have an empty name are not cached; their
                        // next advertisement queues them again.
                        if (device != null && !string.IsNullOrEmpty(device.Name))
                        {
                            lock (_cacheLock)
                            {
                                _deviceCache[device.BluetoothAddress] = device.Name;
                                _lastSeen[device.BluetoothAddress] = DateTime.Now;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // a device that vanished is looked up again at its next advertisement
                    }
                }
            }
        }

        /// <summary>
        /// Only a true result is cached: any other value is tested again on the next access. It
        /// blocks synchronously on GetDefaultAsync, and any exception yields false.
        /// </summary>
        private static bool IsBluetoothAvailableWinrtCheck
        {
            get
            {
                try
                {
                    if (_isBluetoothAvailable != true)
                    {
                        var adapter = BluetoothAdapter.GetDefaultAsync().AsTask().GetAwaiter().GetResult();
                        if (adapter == null)
                            _isBluetoothAvailable = false;
                        else
                            _isBluetoothAvailable = adapter.IsLowEnergySupported;
                    }
                    return _isBluetoothAvailable.GetValueOrDefault();
                }
                catch (Exception ex)
                {
                    _isBluetoothAvailable = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Evaluated on every access against the current time.
        /// </summary>
        public static IEnumerable<(ulong DeviceId, string Name)> Devices => GetAvailableCachedDevices(DateTime.Now);

        public static bool IsBluetoothAvailable
        {
            get
            {
                try
                {
                    bool osVersionLowerThanWindows8 = false;
                    // Version 6.2 is Windows 8. Example: 6.1 returns false, while 6.2 and 10.0 go
                    // on to the adapter check.
                    if (!OperatingSystem.IsWindows() || Environment.OSVersion.Version.Major < 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 2))
                    {
                        // Not Windows, or Windows 7 or lower: no WinRT (touching it off Windows crashes the process later).
                        osVersionLowerThanWindows8 = true;
                        // Sets false only when no result is known yet, leaving an earlier result
                        // in place.
                        if (!_isBluetoothAvailable.HasValue)
                            _isBluetoothAvailable = false;
                    }
                    if (osVersionLowerThanWindows8)
                        return false;

                    return IsBluetoothAvailableWinrtCheck;
                }
                catch (Exception ex)
                {
                    _isBluetoothAvailable = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Starts the watcher only from Created or Stopped, so a repeated call while scanning does
        /// nothing. Errors thrown by Start are swallowed.
        /// </summary>
        public static void StartScan()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("BluetoothLEScan is not initialized");
            if (!IsBluetoothAvailable)
                return;
            if (_watcher.Status == BluetoothLEAdvertisementWatcherStatus.Created || _watcher.Status == BluetoothLEAdvertisementWatcherStatus.Stopped)
            {
                try
                {
                    _watcher.Start();
                }
                catch (Exception ex)
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Stops only a Started watcher. Unlike StartScan, it does not check Bluetooth
        /// availability.
        /// </summary>
        public static void StopScan()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("BluetoothLEScan is not initialized");
            if (_watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
                _watcher.Stop();
        }

        /// <summary>
        /// A second call returns at once, so the watcher and consumer are created only once. The
        /// filter requires both the listed flags and the service UUID; active scanning also
        /// requests scan responses.
        /// </summary>
        public static void Initialize()
        {
            if (_isInitialized)
                return;
            var filter = new BluetoothLEAdvertisementFilter();
            filter.Advertisement = new BluetoothLEAdvertisement();
            filter.Advertisement.Flags = BluetoothLEAdvertisementFlags.LimitedDiscoverableMode | BluetoothLEAdvertisementFlags.ClassicNotSupported;
            filter.Advertisement.ServiceUuids.Add(BluetoothLEConstants.ObnotecService);
            _watcher = new BluetoothLEAdvertisementWatcher(filter);
            _watcher.ScanningMode = BluetoothLEScanningMode.Active;
            _watcher.Received += (w, e) => OnAdvertisementReceivedAsync(w, e);
            // The consumer task is not awaited; it runs in the background for as long as the
            // channel stays open.
            Task.Run(() => ProcessDetectedDeviceAdvertisement());
            _isInitialized = true;
        }
    }
}
