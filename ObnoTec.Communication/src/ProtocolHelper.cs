/*
 * Checks and builds two packet formats. The first starts with 0x00, has a length at byte 1 and an
 * 8-bit sum checksum at byte 11. The second starts with 0xF8 and has a length byte, a non-zero id,
 * the payload, then a little-endian 16-bit CRC over the id and payload. CreatePacket2 builds that
 * second format and CheckParity2 verifies it.
 */
namespace ObnoTec.Communication
{
    public static class ProtocolHelper
    {
        /// <summary>
        /// Adds bytes 1 to 10 with byte wrap-around; for example, a sum of 300 gives 44.
        /// </summary>
        public static byte GetParity(byte[] buffer, int offset)
        {
            byte parity = 0;
            for (int i = 1; i < 11; i++)
                parity += buffer[offset + i];
            return parity;
        }

        /// <summary>
        /// Computes a 16-bit CRC byte by byte from a zero start, folding each byte into the top
        /// byte of the running value without a lookup table.
        /// </summary>
        public static ushort GetParity2(byte[] buffer, int offset, int count)
        {
            ushort crc = 0;
            for (int i = 0; i < count; i++)
            {
                ushort val = (ushort)((crc >> 8 ^ buffer[offset + i]) & 0xFF);
                val ^= (ushort)(val >> 4);
                crc = (ushort)((crc << 8) ^ (val << 12) ^ (val << 5) ^ val);
            }
            return crc;
        }

        public static bool CheckParity(byte[] buffer, int offset)
        {
            if (buffer[offset] != 0x00) return false;
            byte length = buffer[offset + 1];
            if (length == 0 || (length > 45 && length != 0x63 && length != 0x62)) return false;
            return GetParity(buffer, offset) == buffer[offset + 11];
        }

        public static bool CheckParity2(byte[] buffer, int offset, int length)
        {
            if (length < 4) return false;
            if (buffer[offset] != 0xF8) return false;
            byte packetLength = buffer[offset + 1];
            if (packetLength == 0 || packetLength + 4 > length) return false;
            if (buffer[offset + 2] == 0) return false;

            int expectedParity = buffer[offset + packetLength + 2] | (buffer[offset + packetLength + 3] << 8);
            return GetParity2(buffer, offset + 2, packetLength) == expectedParity;
        }

        /// <summary>
        /// True only when the header looks valid but the buffer is still too short for the whole
        /// packet. For example, packet length 12 needs 16 bytes, so 10 available bytes return true.
        /// </summary>
        public static bool IsStartOfPacket2(byte[] buffer, int offset, int length)
        {
            if (length < 4) return false;
            if (buffer[offset] != 0xF8) return false;
            byte packetLength = buffer[offset + 1];
            if (packetLength == 0) return false;
            if (buffer[offset + 2] == 0) return false;
            return packetLength + 4 > length;
        }

        public static bool CanBeStartOfPacket(byte[] buffer, int index, int size)
        {
            return (buffer[index] == 0x00 || buffer[index] == 0xF8) && (index == size - 1 || buffer[index + 1] > 0);
        }

        public static byte[] CreatePacket2(byte id, byte[] data, ref int size)
        {
            // The length byte counts the id plus the payload, padded with zeros to at least 12.
            // For example, size 5 gives length 12 and a 16-byte array with the CRC at indexes 14
            // and 15, and size is set to 16.
            int length = System.Math.Max(12, size + 1);
            byte[] result = new byte[length + 4];

            result[0] = 0xF8;
            result[1] = (byte)length;
            result[2] = id;
            for (int i = 0; i < size; i++)
                result[i + 3] = data[i];
            for (int i = size; i < length; i++)
                result[i + 3] = 0x00;

            ushort parity = GetParity2(result, 2, length);
            result[length + 2] = (byte)(parity & 0xFF);
            result[length + 3] = (byte)((parity >> 8) & 0xFF);

            size = length + 4;
            return result;
        }
    }
}
