/*
 * Represents a Bluetooth LE peripheral known by its 64-bit address and connects to it through the
 * Windows GATT API. ConnectAsync resolves the Windows device, finds the service, looks up three
 * characteristics and checks their properties, then hands them to a BluetoothLEReader and starts
 * its notifications. On a failure after the device is resolved, the Windows objects created so far
 * are disposed before the exception leaves. The advertised name is split into name, version and ID
 * by ParseName when the object is built or renamed, and GetName rebuilds a display string from
 * those parts.
 */
using ObnoTec.Common.Helpers;
using ObnoTec.Communication.BluetoothLEExceptions;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace ObnoTec.Communication
{
    public class BluetoothLEDevice : BaseBluetoothDevice
    {
        /// <summary>
        /// Shared by every instance; replacing it redirects all connection logging, which otherwise
        /// goes to the debug output.
        /// </summary>
        public static Action<string> Log = DefaultLog;
        /// <summary>
        /// Passed only to the reader created on success; the discovery calls here do not observe
        /// it.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly ulong _address;

        private static void DefaultLog(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }

        public BluetoothLEDevice(string name, ulong address, CancellationToken cancellationToken)
        {
            _address = address;
            _cancellationToken = cancellationToken;
            // Throws ArgumentNullException for a null or empty name, so no instance is created
            // without a parsed name.
            SetName(name);
        }

        public override ulong Address => _address;

        public override async Task<IConnection> ConnectAsync()
        {
            Log("[Phase: Connection] Connecting to Bluetooth LE device...");
            Log($"[Phase: Connection] Device address: {_address}.");
            Windows.Devices.Bluetooth.BluetoothLEDevice windowsDevice = null;

            try
            {
                Log("[Phase: Connection] Calling Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync...");
                windowsDevice = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(_address);
                if (windowsDevice == null)
                {
                    throw new BluetoothLEDeviceCreationException($"FromBluetoothAddressAsync returned null for address {_address}");
                }
                Log($"[Phase: Connection] Windows BluetoothLEDevice created. DeviceId: {windowsDevice.DeviceId}");
            }
            catch (Exception ex)
            {
                // Any failure, including the null result, is replaced by a new
                // BluetoothLEDeviceCreationException; the original type and message appear only in
                // the log.
                Log("[Phase: Error] Failed to create BluetoothLEDevice from address.");
                Log($"[Phase: Error] Exception: {ex.GetType().Name}: {ex.Message}");
                Log($"[Phase: Error] Device address: {_address}. This may be due to the device being out of range, turned off, or not supporting Bluetooth LE.");
                windowsDevice?.Dispose();
                throw new BluetoothLEDeviceCreationException($"Failed to create BluetoothLEDevice from address {_address}. This may be due to the device being out of range, turned off, or not supporting Bluetooth LE.");
            }

            GattDeviceService gattService = null;
            try
            {
                // The same 5-second value is passed to each of the four GATT lookups below
                // separately.
                var timeout = TimeSpan.FromSeconds(5);
                Log("[Phase: Discovery] Getting GATT services...");
                GattDeviceServicesResult gattResult = await TaskHelper.ExecuteWithTimeoutAsync(
                    ct => windowsDevice.GetGattServicesForUuidAsync(BluetoothLEConstants.ObnotecService).AsTask(ct),
                    timeout, true);

                // A successful status with no matching service is treated the same as a failed
                // status.
                if (gattResult.Status != GattCommunicationStatus.Success
                    || gattResult.Services.Count == 0)
                {
                    throw new BluetoothLENoService($"Could not find service. Status: {gattResult.Status}");
                }

                // If the device exposes the service more than once, the first instance is used.
                gattService = gattResult.Services.First();
                Log($"[Phase: Discovery] Service found: {gattService.Uuid}");

                Log("[Phase: Discovery] Getting characteristics...");
                var characteristicTxResult = await this.GetCharacteristicAsync(
                    gattService, BluetoothLEConstants.ObnotecCharacteristicSendToCentralUuid, timeout);
                var characteristicRxResult = await this.GetCharacteristicAsync(
                    gattService, BluetoothLEConstants.ObnotecCharacteristicReceiveFromCentralUuid, timeout);
                var characteristicNameResult = await this.GetCharacteristicAsync(
                    gattService, BluetoothLEConstants.ObnotecCharacteristicNameUuid, timeout);

                Log("[Phase: Discovery] Characteristics received.");
                // GetCharacteristicAsync returns null instead of throwing when a lookup finds
                // nothing, so all three lookups run and a single check reports any missing one.
                if (characteristicTxResult is null || characteristicRxResult is null || characteristicNameResult is null)
                    throw new BluetoothLENoCharacteristic($"Could not find all characteristics.");

                // Required properties: Tx must support Notify, Rx either Write or
                // WriteWithoutResponse, and Name must support Read.
                if (!characteristicTxResult.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                    throw new BluetoothLENoCharacteristic($"Characteristic does not support notifications.");

                if (!characteristicRxResult.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write)
                    && !characteristicRxResult.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                    throw new BluetoothLENoCharacteristic($"Characteristic does not support writing.");

                if (!characteristicNameResult.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                    throw new BluetoothLENoCharacteristic($"Characteristic does not support reading.");

                Log("[Phase: Initialization] Initializing BLE notifications...");
                // On success the Windows device and service are passed to the reader and are not
                // disposed here.
                BluetoothLEReader device = new BluetoothLEReader(windowsDevice, gattService, characteristicTxResult, characteristicRxResult, characteristicNameResult, _cancellationToken);
                await device.InitializeBLENotificationsAsync();

                Log("[Phase: Connection] BLE connection established successfully.");
                return device;
            }
            catch (Exception ex)
            {
                Log("[Phase: Error] Failed to connect to GATT server.");
                Log($"[Phase: Error] Exception: {ex.GetType().Name}: {ex.Message}");
                Log($"[Phase: Error] Device address: {_address}.");
                gattService?.Dispose();
                windowsDevice?.Dispose();
                // Rethrows the original exception after logging and cleanup, keeping its type and
                // stack trace, unlike the device-creation step above.
                throw;
            }
        }

        /// <summary>
        /// Returns the first matching characteristic, or null with a warning when the status is not
        /// Success or nothing matched; exceptions from the lookup are not caught here.
        /// </summary>
        private async Task<GattCharacteristic> GetCharacteristicAsync(GattDeviceService service, Guid characteristicUuid, TimeSpan timeout)
        {
            var characteristics = await TaskHelper.ExecuteWithTimeoutAsync(
                ct => service.GetCharacteristicsForUuidAsync(characteristicUuid).AsTask(ct),
                timeout, true);
            if (characteristics.Status != GattCommunicationStatus.Success || characteristics.Characteristics.Count == 0)
            {
                Log($"[Phase: Warning] Characteristic {characteristicUuid} not found. Status: {characteristics.Status}");
                return null;
            }
            return characteristics.Characteristics.First();
        }

        /// <summary>
        /// Rebuilds the advertised form from the parsed parts; for example, Name Sensor, Version
        /// 1.2 and VmlId AB12 give Sensor_v1.2-AB12, and an empty VmlId still leaves the trailing
        /// dash. Without HasName only Name is returned.
        /// </summary>
        public override string GetName()
        {
            if (HasName)
            {
                if (string.IsNullOrEmpty(Version))
                    return Name + "-" + VmlId;
                else
                    return Name + "_v" + Version + "-" + VmlId;
            }
            else
                return Name;
        }

        public override void SetName(string name)
        {
            // All four properties are replaced together from one parse.
            var parsed = ParseName(_address, name);
            VmlId = parsed.VmlId;
            Name = parsed.Name;
            Version = parsed.Version;
            DeviceType = parsed.DeviceType;
        }

        private static BluetoothDeviceIdNameType ParseName(ulong address, string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name", "Name parameter cannot be null or empty.");

            BluetoothDeviceIdNameType details = new BluetoothDeviceIdNameType();

            // Only the first two dash-separated parts are read: the name with an optional version,
            // then the ID.
            var nameSplit = name.Split('-');
            // The pattern matches from the first _v that has at least one character after it up to
            // the end, so Sensor_v1.2 becomes Sensor while a bare Sensor_v is left unchanged.
            details.Name = System.Text.RegularExpressions.Regex.Replace(nameSplit[0], "_v.+$", ""); //remove version

            var matchVersion = System.Text.RegularExpressions.Regex.Match(nameSplit[0], "_v.+$").Value;
            // Substring(2) drops the _v prefix, so _v1.2 gives 1.2; without a match Version is
            // left unassigned.
            if (!string.IsNullOrEmpty(matchVersion))
                details.Version = matchVersion.Substring(2);

            // The ID is upper-cased, so Sensor_v1.2-ab12 gives AB12; a name without a dash gives
            // an empty ID.
            details.VmlId = nameSplit.Length > 1 ? nameSplit[1].ToUpper() : "";

            // Maps an alternative name to its main name before the enum lookup, so the mapped name
            // is what GetName later shows.
            if (SecondNames.ContainsKey(details.Name))
                details.Name = SecondNames[details.Name];


            DeviceType type;
            // Enum.TryParse is case-sensitive in this form and also accepts numeric strings;
            // anything it rejects becomes UNDEFINED.
            if (Enum.TryParse<DeviceType>(details.Name, out type))
                details.DeviceType = type;
            else
                details.DeviceType = DeviceType.UNDEFINED;


            return details;
        }
    }
}
