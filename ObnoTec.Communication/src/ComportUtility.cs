using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace ObnoTec.Communication
{
    /// <summary>
    /// Finds the serial ports of our USB stick and the version of its driver through WMI. The stick is
    /// recognised by its hardware id, which the application sets; off Windows, where there is no WMI,
    /// no port is the stick's.
    /// </summary>
    public static class ComportUtility
    {
        /// <summary>
        /// Part of the stick's plug-and-play id, such as "VID_1234&amp;PID_5678"; null finds no stick.
        /// </summary>
        public static string StickHardwareId { get; set; }

        public static bool IsStick(string deviceId)
        {
            return StickHardwareId != null && deviceId != null
                && deviceId.IndexOf(StickHardwareId, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The serial ports of the stick; ports that Windows enumerates under Bluetooth are marked so.
        /// </summary>
        public static IEnumerable<ComportDevice> GetDevices()
        {
            if (!OperatingSystem.IsWindows() || StickHardwareId == null)
                return Enumerable.Empty<ComportDevice>();

            var result = new List<ComportDevice>();
            using (var searcher = new ManagementObjectSearcher("SELECT DeviceID, Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
            {
                foreach (var mbo in searcher.Get())
                {
                    var id = mbo["DeviceID"] as string;
                    var port = Regex.Match(mbo["Name"] as string ?? "", @"\((COM\d+)\)").Groups[1].Value;
                    if (port.Length > 0 && IsStick(id))
                        result.Add(new ComportDevice(port, id.StartsWith("BTHENUM", StringComparison.OrdinalIgnoreCase)));
                }
            }
            return result;
        }

        /// <summary>
        /// The version of the stick's driver, or null when no driver is installed.
        /// </summary>
        public static Version GetDriverVersion()
        {
            if (!OperatingSystem.IsWindows() || StickHardwareId == null)
                return null;

            using (var searcher = new ManagementObjectSearcher("SELECT DeviceID, DriverVersion FROM Win32_PnPSignedDriver"))
            {
                foreach (var mbo in searcher.Get())
                {
                    if (IsStick(mbo["DeviceID"] as string) && Version.TryParse(mbo["DriverVersion"] as string, out var version))
                        return version;
                }
            }
            return null;
        }
    }
}
