/*
 * Extends ProtocolV3 for a newer packet set, routed by the id in byte 1. Id 0x1D goes to
 * ReadStatusPacket, the settings screens 0x29 to 0x2D (41 to 45) and every id from 128 up go to
 * ReadPacketX, id 131 goes to the combined daily statistics path, and anything else falls back to
 * the V3 route. Packets 131, 190 and 191 are overlaid on marshalled structs through ToPacket,
 * while the others read fixed offsets with the same plus-one and tenths conventions as V3.
 * ReadNewStatisticsPacket shares dailyLocker and the device's StatisticsCollector with the V3
 * statistics path, but fills a whole DailyEntry from one packet. Static tables turn a phase type
 * and a raw setting index into a SettingType, and GetPropertyName maps that to the name of the
 * Device property it edits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ObnoTec.Communication.Protocols
{
    public class ProtocolV4 : ProtocolV3
    {
        /// <summary>
        /// Indexed by the low two bits of a status byte, so the index is always 0 to 3: 0 gives 16
        /// and 3 gives 100.
        /// </summary>
        private static readonly int[] emgPerSeconds = new[] { 16, 25, 40, 100 };

        protected override void ReadOnePacket(DateTime now, Device device, byte[] buffer)
        {
            // The order of checks matters. 131 is tested before the catch-all for 128 and above,
            // so it reaches the statistics path instead of ReadPacketX.
            byte packetId = buffer[1];
            if (packetId == 0x1D) ReadStatusPacket(now, device, buffer, packetId);
            else if (packetId >= 0x29 && packetId <= 0x2D) ReadSettingsPacket(now, device, buffer, packetId);
            else if (packetId == 131) ReadNewStatisticsPacket(now, device, buffer, packetId);
            else if (packetId >= 128) ReadPacketX(now, device, buffer, packetId);
            else base.ReadOnePacket(now, device, buffer);
        }

        protected virtual void ReadSettingsPacket(DateTime now, Device device, byte[] buffer, byte packetId)
        {
            // Every settings-screen packet moves the device into the Settings state before its
            // fields are decoded.
            device.State = DeviceState.Settings;
            ReadPacketX(now, device, buffer, packetId);
        }

        protected virtual void ReadNewStatisticsPacket(DateTime now, Device device, byte[] buffer, byte packetId)
        {
            lock (dailyLocker)
            {
                var collector = device.StatisticsCollector;

                // The packet is overlaid on the Packet131 struct. Status flags replace the
                // separate bits of byte 2 that V3 tests.
                var packet = ToPacket<Packet131>(buffer);
                var hasStats = packet.status.HasFlag(Packet131.Status.DailyReport);

                device.State = hasStats
                    ? DeviceState.DailyReport
                    : DeviceState.Settings;

                device.IsLocked = packet.status.HasFlag(Packet131.Status.Locked);

                // Ignore packets before report
                if (packet.totaldays != 0 && collector != null && collector.IsValid(hasStats))
                {
                    // Reached only when totaldays is nonzero, a collector exists and it accepts
                    // the packet. A packet with totaldays 0 changes only the state and lock flag.
                    var date = packet.Date;
                    // Unlike V3, every accepted packet calls GetOrAdd with its own date, and the
                    // pool flag is always false.
                    bool isNew = collector.GetOrAdd(date, 0, 0, false);
                    deviceType = device.Type;
                    // The fields are decoded before the completion check, so the packet that
                    // completes the collection is stored as well. V3 returns before reading.
                    ReadStatsPacket131(collector.CurrentEntry, buffer);
                    // Completes only when GetOrAdd reported true and the collector also reports
                    // IsCurrent(0, 0). Otherwise the collector just advances.
                    if (isNew && collector.IsCurrent(0, 0))
                    {
                        // Completed flag helps to distinguish no data
                        // from first packet without any reports
                        collector.Complete();
                        return;
                    }
                    collector.Progress();
                }
            }
        }

        /// <summary>
        /// Replaces the V3 and base readers entirely. Sound volume is the low nibble of byte 8:
        /// 0x35 gives 5.
        /// </summary>
        protected override void ReadPacket2(DateTime now, Device device, byte[] buffer)
        {
            device.Trials = buffer[7];
            device.SoundVolume = buffer[8] & 0xf;
            device.FirmwareVersion = ReadVersion(buffer[9], device.Type);
            ReadEmgModeV4(device, buffer[10]);
        }

        protected override void ReadPacket3(DateTime now, Device device, byte[] buffer)
        {
            // Program time in minutes with a plus-one offset: a byte of 31 gives 30 minutes.
            device.ProgramTime = TimeSpan.FromMinutes(buffer[7] - 1);
            device.StimWidth = ReadShort(buffer, 8);
            device.StimRate = buffer[10];
        }

        protected override void ReadPacket4(DateTime now, Device device, byte[] buffer)
        {
            // Relies on the enum order of DeviceType. Types at or above SimplexPro read byte 7 as
            // EMG rate and channel bits, and older types read it as ETS stimulation seconds.
            if (device.Type >= DeviceType.SimplexPro)
                ReadEmgPerSecAndActiveChannels(device, buffer[7]);
            else
                device.EtsStimTime = TimeSpan.FromSeconds(buffer[7]); // old
            device.RampUp = ReadRamp(buffer[8]);
            device.RampDown = ReadRamp(buffer[9]);
            // Computed from WorkTime, RestTime and Trials as last set by other packets. With 5 s
            // work, 10 s rest and 20 trials it is 300 s. ReadPacket10 later overwrites Time from
            // its own byte.
            device.Time = TimeSpan.FromTicks((device.WorkTime + device.RestTime).Ticks * device.Trials);
        }

        protected override void ReadPacket5(DateTime now, Device device, byte[] buffer)
        {
            // Byte 7 packs the phase count in its low nibble and the current phase number in its
            // high nibble.
            ReadPhaseNumber(device, buffer[7]);
            device.ClinicalMode = (ClinicalMode)buffer[8];
            device.CurrentPhaseType = (CurrentPhaseType)buffer[9];
            device.Program = buffer[10];
        }

        protected override void ReadPacket6(DateTime now, Device device, byte[] buffer)
        {
            device.Battery = ReadBattery(buffer[7]);
            // Minutes come from byte 8 and seconds from byte 9, each minus one: bytes 6 and 11
            // give 5:10.
            device.PhaseTime = new TimeSpan(0, buffer[8] - 1, buffer[9] - 1);
            ReadPhaseAndLockStatus(device, buffer[10]);
        }

        protected override void ReadPacket8(DateTime now, Device device, byte[] buffer)
        {
            // Byte 3 holds the warning code and its details, split by ReadWarning.
            ReadWarning(device, buffer[3]);
            device.SoundVolume = buffer[4] & 0xf;
            device.StimRate = buffer[6];
            // Minutes come from byte 10 and seconds from byte 7, so the two fields are not
            // adjacent.
            device.PhaseTime = new TimeSpan(0, buffer[10] - 1, buffer[7] - 1);
            device.WorkTime = ReadTime(buffer[8]);
            device.RestTime = ReadTime(buffer[9]);
        }

        protected override void ReadPacket9(DateTime now, Device device, byte[] buffer)
        {
            device.CurrentPhaseType = (CurrentPhaseType)buffer[3];
            device.ClinicalMode = (ClinicalMode)buffer[4];
            device.Program = buffer[6];
            device.Battery = ReadBattery(buffer[7]);
            device.StimRateMin = ReadNo255(buffer[8]);
            device.StimRateMax = ReadNo255(buffer[9]);
            // In this packet the packed phase count and number are in byte 10, not byte 7 as in
            // packet 5.
            ReadPhaseNumber(device, buffer[10]);
        }

        protected override void ReadPacket10(DateTime now, Device device, byte[] buffer)
        {
            device.StimWidth = ReadShort(buffer, 3);
            if (device.Type >= DeviceType.SimplexPro)
                ReadEmgPerSecAndActiveChannels(device, buffer[5]);
            else
                device.EtsStimTime = TimeSpan.FromSeconds(buffer[5]); // old
            device.StimWidthMin = ReadShort(buffer, 6);
            // Sets Time directly in minutes with a plus-one offset, replacing the value
            // ReadPacket4 computed. Whichever packet arrives last wins.
            device.Time = TimeSpan.FromMinutes(buffer[8] - 1);
        }

        protected override void ReadPacket11(DateTime now, Device device, byte[] buffer)
        {
            // Countdown byte decoded by ReadNo255.
            device.EtsStimCountdown = ReadNo255(buffer[4]);
            // Only an exact SimplexPro sends stimulation levels in tenths (125 gives 12.5). Every
            // other type, including later ones, uses whole units.
            if (device.Type == DeviceType.SimplexPro)
            {
                device.Stim1 = 0.1*buffer[6];
                device.Stim2 = 0.1*buffer[7];
                device.Stim3 = 0.1*buffer[8];
                device.Stim4 = 0.1*buffer[9];
            }
            else
            {
                device.Stim1 = buffer[6];
                device.Stim2 = buffer[7];
                device.Stim3 = buffer[8];
                device.Stim4 = buffer[9];
            }
            // The event is raised with the values just decoded, after all four are stored.
            device.InvokeStimReceived(now, device.Stim1, device.Stim2, device.Stim3, device.Stim4);
        }

        protected override void ReadPacket12(DateTime now, Device device, byte[] buffer)
        {
            device.StimWidthMax = ReadShort(buffer, 3);
            device.RampUp = ReadRamp(buffer[5]);
            device.RampDown = ReadRamp(buffer[6]);
            device.Lang = (DeviceLang)buffer[7];
            device.Delay = (buffer[8] - 1) * 0.1;
            device.FirmwareVersion = ReadVersion(buffer[9], device.Type);
            ReadPhaseAndLockStatus(device, buffer[10]);
        }

        protected virtual void ReadPacket29(DateTime now, Device device, byte[] buffer)
        {
            device.State = DeviceState.NoData;
        }

        /// <summary>
        /// RTC settings screen. Every field carries a plus-one offset and the year is relative to
        /// 2000. All-ones bytes give month and day 0, which DateTime rejects, so the catch block
        /// formats the raw numbers instead.
        /// </summary>
        protected virtual void ReadPacket41(DateTime now, Device device, byte[] buffer)
        {
            device.SettingsScreen = SettingsScreen.RTC;
            int year = 2000 + buffer[3] - 1;
            int month = buffer[4] - 1;
            int day = buffer[5] - 1;
            int hour = buffer[6] - 1;
            int minute = buffer[7] - 1;
            device.SettingsDatePart = (DatePart)buffer[8];
            try
            {
                var date = new DateTime(year, month, day, hour, minute, 0);
                // On success the device shows the date as a string, not as a DateTime.
                device.SettingsDate = date.ToString("HH:mm dd/MM/yyyy");
            }
            catch
            {
                // Reached when the constructor throws for an out-of-range field. The text keeps
                // the decoded numbers, zero-padded.
                device.SettingsDate = $"Invalid date: {hour:00}:{minute:00} {day:00}/{month:00}/{year:0000}";
            }
        }

        protected virtual void ReadPacket42(DateTime now, Device device, byte[] buffer)
        {
            device.SettingsScreen = SettingsScreen.Language;
            device.Lang = (DeviceLang)buffer[3];
        }

        protected virtual void ReadPacket43(DateTime now, Device device, byte[] buffer)
        {
            device.SettingsScreen = SettingsScreen.Settings;
            // Unlike most packets, fields here start at byte 2.
            device.ClinicalMode = (ClinicalMode)buffer[2];
            device.Program = buffer[3];
            ReadPhaseNumber(device, buffer[4]);
            // Must be set before the next line, because ReadSettingType uses it together with the
            // device's IsCustomMode to pick the table.
            device.SettingsPhaseType = (PhaseType)buffer[6];
            device.Setting = ReadSettingType(buffer[5], device.SettingsPhaseType, device.IsCustomMode);
            device.SettingNumber = buffer[5]; // raw value from index 5, hides certain settings, halts PRF stim
            device.SoundVolume = buffer[7] & 0xf;
            // Program and phase times are taken without the plus-one offset that packets 3, 6 and
            // 8 subtract.
            device.ProgramTime = TimeSpan.FromMinutes(buffer[8]);
            device.PhaseTime = new TimeSpan(0, buffer[9], buffer[10]);
        }

        protected virtual void ReadPacket44(DateTime now, Device device, byte[] buffer)
        {
            device.SettingsScreen = SettingsScreen.Settings;
            // Work, rest and ETS stimulation times are whole seconds, not decoded by ReadTime as
            // in packet 8.
            device.WorkTime = TimeSpan.FromSeconds(buffer[2]);
            device.RestTime = TimeSpan.FromSeconds(buffer[3]);
            device.EtsStimTime = TimeSpan.FromSeconds(buffer[4]);
            device.Trials = buffer[5];
            // One byte feeds both the rate and its minimum, and one two-byte field feeds both the
            // width and its minimum.
            device.StimRate = device.StimRateMin = buffer[6]; // mirror currently
            device.StimWidth = device.StimWidthMin = ReadShort(buffer, 7);
            ReadEmgModeV4(device, buffer[10]);
        }

        protected virtual void ReadPacket45(DateTime now, Device device, byte[] buffer)
        {
            device.SettingsScreen = SettingsScreen.Settings;
            // Ramps are tenths of a byte (15 gives 1.5), and Delay is taken raw here, unlike the
            // (value - 1) * 0.1 of packet 12.
            device.RampUp = buffer[2] * 0.1;
            device.RampDown = buffer[3] * 0.1;
            device.StimRateMax = buffer[4];
            device.StimWidthMax = ReadShort(buffer, 5);
            device.Delay = buffer[7];
            device.StimLimit = ReadNo255(buffer[8]);
            device.BargraphAveraging = buffer[9]; //bargraph setting, hidden unless PhaseType.Emg
        }

        protected virtual void ReadPacket100(DateTime now, Device device, byte[] buffer)
        {
        }

        protected virtual void ReadPacket101(DateTime now, Device device, byte[] buffer)
        {
        }

        protected virtual void ReadPacket102(DateTime now, Device device, byte[] buffer)
        {
            byte indexFw = buffer[2];
            uint serial = ReadLong(buffer, 3);
            // The remote switch status comes from the low two bits of byte 7.
            device.RemoteSwitch = (RemoteSwitchStatus)(buffer[7] & 0x3);
            byte indexBl = buffer[8];
            UInt16 crc = ReadShort(buffer, 9, false);
        }

        protected virtual void ReadPacket110(DateTime now, Device device, byte[] buffer)
        {
        }

        protected virtual void ReadPacket111(DateTime now, Device device, byte[] buffer)
        {
        }

        protected virtual void ReadPacket112(DateTime now, Device device, byte[] buffer)
        {
            
        }

        protected virtual void ReadPacket113(DateTime now, Device device, byte[] buffer)
        {
        }

        protected virtual void ReadPacket114(DateTime now, Device device, byte[] buffer)
        {
        }

        protected virtual void ReadPacket115(DateTime now, Device device, byte[] buffer)
        {
        }

        protected virtual void ReadPacket116(DateTime now, Device device, byte[] buffer)
        {
        }

        protected virtual void ReadPacket120(DateTime now, Device device, byte[] buffer)
        {
            // Byte 0 is treated as a length count, as in ReadNewStringPacket. Below 15 the battery
            // fields at bytes 13 to 15 are not read.
            if (buffer[0] < 15)
                return;
            device.BatteryPrecentage = buffer[13];
            device.BatteryVoltage = ReadShort(buffer, 14, false);
        }

		/// <summary>
		/// A buffer shorter than the struct is zero-padded first, so fields past the received bytes
		/// come out as zero. Extra bytes in a longer buffer are ignored. The array is pinned while
		/// the struct is marshalled from it, and the handle is freed in finally even if marshalling
		/// throws.
		/// </summary>
		private T ToPacket<T>(byte[] bytes) where T : struct
		{
            int structSize = Marshal.SizeOf(typeof(T));
            if (bytes.Length < structSize)
            {
                var padded = new byte[structSize];
                Array.Copy(bytes, padded, bytes.Length);
                bytes = padded;
            }
			var ptr = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                T packet = (T)Marshal.PtrToStructure(ptr.AddrOfPinnedObject(), typeof(T));
                return packet;
            }
            finally
            {
                ptr.Free();
            }
        }

        /// <summary>
        /// The text starts at byte 2. Its length is byte 0 minus one, capped at buffer.Length - 2
        /// and floored at 0. For byte 0 = 6 in a 20-byte buffer, bytes 2 to 6 are used, and
        /// trailing zero bytes are trimmed, so two zeros at the end leave 3 characters. ASCII
        /// decoding turns bytes above 0x7F into '?'.
        /// </summary>
        private static string ReadNewStringPacket(byte[] buffer)
        {
            int size = Math.Min(buffer[0] - 1, buffer.Length - 2);
            if (size < 0)
                size = 0;
            while (size > 0 && buffer[2 + size - 1] == 0x00)
                size--; // Remove null bytes from the end of string
            return Encoding.ASCII.GetString(buffer, 2, size);
        }

        protected virtual void ReadPacket128(DateTime now, Device device, byte[] buffer)
        {
            var text = ReadNewStringPacket(buffer);
            // The decoded text is passed to the device's debug event.
            device.InvokeDebug(text);
        }

        protected virtual void ReadPacket129(DateTime now, Device device, byte[] buffer)
        {
            var text = ReadNewStringPacket(buffer);
        }

        /// <summary>
        /// Byte 2 holds the critical error code. Only a StimF error reads 16 detail bytes, from 3
        /// to 18, so the buffer must hold at least 19 bytes; other codes leave StimFErrors as it
        /// was.
        /// </summary>
        protected virtual void ReadPacket130(DateTime now, Device device, byte[] buffer)
        {
            device.CriticalError = (CriticalError)buffer[2];
            if(device.CriticalError == CriticalError.StimF)
            {
                var data = new StimFError[16];
                for (int i = 0; i < data.Length; i++)
                    data[i] = (StimFError)buffer[3 + i];
                device.StimFErrors = data;
            }
            
        }

        /// <summary>
        /// Copies the struct values straight across, with none of the 0.1 scaling the V3 packets
        /// apply. The nested struct is passed by ref so it is read in place.
        /// </summary>
        private void ReadPacket131Channel(DailyEntryChannel channel, ref Packet131.Channel c)
        {
            channel.AverageOnset = c.onset_avg;
            channel.AverageRelease = c.release_avg;
            channel.ValidOnsets = c.valid_onsets;
            channel.ValidReleases = c.valid_releases;
            channel.WorkAverage = c.emg_work_avg;
            channel.WorkAverageDeviation = c.emg_work_avg_dev;
            channel.RestAverage = c.emg_rest_avg;
            channel.RestAverageDeviation = c.emg_rest_avg_dev;
            channel.Peak = c.emg_max;
            channel.Minimum = c.emg_min;
            channel.AverageThreshold = c.ets_thrs_avg;
        }

        protected virtual void ReadStatsPacket131(DailyEntry entry, byte[] buffer)
        {
            // Overlays the same buffer again, independently of the copy made in
            // ReadNewStatisticsPacket.
            var packet = ToPacket<Packet131>(buffer);
            entry.Date = packet.Date;
            entry.ClinicalMode = (ClinicalMode)packet.clin_mode;
            entry.Program = packet.program;
            entry.Sessions = packet.session_count;
            entry.AveragemA1 = packet.ets_stim_avg1;
            entry.AveragemA2 = packet.ets_stim_avg2;
            entry.AveragemA3 = packet.ets_stim_avg3;
            entry.AveragemA4 = packet.ets_stim_avg4;
            entry.Stim1 = packet.stim_avg1;
            entry.Stim2 = packet.stim_avg2;
            entry.Stim3 = packet.stim_avg3;
            entry.Stim4 = packet.stim_avg4;
            entry.AverageScore = packet.ets_score;
            // Times arrive as seconds. SessionTime is taken from total_time, not summed from the
            // parts as in V3 packet 39.
            entry.EmgTime = TimeSpan.FromSeconds(packet.emg_time);
            entry.EtsTime = TimeSpan.FromSeconds(packet.ets_time);
            entry.EtsStimTime = TimeSpan.FromSeconds(packet.ets_stim_time);
            entry.StimTime = TimeSpan.FromSeconds(packet.stim_time);
            entry.SessionTime = TimeSpan.FromSeconds(packet.total_time);
            this.ReadPacket131Channel(entry.Channel1, ref packet.channel1);
            this.ReadPacket131Channel(entry.Channel2, ref packet.channel2);
        }

        protected virtual void ReadPacket138(DateTime now, Device device, byte[] buffer)
        {
        }
        
        protected virtual void ReadPacket140(DateTime now, Device device, byte[] buffer)
        {
        }

        protected virtual void ReadPacket190(DateTime now, Device device, byte[] buffer)
        {
            // Only trigger value 1 acts. The state counter and Sessions state are set before the
            // session event is raised.
            byte trigger = buffer[2];
            if (trigger == 1)
            {
                stateCounter = 2;
                device.State = DeviceState.Sessions;
                var packet = ToPacket<Packet190v1>(buffer);
                device.TriggerRalveTroSession(packet.index, packet.total, packet.ClinicName, packet.patient, packet.session);
            }
        }

        protected virtual void ReadPacket191(DateTime now, Device device, byte[] buffer)
        {
            // Same trigger rule as packet 190, but the struct carries no clinic name.
            byte trigger = buffer[2];
            if (trigger == 1)
            {
                stateCounter = 2;
                device.State = DeviceState.Sessions;
                var packet = ToPacket<Packet191v1>(buffer);
                device.TriggerDeNovoSession(packet.index, packet.total, packet.patient, packet.session);
            }
        }

        protected virtual void ReadPacket199(DateTime now, Device device, byte[] buffer)
        {
        }

        /// <summary>
        /// The low five bits are the details and the top three bits are the warning code: 0xA3
        /// gives details 3 and warning 5.
        /// </summary>
        private static void ReadWarning(Device device, byte warning)
        {
            device.WarningDetails = warning & 0x01f;
            device.Warning = (Warning)((warning & 0x0e0) >> 5);
        }

        /// <summary>
        /// Bits 0 and 1 select the EMG rate, and bits 2 to 5 flag channels 1 to 4. For example,
        /// 0x0E gives 40 per second with channels 1 and 2 active.
        /// </summary>
        private static void ReadEmgPerSecAndActiveChannels(Device device, byte status)
        {
            device.EmgPerSecond = emgPerSeconds[status & 0x03];
            device.Channel1Active = (status & 0x04) != 0;
            device.Channel2Active = (status & 0x08) != 0;
            device.Channel3Active = (status & 0x10) != 0;
            device.Channel4Active = (status & 0x20) != 0;
        }

        /// <summary>
        /// Bits 0 to 5 each become a 0/1 enum value, and bits 6 and 7 form the sound mode. For
        /// example, 0xC5 gives Filter2 1, Filter1 0, Channel2State 1 and sound mode 3.
        /// </summary>
        private static void ReadEmgModeV4(Device device, byte mode)
        {
            device.Filter2 = (WideNarrow)(mode.HasBit(0) ? 1 : 0);
            device.Filter1 = (WideNarrow)(mode.HasBit(1) ? 1 : 0);
            device.Channel2State = (OnOff)(mode.HasBit(2) ? 1 : 0);
            device.ThresholdRatio = (ThresholdRatio)(mode.HasBit(3) ? 1 : 0);
            device.ThresholdType = (AutoManual)(mode.HasBit(4) ? 1 : 0);
            device.FeedbackInhibit = (OnOff)(mode.HasBit(5) ? 1 : 0);
            device.BiofeedbackSound = (SoundMode)((mode & 0xC0) >> 6);
        }

        /// <summary>
        /// 0x32 gives a count of 2 and a current phase of 3.
        /// </summary>
        private static void ReadPhaseNumber(Device device, byte number)
        {
            device.PhaseCount = number & 0xf;
            device.CurrentPhaseNumber = (number & 0xf0) >> 4;
        }

        /// <summary>
        /// An offset of 150 in tenths: 187 gives 3.7. Bytes below 150 give negative values.
        /// </summary>
        private static double ReadBattery(byte value)
        {
            return (value - 150) / 10.0;
        }

        /// <summary>
        /// Bit 0 is started, bit 1 work/rest and bit 4 arrow 1. The paused flag is the inverse of
        /// bit 3.
        /// </summary>
        protected override void ReadStatus(Device device, byte status)
        {
            device.IsStarted = status.HasBit(0);
            device.WorkRest = (WorkRest)(status.HasBit(1) ? 1 : 0);
            device.IsPaused = !status.HasBit(3);
            device.Arrow1Flashing = status.HasBit(4);
            // On SimplexPro, bits 2 and 5 mean pressure mode (inverted) and pump activity. On
            // other devices they mean EMG/stim mode and arrow 2.
            if (device.IsSimplexPro)
            {
                device.EmgStim = EmgStim.Emg;
                device.IsPressureModeOnChannelA = !status.HasBit(2);
                var previousPumpState = device.IsPumpActive;
                var isPumpActive = status.HasBit(5);
                device.IsPumpActive = isPumpActive;
                // The pump event fires only when bit 5 differs from the stored state, not on every
                // status packet.
                if (previousPumpState != isPumpActive)
                {
                  device.InvokePumpActivity(isPumpActive);
                }
            }
            else
            {
                device.EmgStim = (EmgStim)(status.HasBit(2) ? 1 : 0);
                device.Arrow2Flashing = status.HasBit(5);
            }
        }

        /// <summary>
        /// A single element holding the default enum value. For an empty phase, any index other
        /// than 0 falls through to PhaseType in ReadSettingType.
        /// </summary>
        public static readonly SettingType[] EmptyPhase = new SettingType[1];

        /// <summary>
        /// Tables are indexed by the raw setting number from packet 43 byte 5. The Unused entries
        /// keep later positions aligned. This table has 17 entries, with BargraphAveraging at index
        /// 16; the others shown have 16.
        /// </summary>
        public static readonly SettingType[] EmgPhase = new[]
        {
            SettingType.PhaseType, // cm5 03 04 0A settings
            SettingType.SoundVolume,
            SettingType.WorkTime,
            SettingType.RestTime,
            SettingType.Trials,
            SettingType.Threshold, // custom
            SettingType.SoundMode,
            SettingType.Emg1,
            SettingType.Emg2,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.BargraphAveraging,
        };

        public static readonly SettingType[] EtsPhase = new[]
        {
            SettingType.PhaseType, // cm3 settings
            SettingType.SoundVolume,
            SettingType.WorkTime,
            SettingType.RestTime,
            SettingType.Trials,
            SettingType.StimTime,
            SettingType.Frequency,
            SettingType.Pulse,
            SettingType.Threshold,
            SettingType.SoundMode,
            SettingType.Emg1,
            SettingType.RampUp,
            SettingType.RampDown,
            SettingType.Emg2,
            SettingType.Unused,
            SettingType.StimLimit,
        };

        public static readonly SettingType[] StimConPhase = new[]
        {
            SettingType.PhaseType, // cm3 settings
            SettingType.Frequency,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Pulse,
            SettingType.PhaseTime,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.StimLimit,
        };

        public static readonly SettingType[] StimSynPhase = new[]
        {
            SettingType.PhaseType, // cm3 settings
            SettingType.Frequency,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Pulse,
            SettingType.PhaseTime,
            SettingType.WorkTime,
            SettingType.RestTime,
            SettingType.Delay,
            SettingType.RampUp,
            SettingType.RampDown,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.StimLimit,
        };

        /// <summary>
        /// Unlike the other stimulation tables, indexes 1 to 4 hold the high and low rate and pulse
        /// limits, in the order HI, LO, LO, HI.
        /// </summary>
        public static readonly SettingType[] StimModPhase = new[]
        {
            SettingType.PhaseType, // cm3 settings
            SettingType.FrequencyHI,
            SettingType.FrequencyLO,
            SettingType.PulseLO,
            SettingType.PulseHI,
            SettingType.PhaseTime,
            SettingType.WorkTime,
            SettingType.RestTime,
            SettingType.Unused,
            SettingType.RampUp,
            SettingType.RampDown,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.StimLimit,
        };

        public static readonly SettingType[] StimAltPhase = new[]
        {
            SettingType.PhaseType, // cm3 settings
            SettingType.Frequency,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Pulse,
            SettingType.PhaseTime,
            SettingType.WorkTime,
            SettingType.RestTime,
            SettingType.Unused,
            SettingType.RampUp,
            SettingType.RampDown,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.StimLimit,
        };

        // Similar to EmgPhase, used for custom EMG-ETS and EMG-Cat (21 / 19 / 0D / 09)
        public static readonly SettingType[] EmgEtsPhase = new[]
        {
            SettingType.PhaseType, // cm5 03 04 0A settings
            SettingType.SoundVolume,
            SettingType.Threshold,
            SettingType.SoundMode,
            SettingType.Emg1,
            SettingType.Emg2,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.Unused,
            SettingType.StimLimit,
        };

        /// <summary>
        /// EmgEtsPhase is not in this map. It is reached only through the non-custom branch of
        /// ReadSettingType.
        /// </summary>
        public static readonly Dictionary<PhaseType, SettingType[]> PhaseTypeToSettings = new Dictionary<PhaseType, SettingType[]>
        {
            {PhaseType.Empty, EmptyPhase},
            {PhaseType.Emg, EmgPhase},
            {PhaseType.Ets, EtsPhase},
            {PhaseType.StimCon, StimConPhase},
            {PhaseType.StimSyn, StimSynPhase},
            {PhaseType.StimMod, StimModPhase},
            {PhaseType.StimAlt, StimAltPhase},
        };

        /// <summary>
        /// A non-custom EMG index 2 resolves to Threshold, and a custom one to WorkTime. A
        /// non-custom EMG index of 16 is past EmgEtsPhase and falls through to EmgPhase, giving
        /// BargraphAveraging. An unknown phase type or an index beyond its table gives PhaseType.
        /// </summary>
        public static SettingType ReadSettingType(byte value, PhaseType phaseType, bool isCustom)
        {
            // g_EmgEtsPhaseSettings in NMSS1Process.c
            if (!isCustom && (phaseType == PhaseType.Emg || phaseType == PhaseType.Ets) && value < EmgEtsPhase.Length)
                return EmgEtsPhase[value];

            if (PhaseTypeToSettings.TryGetValue(phaseType, out var settings))
                if (value < settings.Length)
                    return settings[value];
            return SettingType.PhaseType;
        }

        /// <summary>
        /// Returns the Device property name that a setting edits. Cases not listed use the enum
        /// member's own name, so WorkTime maps to "WorkTime" and Emg2 to "Emg2".
        /// </summary>
        public static string GetPropertyName(SettingType setting)
        {
            // Hide some properties with internal settings numbers different from corresponding setting property.
            // (Device sends internal property numbers sometimes and they can be conflict with others.)
            switch (setting)
            {
                case SettingType.Frequency:
                    return "StimRate";
                case SettingType.FrequencyHI:
                    return "StimRateMax";
                case SettingType.FrequencyLO:
                    return "StimRateMin";
                case SettingType.Pulse:
                    return "StimWidth";
                case SettingType.PulseLO:
                    return "StimWidthMin";
                case SettingType.PulseHI:
                    return "StimWidthMax";
                case SettingType.StimTime:
                    return "EtsStimTime";
                case SettingType.Threshold:
                    return "ThresholdType"; 
                case SettingType.SoundMode:
                    return "BiofeedbackSound";
                case SettingType.Emg1:
                    return "Filter1";
                case SettingType.PhaseType:
                    return "SettingsPhaseType";
                default:
                    return setting.ToString();
            }
        }
    }
}
