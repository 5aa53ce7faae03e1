/*
 * Decodes device packets on top of ProtocolV2 by overriding per-packet readers, which copy bytes
 * at fixed offsets of the received buffer into a Device or a DailyEntry. Most ReadPacketN
 * overrides set a few extra fields and then call the base reader, while ReadPacket3 and
 * ReadPacket8 replace it outright. Statistics packets are handled under dailyLocker: they update
 * the device state and lock flag, then feed the device's StatisticsCollector, whose current entry
 * the ReadStatsPacket30 to 39 overrides fill one slice each. Many raw bytes are tenths scaled by
 * 0.1, or carry a plus-one offset that the code subtracts.
 */
using System;

namespace ObnoTec.Communication.Protocols
{
    public class ProtocolV3 : ProtocolV2
    {
        /// <summary>
        /// Byte 2 packs status flags: bit 0 is the lock, bit 1 means report data is present and bit
        /// 3 is passed to the collector as the pool flag.
        /// </summary>
        protected override void ReadStatisticsPacket(DateTime now, Device device, byte packetId, byte[] buffer)
        {
            // The same lock guards the collector in ProtocolV4's ReadNewStatisticsPacket, so
            // entries are not added and filled from two packets at once.
            lock (dailyLocker)
            {
                var collector = device.StatisticsCollector;

                var statBits = buffer[2];

                var hasStats = statBits.HasBit(1);
                var isPool = statBits.HasBit(3);

                // State and lock flag are set before the collector check, so they are updated even
                // for packets the collector then ignores.
                device.State = hasStats
                    ? DeviceState.DailyReport
                    : DeviceState.Settings;

                device.IsLocked = statBits.HasBit(0);

                // Ignore packets before report
                if (collector != null && collector.IsValid(hasStats))
                {
                    // Only packet 30 calls GetOrAdd. When it returns true, the collection is
                    // marked complete and this packet's fields are not decoded.
                    if (packetId == 30)
                    {
                        // Without report data there is no date to read, so default(DateTime) is
                        // passed instead.
                        var date = hasStats ? ReadDate(buffer, 3) : default(DateTime);
                        if (collector.GetOrAdd(date, 0, 0, isPool))
                        {
                            // Completed flag helps to distinguish no data
                            // from first packet without any reports
                            if (!hasStats) collector.Clear();
                            collector.Complete();
                            return;
                        }
                    }

                    // Packets that arrive before any entry exists are not decoded, but they still
                    // advance the collector through Progress below.
                    if (collector.CurrentEntry != null)
                    {
                        // Stores the device type in the protocol's deviceType field just before
                        // decoding. ProtocolV4 makes the same assignment before
                        // ReadStatsPacket131.
                        deviceType = device.Type;
                        ReadStatsPacketX(collector.CurrentEntry, buffer, packetId);
                    }
                    collector.Progress();
                }
            }
        }

        protected override void ReadPacket2(DateTime now, Device device, byte[] buffer)
        {
            // Firmware version comes from byte 9. The base reader then handles the rest of packet
            // 2.
            device.FirmwareVersion = ReadVersion(buffer[9], device.Type);
            base.ReadPacket2(now, device, buffer);
        }

        /// <summary>
        /// Does not call the base reader: pulse width comes from the two bytes starting at offset
        /// 8, and the rate from byte 10.
        /// </summary>
        protected override void ReadPacket3(DateTime now, Device device, byte[] buffer)
        {
            device.StimWidth = ReadShort(buffer, 8);
            device.StimRate = buffer[10];
        }

        protected override void ReadPacket5(DateTime now, Device device, byte[] buffer)
        {
            ReadPhaseType(device, buffer[9]);
            base.ReadPacket5(now, device, buffer);
        }

        protected override void ReadPacket7(DateTime now, Device device, byte[] buffer)
        {
            // Threshold is sent in tenths: a raw 125 becomes 12.5.
            device.Threshold2 = ReadShort(buffer, 7)*0.1;
            base.ReadPacket7(now, device, buffer);
        }

        /// <summary>
        /// Replaces the base reader entirely. Work and rest times are decoded by ReadTime from
        /// single bytes.
        /// </summary>
        protected override void ReadPacket8(DateTime now, Device device, byte[] buffer)
        {
            device.StimRate = buffer[6];
            device.WorkTime = ReadTime(buffer[8]);
            device.RestTime = ReadTime(buffer[9]);
        }

        protected override void ReadPacket9(DateTime now, Device device, byte[] buffer)
        {
            ReadPhaseType(device, buffer[5]);
            device.StimRateMin = ReadNo255(buffer[8]);
            device.StimRateMax = ReadNo255(buffer[9]);
            base.ReadPacket9(now, device, buffer);
        }

        protected override void ReadPacket10(DateTime now, Device device, byte[] buffer)
        {
            device.StimWidthMin = ReadShort(buffer, 6);
            base.ReadPacket10(now, device, buffer);
        }

        protected override void ReadPacket11(DateTime now, Device device, byte[] buffer)
        {
            device.Stim2 = buffer[7];
            device.Stim3 = buffer[8];
            device.Stim4 = buffer[9];
            base.ReadPacket11(now, device, buffer);
        }

