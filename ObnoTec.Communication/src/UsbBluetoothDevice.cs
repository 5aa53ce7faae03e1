using System;
using System.Management;

namespace ObnoTec.Communication
{
    /// <summary>
    /// A plug-and-play device as WMI reports it (Win32_PnPEntity), seen as a Bluetooth adapter.
    /// </summary>
    public class UsbBluetoothDevice
    {
        private static readonly Guid bluetoothClass = new Guid("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");

        public string DeviceID { get; }
        public Guid ClassGuid { get; }
        public int ConfigManagerErrorCode { get; }
        public int ErrorCode { get; }

        public bool IsBluetooth => ClassGuid == bluetoothClass;

        /// <summary>
        /// Whether this is the adapter of our USB stick (ComportUtility.StickHardwareId).
        /// </summary>
        public bool IsOurStick => ComportUtility.IsStick(DeviceID);

        public UsbBluetoothDevice(ManagementBaseObject mbo)
        {
            DeviceID = mbo["DeviceID"] as string;
            ClassGuid = Guid.TryParse(mbo["ClassGuid"] as string, out var guid) ? guid : Guid.Empty;
            ConfigManagerErrorCode = Convert.ToInt32(mbo["ConfigManagerErrorCode"] ?? 0);
            ErrorCode = Convert.ToInt32(mbo["LastErrorCode"] ?? 0);
        }
    }
}
