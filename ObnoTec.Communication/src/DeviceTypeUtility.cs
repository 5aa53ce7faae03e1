/*
 * Maps device identifier strings and packet contents to DeviceType values, and reports per-type
 * facts such as display name and channel count. CheckDeviceType is the detection path: it reads a
 * packet's length byte and the high nibble of its third byte. It then either leaves device.Type
 * alone or replaces it through DeviceIdToDeviceType, ReadProDeviceType or ReadBravoDeviceType.
 * Several checks compare DeviceType values with < and >=, so they depend on the declared order of
 * that enum.
 */
namespace ObnoTec.Communication
{
    public static class DeviceTypeUtility
    {
        /// <summary>
        /// Types without an entry fall back to the enum member name. Some types share one display
        /// name, so a name cannot be mapped back to a single type.
        /// </summary>
        public static string GetDeviceName(DeviceType type)
        {
            if (type == DeviceType.ETSClassic) return "ETS";
            if (type == DeviceType.SimplexOld) return "Simplex (old)";
            if (type == DeviceType.Simplex) return "Simplex";
            if (type == DeviceType.Garritia) return "Garritia EMG Coach";
            if (type == DeviceType.LanmetraThree) return "LANMETRA Peritone";
            if (type == DeviceType.MyoPlusPro) return "MyoPlus Pro";
            if (type == DeviceType.BravoPlusPro) return "MyoPlus2 Pro";
            if (type == DeviceType.AlphaPlusPro) return "MyoPlus4 Pro";
            if (type == DeviceType.MyoPlusPro50Hz) return "MyoPlus Pro";
            if (type == DeviceType.BravoPlusPro2) return "MyoPlus2 Pro";
            if (type == DeviceType.AlphaPlusPro2) return "MyoPlus4 Pro";
            if (type == DeviceType.BravoPlusETSPro) return "Valnero ETS 1";
            if (type == DeviceType.BravoPlusETSPro2) return "Valnero ETS 2";
            if (type == DeviceType.AlphaPlusETSPro) return "Valnero ETS 4";
            if (type == DeviceType.DeNovoPro) return "DeNovo4 Pro";
            if (type == DeviceType.SimplexPro) return "Simplex Pro";
            if (type == DeviceType.Kegel8Pro) return "Garritia EMG Coach Pro";
            if (type == DeviceType.LanmetraThreePro) return "LANMETRA Peritone Pro";
            return type.ToString();
        }

        /// <summary>
        /// Matches the identifier string exactly and case-sensitively. Two identifiers map to
        /// Venus, and null or any unmatched string yields Unknown.
        /// </summary>
        public static DeviceType DeviceIdToType(string id)
        {
            if (id == "pel120p") return DeviceType.MyoPlusPro50Hz;
            if (id == "pel220p") return DeviceType.BravoPlusPro2;
            if (id == "pel420p") return DeviceType.AlphaPlusPro2;
            if (id == "myo120p") return DeviceType.MyoPlusPro;
            if (id == "myo120") return DeviceType.Myo2;
            if (id == "myo220p") return DeviceType.BravoPlusPro;
            if (id == "myo220") return DeviceType.Bravo;
            if (id == "myo420p") return DeviceType.AlphaPlusPro;
            if (id == "myo420") return DeviceType.Alpha;
            if (id == "ctt120p") return DeviceType.BravoPlusETSPro;
            if (id == "ctt220p") return DeviceType.BravoPlusETSPro2;
            if (id == "ctt420p") return DeviceType.AlphaPlusETSPro;
            if (id == "vsm") return DeviceType.Venus;
            if (id == "vsm420p") return DeviceType.Venus;
            if (id == "ecs323p") return DeviceType.ETSPro3;
            if (id == "oph120p") return DeviceType.Kegel8Classic;
            if (id == "ess102") return DeviceType.Simplex;
            if (id == "oph102") return DeviceType.Garritia;
            if (id == "nen102") return DeviceType.LanmetraThree;
            if (id == "ess102p") return DeviceType.SimplexPro;
            if (id == "oph102p") return DeviceType.Kegel8Pro;
            if (id == "nen102p") return DeviceType.LanmetraThreePro;
            if (id == "dnv420p") return DeviceType.DeNovoPro;
            return DeviceType.Unknown;
        }