        protected override void ReadPacket12(DateTime now, Device device, byte[] buffer)
        {
            device.StimWidthMax = ReadShort(buffer, 3);
            device.Lang = (DeviceLang)buffer[7];
            // Delay carries a plus-one offset and is in tenths: a byte of 11 gives (11 - 1) * 0.1
            // = 1.0.
            device.Delay = (buffer[8] - 1) * 0.1;
            device.FirmwareVersion = ReadVersion(buffer[9], device.Type);
            device.CurrentPhaseType = (CurrentPhaseType)buffer[10];
            base.ReadPacket12(now, device, buffer);
        }

        /// <summary>
        /// Only channel 1's valid counts are in this packet. Channel 2's arrive in packet 31, and
        /// the entry's date was read from byte 3 by ReadStatisticsPacket.
        /// </summary>
        protected override void ReadStatsPacket30(DailyEntry entry, byte[] buffer)
        {
            entry.ClinicalMode = (ClinicalMode)buffer[7];
            entry.Program = buffer[8];
            entry.Channel1.ValidOnsets = buffer[9]; // maps to valid_onsets
            entry.Channel1.ValidReleases = buffer[10]; // maps to valid_releases
        }

        protected override void ReadStatsPacket31(DailyEntry entry, byte[] buffer)
        {
            // Onset and release averages are single bytes in tenths: 37 becomes 3.7.
            entry.Channel1.AverageOnset = 0.1 * buffer[4];
            entry.Channel2.AverageOnset = 0.1 * buffer[5];
            entry.Channel1.AverageRelease = 0.1 * buffer[6];
            entry.Channel2.AverageRelease = 0.1 * buffer[7];
            entry.Channel2.ValidOnsets = buffer[8];
            entry.Channel2.ValidReleases = buffer[9];
            entry.AverageScore = buffer[10];
        }

        protected override void ReadStatsPacket32(DailyEntry entry, byte[] buffer)
        {
            // Packets 32 to 35 split the EMG averages, deviations, peaks and thresholds between
            // the two channels. Each value is a two-byte field in tenths.
            entry.Channel1.WorkAverage = 0.1 * ReadShort(buffer, 4);
            entry.Channel2.WorkAverage = 0.1 * ReadShort(buffer, 6);
            entry.Channel1.Peak = 0.1 * ReadShort(buffer, 8);
        }

        protected override void ReadStatsPacket33(DailyEntry entry, byte[] buffer)
        {
            entry.Channel1.RestAverage = 0.1 * ReadShort(buffer, 4);
            entry.Channel2.RestAverage = 0.1 * ReadShort(buffer, 6);
            entry.Channel2.Peak = 0.1 * ReadShort(buffer, 8);
        }

        protected override void ReadStatsPacket34(DailyEntry entry, byte[] buffer)
        {
            entry.Channel1.WorkAverageDeviation = 0.1 * ReadShort(buffer, 4);
            entry.Channel2.WorkAverageDeviation = 0.1 * ReadShort(buffer, 6);
            entry.Channel1.AverageThreshold = 0.1 * ReadShort(buffer, 8);
        }

        protected override void ReadStatsPacket35(DailyEntry entry, byte[] buffer)
        {
            entry.Channel1.RestAverageDeviation = 0.1 * ReadShort(buffer, 4);
            entry.Channel2.RestAverageDeviation = 0.1 * ReadShort(buffer, 6);
            entry.Channel2.AverageThreshold = 0.1 * ReadShort(buffer, 8);
        }

        protected override void ReadStatsPacket36(DailyEntry entry, byte[] buffer)
        {
            entry.Stim1 = buffer[4];
            entry.Stim2 = buffer[5];
            entry.Stim3 = buffer[6];
            entry.Stim4 = buffer[7];
            // The constructor takes hours, minutes and seconds. Bytes 8 = 30, 9 = 5 and 10 = 2
            // give 1:05:30, because the hour byte carries a plus-one offset.
            entry.StimTime = new TimeSpan(buffer[10] - 1, buffer[9], buffer[8]);
        }

        protected override void ReadStatsPacket37(DailyEntry entry, byte[] buffer)
        {
            entry.AveragemA1 = buffer[4];
            entry.AveragemA2 = buffer[5];
            entry.AveragemA3 = buffer[6];
            entry.AveragemA4 = buffer[7];
            entry.EtsStimTime = new TimeSpan(buffer[10] - 1, buffer[9], buffer[8]);
        }

        protected override void ReadStatsPacket38(DailyEntry entry, byte[] buffer)
        {
            entry.EtsTime = new TimeSpan(buffer[6] - 1, buffer[5], buffer[4]);
            entry.EmgTime = new TimeSpan(buffer[9] - 1, buffer[8], buffer[7]);
        }

        protected override void ReadStatsPacket39(DailyEntry entry, byte[] buffer)
        {
            // Sums times set by packets 36 and 38, so it is correct only if those packets were
            // read for this entry before packet 39.
            entry.SessionTime = entry.EmgTime + entry.EtsTime + entry.StimTime;
            entry.Sessions = ReadShort(buffer, 7);
            entry.Trials = buffer[10];
        }
    }
}
