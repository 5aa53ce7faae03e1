/*
 * Keeps one physical unit connected and reads its packets into Device. Two loops run from Start
 * until Stop or cancellation. BluetoothTask keeps the BluetoothDevices list current by scanning.
 * ManageDeviceConnectionsTask tries each candidate in turn: the device picked through
 * ConnectToDevice, then every USB serial port found. For each candidate, ConnectDeviceAsync holds
 * the session and runs the protocol read loop until the session ends. connectionLocker guards the
 * chosen device, the connect-if-seen target and the disconnect flag. usbChecked holds Bluetooth
 * scanning back until the USB loop has looked for a stick at least once.
 */
using ObnoTec.Communication.Exceptions;
using ObnoTec.Communication.Protocols;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace ObnoTec.Communication
{
    public class DeviceManager : NotifyPropertyChanged
    {
        /// <summary>
        /// May be null; every use is checked first, and Sync is then skipped.
        /// </summary>
        private IDeviceService service;

        private Device _device;
        private Device _secondDevice;
        private Version _driverVersion;
        private BaseDevice _connectedDevice;

        private bool _useBluetooth;
        private bool _bluetoothClassicDisabled;
        private bool _bluetoothLEDisabled;

        private string _portName;
        private bool _isRunning;
        private bool _isPortInUse;
        private bool _isDriverChecked;
        private bool _isConnected;
        private bool _isBluetooth;
        private bool _hasBluetooth;
        private bool _hasUsbStick;
        private bool _usbSerialDevicesEnabled;

        /// <summary>
        /// Fixed at construction: when true, Device and SecondDevice stay null and Start throws.
        /// </summary>
        private bool experimental = false;

        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }
            set
            {
                if (!_isRunning.Equals(value))
                {
                    _isRunning = value;
                    NotifyChange(() => IsRunning);
                }
            }
        }

        public bool IsPortInUse
        {
            get
            {
                return _isPortInUse;
            }
            set
            {
                if (!_isPortInUse.Equals(value))
                {
                    _isPortInUse = value;
                    NotifyChange(() => IsPortInUse);
                }
            }
        }

        public string PortName
        {
            get
            {
                return _portName;
            }
            set
            {
                if (_portName != value)
                {
                    _portName = value;
                    NotifyChange(() => PortName);
                }
            }
        }

        public bool IsSearchingForBluetooth
        {
            get
            {
                return HasBluetooth && !IsConnected;
            }
        }

        /// <summary>
        /// Also depends on BluetoothDevices.Count, which raises no change of its own here, so the
        /// code that adds or removes list entries notifies this property by hand.
        /// </summary>
        public bool ShouldShowConnectivityMessage
        {
            get
            {
                return HasBluetooth && !IsConnected && BluetoothDevices.Count == 0;
            }
        }

        public bool IsConnectedToBluetooth
        {
            get
            {
                return IsConnected && IsBluetooth;
            }
        }

        /// <summary>
        /// Notifies the three derived flags that read IsConnected, so bound views update with it.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            set
            {
                if (!_isConnected.Equals(value))
                {
                    _isConnected = value;
                    NotifyChange(() => IsConnected);
                    NotifyChange(() => IsSearchingForBluetooth);
                    NotifyChange(() => IsConnectedToBluetooth);
                    NotifyChange(() => ShouldShowConnectivityMessage);
                }
            }
        }

        public bool IsBluetooth
        {
            get
            {
                return _isBluetooth;
            }
            set
            {
                if (!_isBluetooth.Equals(value))
                {
                    _isBluetooth = value;
                    NotifyChange(() => IsBluetooth);
                    NotifyChange(() => IsConnectedToBluetooth);
                }
            }
        }

        public bool HasBluetooth
        {
            get
            {
                return _hasBluetooth;
            }
            set
            {
                if (!_hasBluetooth.Equals(value))
                {
                    _hasBluetooth = value;
                    NotifyChange(() => HasBluetooth);
                    NotifyChange(() => IsSearchingForBluetooth);
                    NotifyChange(() => ShouldShowConnectivityMessage);
                }
            }
        }

        public bool HasUsbStick
        {
            get
            {
                return _hasUsbStick;
            }
            set
            {
                if (!_hasUsbStick.Equals(value))
                {
                    _hasUsbStick = value;
                    NotifyChange(() => HasUsbStick);
                }
            }
        }

        public bool UseBluetooth
        {
            get
            {
                return _useBluetooth;
            }
            set
            {
                if (!_useBluetooth.Equals(value))
                {
                    _useBluetooth = value;
                    NotifyChange(() => UseBluetooth);
                }
            }
        }

        public bool BluetoothClassicDisabled
        {
            get
            {
                return _bluetoothClassicDisabled;
            }
            set
            {
                if (!_bluetoothClassicDisabled.Equals(value))
                {
                    _bluetoothClassicDisabled = value;
                    NotifyChange(() => BluetoothClassicDisabled);
                }
            }
        }

        public bool BluetoothLEDisabled
        {
            get
            {
                return _bluetoothLEDisabled;
            }
            set
            {
                if (!_bluetoothLEDisabled.Equals(value))
                {
                    _bluetoothLEDisabled = value;
                    NotifyChange(() => BluetoothLEDisabled);
                }
            }
        }

        /// <summary>
        /// True once the driver check in Start has found a version; while DriverVersion is null,
        /// and before the check runs, this reads false.
        /// </summary>
        public bool IsDriverInstalled
        {
            get
            {
                return DriverVersion != null;
            }
        }

        public bool IsDriverChecked
        {
            get
            {
                return _isDriverChecked;
            }
            set
            {
                if (!_isDriverChecked.Equals(value))
                {
                    _isDriverChecked = value;
                    NotifyChange(() => IsDriverChecked);
                }
            }
        }

        public Version DriverVersion
        {
            get
            {
                return _driverVersion;
            }
            set
            {
                if (_driverVersion != value)
                {
                    _driverVersion = value;
                    NotifyChange(() => DriverVersion);
                    NotifyChange(() => IsDriverInstalled);
                }
            }
        }

        public ObservableCollection<BaseBluetoothDevice> BluetoothDevices
        {
            get;
            private set;
        }

        public ObservableCollection<Device> Devices
        {
            get;
            private set;
        }

        /// <summary>
        /// The device chosen by ConnectToDevice, not yet necessarily connected;
        /// ManageDeviceConnectionsTask picks it up on its next pass.
        /// </summary>
        public BaseDevice ConnectedDevice
        {
            get
            {
                return _connectedDevice;
            }
            private set
            {
                if (_connectedDevice != value)
                {
                    _connectedDevice = value;
                    NotifyChange(() => ConnectedDevice);
                }
            }
        }

        public Device Device
        {
            get
            {
                return _device;
            }
            private set
            {
                if (_device != value)
                {
                    _device = value;
                    NotifyChange(() => Device);
                }
            }
        }

        public Device SecondDevice
        {
            get
            {
                return _secondDevice;
            }

            private set
            {
                if (_secondDevice != value)
                {
                    _secondDevice = value;
                    NotifyChange(() => SecondDevice);
                }
            }
        }

        public bool UsbSerialDevicesEnabled
        {
            get
            {
                return _usbSerialDevicesEnabled;
            }
            set
            {
                if (value != _usbSerialDevicesEnabled)
                {
                    _usbSerialDevicesEnabled = value;
                    NotifyChange(() => UsbSerialDevicesEnabled);
                }
            }
        }

        public Action<Exception> HandleError;

        /// <summary>
        /// Runs the driver version lookup when USB serial devices are enabled; Stop aborts it.
        /// </summary>
        private Thread driverThread;
        /// <summary>
        /// Bluetooth device to connect to as soon as a scan adds an entry of the same kind with the
        /// same address.
        /// </summary>
        private BaseBluetoothDevice connectIfSeenDevice = null;

        private CancellationTokenSource bluetoothTaskCts = null;
        private CancellationTokenSource manageDeviceConnectionsTaskCts = null;
        /// <summary>
        /// Guards ConnectedDevice, connectIfSeenDevice, disconnect, and the IsConnecting and
        /// IsConnected flags set on candidates.
        /// </summary>
        private object connectionLocker = new object();
        private object usbCheckedLocker = new object();
        /// <summary>
        /// Set by ManageDeviceConnectionsTask after its first port scan; BluetoothTask checks for
        /// Bluetooth only once it is true, so a present USB stick wins over Bluetooth.
        /// </summary>
        private bool usbChecked = false;

        public DeviceManager(IDeviceService service, bool experimental = false)
        {
            this.service = service;
            this.experimental = experimental;

            if (experimental)
            {
                Device = null;
                SecondDevice = null;
            }
            else
            {
                Device = new Device();
                SecondDevice = new Device();
            }

            Devices = new ObservableCollection<Device>();
            BluetoothDevices = new ObservableCollection<BaseBluetoothDevice>();
        }

        public virtual void Start()
        {
            // Stop ends any running loops and the current connection first, so repeated calls
            // never leave two pairs of loops.
            Stop();

            // Set before the loops start, because both loops end as soon as they see IsRunning
            // false.
            IsRunning = true;

            if (experimental)
            {
                throw new NotSupportedException();
            }

            if (bluetoothTaskCts != null)
            {
                bluetoothTaskCts.Cancel();
                bluetoothTaskCts.Dispose();
                bluetoothTaskCts = null;
            }

            if (manageDeviceConnectionsTaskCts != null)
            {
                manageDeviceConnectionsTaskCts.Cancel();
                manageDeviceConnectionsTaskCts.Dispose();
                manageDeviceConnectionsTaskCts = null;
            }

            bluetoothTaskCts = new CancellationTokenSource();
            manageDeviceConnectionsTaskCts = new CancellationTokenSource();

            // Each loop gets its own token source, so Stop can cancel both and also cut short
            // their Task.Delay waits.
            Task.Run(() => BluetoothTask(bluetoothTaskCts.Token), bluetoothTaskCts.Token);
            Task.Run(() => ManageDeviceConnectionsTask(manageDeviceConnectionsTaskCts.Token), manageDeviceConnectionsTaskCts.Token);

            if (UsbSerialDevicesEnabled)
            {
                // The driver lookup runs off the calling thread; IsDriverChecked marks that it
                // finished, and DriverVersion stays null when no driver was found.
                driverThread = ThreadHelper.Start(() =>
                {
                    DriverVersion = ComportUtility.GetDriverVersion();
                    IsDriverChecked = true;
                },
                null, null, ThreadPriority.Normal);
            }
        }

        public virtual void Stop()
        {
            // Sets the disconnect flag and disposes the live connection, so a running read loop
            // ends.
            DisconnectFromDevice();
            // BluetoothDevices is changed only on the UI thread, like every other change to the
            // list.
            Execute.OnUIThread(() => BluetoothDevices.Clear());

            IsRunning = false;

            if (UsbSerialDevicesEnabled && driverThread != null)
            {
                // Only a manager with USB serial devices enabled started this thread.
                ThreadHelper.Abort(ref driverThread);
            }

            if (bluetoothTaskCts != null)
            {
                bluetoothTaskCts.Cancel();
                bluetoothTaskCts.Dispose();
                bluetoothTaskCts = null;
            }

            if (manageDeviceConnectionsTaskCts != null)
            {
                manageDeviceConnectionsTaskCts.Cancel();
                manageDeviceConnectionsTaskCts.Dispose();
                manageDeviceConnectionsTaskCts = null;
            }
        }

        /// <summary>
        /// Only picks the target. The connection itself is made by ManageDeviceConnectionsTask on a
        /// later pass, within about a second, when no USB stick is present, or for a MouseDevice
        /// even with one.
        /// </summary>
        public void ConnectToDevice(BaseDevice device)
        {
            lock (connectionLocker)
            {
                // Clears a pending disconnect, so the read loop for the new device is not ended by
                // a flag left from an earlier disconnect.
                disconnect = false;

                // Only one device shows as connecting: the previously chosen one loses its flag.
                if (ConnectedDevice != null) ConnectedDevice.IsConnecting = false;
                device.IsConnecting = true;
                ConnectedDevice = device;
                // An explicit choice replaces any pending connect-if-seen request.
                connectIfSeenDevice = null;
            }   
        }

        public void ConnectToDeviceIfSeen(BaseBluetoothDevice device)
        {
            lock (connectionLocker)
            {
                connectIfSeenDevice = device;
            }
        }

        private bool disconnect = false;
        /// <summary>
        /// Runs under the same lock the read loop uses to check the flag. The loop then resets its
        /// device and leaves on its next pass, and the flag is consumed there.
        /// </summary>
        public void DisconnectFromDevice()
        {
            lock (connectionLocker)
            {
                disconnect = true;

                if (this.Device != null && this.Device.Connection != null) this.Device.Connection.Dispose();

                if (ConnectedDevice != null)
                {
                    ConnectedDevice.ConnectionStatus = "";
                    ConnectedDevice.IsConnecting = false;
                    ConnectedDevice.IsConnected = false;
                    // Marks the chosen device aborted and clears it, so the USB loop no longer
                    // offers it as a candidate.
                    ConnectedDevice.Aborted = true;
                    ConnectedDevice.Reset();
                    ConnectedDevice = null;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread when a scan adds entries. It adds the device and, when a
        /// connect-if-seen request is pending, connects if the new entry has the same kind and
        /// address. For example, a classic device with the pending address connects, but an LE
        /// device with that address does not.
        /// </summary>
        public void AddBluetoothDevice(BaseBluetoothDevice device)
        {
            if (service != null) service.Sync(device);

            BluetoothDevices.Add(device);
            // The list count feeds ShouldShowConnectivityMessage, which has no change event of its
            // own.
            NotifyChange(() => ShouldShowConnectivityMessage);

            // ConnectToDevice takes the same lock again; C# locks are reentrant on the same
            // thread, so this nested call does not block.
            lock (connectionLocker)
            {
                if (connectIfSeenDevice != null)
                {
                    if (device is BluetoothClassicDevice && connectIfSeenDevice is BluetoothClassicDevice)
                    {
                        BluetoothClassicDevice p = (BluetoothClassicDevice)device;
                        BluetoothClassicDevice s = (BluetoothClassicDevice)connectIfSeenDevice;
                        if (p.Address == s.Address) ConnectToDevice(device);
                    }
                    else if (device is BluetoothLEDevice && connectIfSeenDevice is BluetoothLEDevice)
                    {
                        BluetoothLEDevice p = (BluetoothLEDevice)device;
                        BluetoothLEDevice s = (BluetoothLEDevice)connectIfSeenDevice;
                        if (p.Address == s.Address) ConnectToDevice(device);
                    }
                }
            }
        }

        /// <summary>
        /// Each pass works out whether Bluetooth can be used, then scans when nothing is connected
        /// or connecting. It merges the results into BluetoothDevices on the UI thread and waits
        /// 500 ms, or 2000 ms when Bluetooth is unavailable.
        /// </summary>
        protected async Task BluetoothTask(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && IsRunning)
            {
                bool isBluetoothClassicAvailable = false;
                bool isBluetoothLEAvailable = false;

                lock (usbCheckedLocker)
                {
                    // Bluetooth counts only after the USB loop has checked for a stick, when no
                    // stick was found and when Bluetooth use is switched on; otherwise
                    // HasBluetooth is set false.
                    bool check = usbChecked && !HasUsbStick && UseBluetooth;

                    bool result = false;
                    if (check)
                    {
                        isBluetoothClassicAvailable = !BluetoothClassicDisabled && BluetoothClassicUtility.IsBluetoothAvailable();
                        isBluetoothLEAvailable = !BluetoothLEDisabled && BluetoothLEScan.IsBluetoothAvailable;

                        if (isBluetoothClassicAvailable || isBluetoothLEAvailable) result = true;

                        // LE scanning is initialised on every pass in which LE is available.
                        if (isBluetoothLEAvailable) BluetoothLEScan.Initialize();
                    }

                    HasBluetooth = result;
                }

                if (HasBluetooth && IsConnected && ConnectedDevice != null)
                {
                    UpdateConnectedBluetoothDeviceNameFromDevice();
                }

                // Once connected, LE scanning is stopped so it runs only while searching.
                if (isBluetoothLEAvailable && IsConnected) BluetoothLEScan.StopScan();

                // No scan is made while a device is connected, or while the chosen device is still
                // connecting.
                if (HasBluetooth && (ConnectedDevice == null || !ConnectedDevice.IsConnecting) && !IsConnected)
                {
                    var devices = Enumerable.Empty<BaseBluetoothDevice>().ToList();
                    var classicDevices = Enumerable.Empty<BluetoothClassicDevice>().ToList();
                    var leDevices = Enumerable.Empty<BluetoothLEDevice>().ToList();

                    if (isBluetoothClassicAvailable)
                    {
                        var bluetoothClassicDevices = await BluetoothClassicUtility.GetDevicesAsync(30000, cancellationToken).ConfigureAwait(false);

                        classicDevices = bluetoothClassicDevices.Select(device => new BluetoothClassicDevice(device.name, device.address, cancellationToken)).ToList();

                        foreach (var device in classicDevices)
                        {
                            devices.Add(device);
                        }
                    }

                    if (isBluetoothLEAvailable)
                    {
                        // An LE scan failure is swallowed, so the pass still merges whatever was
                        // gathered, such as the classic results.
                        try
                        {
                            BluetoothLEScan.StartScan();

                            leDevices = BluetoothLEScan.Devices.Select(x => new BluetoothLEDevice(x.Name, x.DeviceId, cancellationToken)).ToList();

                            foreach (var device in leDevices)
                            {
                                devices.Add(device);
                            }
                        }
                        catch (Exception)
                        { }
                    }

                    Execute.OnUIThread(() =>
                    {
                        // Walks the list backwards because entries may be removed during the walk.
                        for (int i = BluetoothDevices.Count-1; i >= 0; i--)
                        {
                            var device = BluetoothDevices[i];

                            // SingleOrDefault expects at most one scanned device per address; a
                            // second match throws.
                            var classicDevice = classicDevices.SingleOrDefault(d => d.Address == device.Address);
                            var leDevice = leDevices.SingleOrDefault(d => d.Address == device.Address);

                            BaseBluetoothDevice seen = new BaseBluetoothDevice[] { classicDevice, leDevice }.FirstOrDefault(x => x != null);
                            if (seen != null)
                            {
                                device.LastSeen = DateTime.Now;
                                device.IsInRange = true;
                                // Name, VML id and type are copied only from a scan result that
                                // carries a name, so an unnamed sighting never blanks a known
                                // name.
                                if (seen.HasName)
                                {
                                    device.VmlId = seen.VmlId;
                                    device.Name = seen.Name;
                                    device.DeviceType = seen.DeviceType;
                                }

                                if (service != null) service.Sync(device);
                            }
                            else
                            {
                                // Entries unseen for more than 15 s are marked out of range. After
                                // more than 30 s they are removed, unless they are connecting or
                                // chosen. For example, an entry last seen 20 s ago stays listed
                                // out of range; one last seen 40 s ago is removed.
                                var diff = (DateTime.Now - device.LastSeen).TotalSeconds;
                                if (diff > 15)
                                {
                                    device.IsInRange = false;
                                }

                                if (diff > 30 && !device.IsConnecting && device != ConnectedDevice)
                                {
                                    BluetoothDevices.Remove(device);
                                    NotifyChange(() => ShouldShowConnectivityMessage);
                                }
                            }
                        }

                        // Scan results whose address is not yet listed are stamped as seen now and
                        // added through AddBluetoothDevice, which may start a connect-if-seen.
                        foreach (var device in devices)
                        {
                            if (!BluetoothDevices.Any(d => d.Address == device.Address))
                            {
                                device.LastSeen = DateTime.Now;
                                device.IsInRange = true;
                                AddBluetoothDevice(device);
                            }
                        }
                    });
                }

                try
                {
                    await Task.Delay(HasBluetooth ? 500 : 2000, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Once a second: lists the COM ports and builds the candidates, then tries each in turn.
        /// ConnectDeviceAsync returns only when a session ends or fails, so the next candidate
        /// waits for the previous one. Known connection errors are caught per candidate; only
        /// UnauthorizedAccessException marks the port as in use.
        /// </summary>
        protected async void ManageDeviceConnectionsTask(CancellationToken cancellationToken)
        {
            List<IDevice> devices = new List<IDevice>();

            while (!cancellationToken.IsCancellationRequested && IsRunning)
            {
                devices.Clear();

                var comDevices = UsbSerialDevicesEnabled ? ComportUtility.GetDevices() : Enumerable.Empty<ComportDevice>();
                // Counted on every pass, so plugging in or removing a stick changes the Bluetooth
                // gate within a second.
                HasUsbStick = comDevices.Count() > 0;

                lock (usbCheckedLocker)
                {
                    usbChecked = true;
                }

                lock (connectionLocker)
                {
                    if (ConnectedDevice != null)
                    {
                        // usbChecked was just set true, so the chosen device is a candidate
                        // whenever no stick is present, and a MouseDevice is a candidate even with
                        // one.
                        if (usbChecked && !HasUsbStick) devices.Add(ConnectedDevice);
                        else if (ConnectedDevice is MouseDevice) devices.Add(ConnectedDevice);
                    }
                }

                // Serial ports come after the chosen device, so the chosen device is tried first.
                devices.AddRange(comDevices);

                if (devices.Count > 0)
                { 
                    this.Device.State = HasUsbStick ? DeviceState.HasUsbStick : DeviceState.Off;

                    foreach (var d in devices)
                    {
                        try
                        {
                            PortName = d.Name;
                            d.IsConnecting = true;
                            await ConnectDeviceAsync(d, Device, cancellationToken);
                        }
                        catch (BluetoothAbortedException)
                        {
                            IsPortInUse = false;
                        }
                        catch (BluetoothLEExceptions.BluetoothLEException)
                        {
                            IsPortInUse = false;
                        }
                        catch (TimeoutException)
                        {
                            IsPortInUse = false;
                        }
                        catch (System.IO.IOException)
                        {
                            IsPortInUse = false;
                        }
                        catch (System.Net.Sockets.SocketException)
                        {
                            IsPortInUse = false;
                        }
                        catch (InvalidOperationException)
                        {
                            IsPortInUse = false;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // Access denied is read as the port being held elsewhere, the only
                            // case that sets IsPortInUse true.
                            IsPortInUse = true;
                        }
                    }

                    // Reached after every candidate's session has ended, so the shared state goes
                    // back to not connected.
                    IsConnected = false;
                    Device.Reset(HasUsbStick ? DeviceState.HasUsbStick : DeviceState.Off);
                }
                else
                {
                    // With no candidates, Device shows that no stick is present and no port is
                    // named.
                    Device.Reset(DeviceState.NoUsbStick);
                    PortName = null;
                }

                try
                {
                    await Task.Delay(1000, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Opens the connection and stores it on device. When the connection can be read, it marks
        /// the connection as established and picks the protocol by device kind. It then reads
        /// packets until cancelled, stopped or told to disconnect. A null connection throws
        /// InvalidOperationException, which the caller handles like other connection errors. When
        /// the connection cannot be read, the connection is disposed and the method returns
        /// normally.
        /// </summary>
        protected async Task ConnectDeviceAsync(IDevice d, Device device, CancellationToken token)
        {
            try
            {
                using (var connection = await d.ConnectAsync())
                {
                    if (connection == null) throw new InvalidOperationException("connection is null");

                    device.Connection = connection;

                    IsPortInUse = false;

                    if (await device.Connection.CanReadAsync())
                    {
                        // Whether the session is Bluetooth is decided by the reader type the
                        // connection is.
                        IsBluetooth = device.Connection is BluetoothClassicReader || device.Connection is BluetoothLEReader;
                        IsConnected = true;

                        lock (connectionLocker)
                        {
                            d.IsConnecting = false;
                            d.IsConnected = true;
                        }

                        if (IsBluetooth)
                        {
                            d.LastConnected = DateTime.Now;
                            if (service != null) service.Sync(d as BaseBluetoothDevice);
                        }

                        // A MouseDevice gets the simulator protocol; every other device gets
                        // ProtocolV4.
                        if (d is MouseDevice mouseDevice) device.SwitchProtocol(new SimulatorProtocol(mouseDevice));
                        else device.SwitchProtocol(new ProtocolV4());
                        device.Protocol.Initialize(device, device.Connection);

                        while (!token.IsCancellationRequested && IsRunning)
                        {
                            lock (connectionLocker)
                            {
                                // The disconnect flag is consumed here, so one
                                // DisconnectFromDevice ends one session.
                                if (disconnect)
                                {
                                    disconnect = false;
                                    d.Reset();
                                    break;
                                }
                            }

                            await device.Protocol.ReadPacketAsync(device, device.Connection);

                            // Stamped after each packet read, so LastSeen tracks the last packet
                            // received.
                            d.LastSeen = DateTime.Now;
                        }
                    }
                }
            }
            finally
            {
                // Runs even when connecting or reading throws, so no stale connection or connected
                // flag survives the session.
                lock (connectionLocker)
                {
                    Device.Connection = null;
                    d.IsConnected = false;
                }
            }
        }

        /// <summary>
        /// Copies the type and type id that Device reports onto the connected classic Bluetooth
        /// entry; LE entries are left as they are.
        /// </summary>
        private void UpdateConnectedBluetoothDeviceNameFromDevice()
        {
            if (ConnectedDevice is BluetoothClassicDevice c)
            {
                c.DeviceType = this.Device.Type;
                c.DeviceTypeId = this.Device.TypeId;
            }
        }
    }
}