        /// <summary>
        /// Any type not listed, Unknown included, is counted as a two-channel device.
        /// </summary>
        public static int GetChannelCount(DeviceType type)
        {
            switch (type)
            {
                case DeviceType.SimplexOld:
                case DeviceType.ETSLite:
                case DeviceType.Myo2:
                case DeviceType.MyoPlusPro:
                case DeviceType.MyoPlusPro50Hz:
                case DeviceType.ETSPro3:
                case DeviceType.Simplex:
                case DeviceType.Kegel8Classic:
                case DeviceType.Garritia:
                case DeviceType.LanmetraThree:
                    return 1;
                case DeviceType.SimplexPro:
                case DeviceType.Kegel8Pro:
                case DeviceType.LanmetraThreePro:
                    return 2;
                case DeviceType.Alpha:
                case DeviceType.AlphaTriple:
                case DeviceType.PelvicPro2:
                case DeviceType.DeNovoPro:
                case DeviceType.AlphaPlusETSPro:
                case DeviceType.Venus:
                case DeviceType.AlphaPlusPro:
                case DeviceType.AlphaPlusPro2:
                    return 4;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Relies on enum order: true for MyoPlusPro and every member declared after it, except
        /// Demo and Simulation.
        /// </summary>
        public static bool ShouldRequestId(DeviceType type)
        {
            return type >= DeviceType.MyoPlusPro && type != DeviceType.Demo && type != DeviceType.Simulation;
        }

        /// <summary>
        /// Updates device.Type in place from one packet at offset. The buffer must hold at least
        /// offset + 3 bytes even when the method returns early, and some branches read as far as
        /// offset + 9.
        /// </summary>
        public static void CheckDeviceType(Device device, byte[] buffer, int offset)
        {
            byte length = buffer[offset + 1];
            int deviceId = (buffer[offset + 2] & 0xF0) >> 4;

            if (device.DeviceTypeFromPacket) return;

            if (device.Type == DeviceType.ETSClassic && deviceId == 10) return;

            // For lengths 14 to 26, a length of 18 with zero bytes at offsets 6, 7 and 8 marks
            // SimplexOld. Otherwise the type becomes ETSClassic unless it is already SimplexOld,
            // so SimplexOld sticks once set in this range.
            if (length >= 14 && length <= 26)
            {
                if (length == 18 && buffer[offset + 6] == 0 && buffer[offset + 7] == 0 && buffer[offset + 8] == 0)
                    device.Type = DeviceType.SimplexOld;
                else if (device.Type != DeviceType.SimplexOld)
                    device.Type = DeviceType.ETSClassic;
            }
            else if (device.Type < DeviceType.MyoPlusPro && length >= 40 && length <= 45)
            {
                device.Type = DeviceType.BravoPlusPro;
            }
            else if (device.Type >= DeviceType.MyoPlusPro && length >= 29 && length <= 39)
            {
                return;
            }
            else if (((deviceId & 0xC) == 0) || (length >= 40 && length <= 45))
            {
                // Reached for device ids 0 to 3 (the 0xC bits clear) or for lengths 40 to 45. The
                // length chooses which byte holds the type nibble; for example, length 8 reads
                // offset + 4. For other lengths, a type before MyoPlusPro is forced to
                // BravoPlusPro only after DeviceTypeCounter reaches zero. With a counter of 2, two
                // such packets decrement it and the third switches the type.
                if (length == 2)
                    device.Type = ReadProDeviceType(buffer[offset + 8]);
                else if (length == 8)
                    device.Type = ReadProDeviceType(buffer[offset + 4]);
                else if (length == 39)
                    device.Type = ReadProDeviceType(buffer[offset + 9]);
                else if (length == 43)
                    device.Type = ReadProDeviceType(buffer[offset + 7]);
                else if (device.Type < DeviceType.MyoPlusPro)
                {
                    if (device.DeviceTypeCounter > 0)
                        device.DeviceTypeCounter--;
                    else
                        device.Type = DeviceType.BravoPlusPro;
                }
            }
            else if (length < 40)
            {
                // A length-30 packet whose byte 7 is between 201 and 204 sets Coach for 201 and
                // CoachOld otherwise. The later branches in this block may still overwrite that
                // result.
                if (length == 30 && buffer[offset + 7] >= 201 && buffer[offset + 7] <= 204)
                    device.Type = buffer[offset + 7] == 201 ? DeviceType.Coach : DeviceType.CoachOld;

                // ReadShort with plusOne subtracts 1 from the high byte before shifting, so it
                // returns 0xFF00 only when the bytes at offsets 5 and 6 are both zero. In that
                // case the high byte 0 becomes -1, -1 << 8 is all ones above bit 7, and the ushort
                // cast leaves 0xFF00.
                if ((deviceId == 8 || deviceId == 9) && length <= 7 && ReadShort(buffer, offset + 5, true) == 0xFF00)
                    device.Type = DeviceType.SimplexOld;
                else if (deviceId == 5)
                    device.Type = ReadBravoDeviceType(device.Type, buffer, offset);
                else if (!(deviceId == 13 && length >= 30 && length <= 39 && (device.Type == DeviceType.Coach || device.Type == DeviceType.CoachOld)))
                    device.Type = DeviceIdToDeviceType(device.Type, deviceId);
            }
        }

        /// <summary>
        /// Maps the nibble id of older devices to a type. Ids 8 and 9 keep SimplexOld instead of
        /// turning it into ETSClassic, and unmapped ids leave the current type unchanged.
        /// </summary>
        private static DeviceType DeviceIdToDeviceType(DeviceType current, int deviceId)
        {
            switch (deviceId)
            {
                case 6: return DeviceType.AlphaTriple;
                case 13: return DeviceType.Bravo;
                case 14: return DeviceType.Alpha;
                case 15: return DeviceType.BravoPlus;
                case 10: return DeviceType.Myo2;
                case 11:
                case 12: return DeviceType.ETSLite;
                case 8:
                case 9: return current == DeviceType.SimplexOld ? DeviceType.SimplexOld : DeviceType.ETSClassic;
                default: return current;
            }
        }

        /// <summary>
        /// Uses the high nibble of the byte, so 0x5A reads as 5 and gives BravoPlusPro. Nibbles 14
        /// and 15 also fall back to BravoPlusPro.
        /// </summary>
        private static DeviceType ReadProDeviceType(byte value)
        {
            switch ((value & 0xF0) >> 4)
            {
                case 0: return DeviceType.PelvicPro;
                case 1: return DeviceType.PelvicPro2;
                case 2: return DeviceType.MyoPlusPro;
                case 3: return DeviceType.MyoPlusPro50Hz;
                case 4: return DeviceType.ETSPro3;
                case 5: return DeviceType.BravoPlusPro;
                case 6: return DeviceType.AlphaPlusPro;
                case 7: return DeviceType.Simplex;
                case 8: return DeviceType.Kegel8Classic;
                case 9: return DeviceType.Venus;
                case 10: return DeviceType.BravoPlusPro2;
                case 11: return DeviceType.AlphaPlusPro2;
                case 12: return DeviceType.DeNovoPro;
                case 13: return DeviceType.SimplexPro;
                default: return DeviceType.BravoPlusPro;
            }
        }

        /// <summary>
        /// Always yields Coach or CoachOld. The length chooses the byte examined: 5 reads offset +
        /// 8, 9 reads offset + 4, and 39 reads offset + 7. A value of 201 gives Coach and 202 to
        /// 204 give CoachOld; anything else keeps an existing Coach type or defaults to CoachOld.
        /// </summary>
        private static DeviceType ReadBravoDeviceType(DeviceType current, byte[] buffer, int offset)
        {
            byte length = buffer[offset + 1];
            int extra = 0;

            if (length == 5) extra = buffer[offset + 8];
            else if (length == 9) extra = buffer[offset + 4];
            else if (length == 39) extra = buffer[offset + 7];

            if (extra == 201) return DeviceType.Coach;
            else if (extra >= 202 && extra <= 204) return DeviceType.CoachOld;
            else if (current == DeviceType.Coach || current == DeviceType.CoachOld) return current;
            else return DeviceType.CoachOld;
        }

        /// <summary>
        /// Combines two bytes little-endian. For example, bytes 0x34 and 0x12 give 0x1234, or
        /// 0x1134 with plusOne set.
        /// </summary>
        private static ushort ReadShort(byte[] buffer, int offset, bool plusOne)
        {
            int lo = buffer[offset];
            int hi = buffer[offset + 1] - (plusOne ? 1 : 0);
            return (ushort)(lo | (hi << 8));
        }
    }
}
