using System;
using System.Globalization;
using System.Threading.Tasks;

namespace ObnoTec.Communication.Protocols
{
    /// <summary>
    /// Base of the packet decoders: a protocol reads packets from a connection into a Device.
    /// </summary>
    public abstract class Protocol
    {
        /// <summary>
        /// Guards Device.StatisticsCollector: the protocols use it under this lock and Device swaps
        /// it under the same one.
        /// </summary>
        internal static readonly object dailyLocker = new object();

        public abstract void Initialize(Device device, IConnection reader);

        public abstract Task ReadPacketAsync(Device device, IConnection reader);

        /// <summary>
        /// The protocol class that decodes the packets of a device type.
        /// </summary>
        public static Type GetProtocolByDeviceType(DeviceType type)
        {
            switch (type)
            {
                case DeviceType.ETSClassic:
                case DeviceType.SimplexOld:
                case DeviceType.Nano:
                case DeviceType.ProComfort:
                    return typeof(ProtocolV1);
                case DeviceType.Coach:
                case DeviceType.CoachOld:
                    return typeof(ProtocolV3);
                case DeviceType.BMR:
                case DeviceType.DuplexLite:
                    return typeof(ProtocolV2);
                default:
                    return type < DeviceType.MyoPlusPro ? typeof(ProtocolV2) : typeof(ProtocolV4);
            }
        }

        /// <summary>
        /// Firmware version from its one-byte form: 23 gives "2.3".
        /// </summary>
        protected static string ReadVersion(byte version, DeviceType type)
        {
            return (version / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
        }
    }

    public static class ByteExtensions
    {
        public static bool HasBit(this byte value, int bit)
        {
            return (value & (1 << bit)) != 0;
        }
    }

    public static class PacketsUtils
    {
        public static DateTime UnixTimeStampToDateTime(int timestamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime;
        }
    }
}
