/*
 * Extends ProtocolV1 with dated statistics packets with ids 30 to 39 and with new layouts for
 * several status packets. Statistics ids go to ReadStatisticsPacket, which keys entries by a date
 * and a statistics type read from the packet; all other ids fall back to the base routing. Its
 * ReadStatsPacket30–39 handlers are bound by the base constructor's name scan like any other
 * handler. After each accepted packet, any ordinary status packet clears a pending statistics
 * collection.
 */
using System;

using ObnoTec.Common;

namespace ObnoTec.Communication.Protocols
{
	public class ProtocolV2 : ProtocolV1
	{
		protected override void GoodPacketReceived(Device device, byte[] buffer, int shift, int length)
		{
			base.GoodPacketReceived(device, buffer, shift, length);
			// Read after the base call, which has already shifted the buffer, so the id is at
			// buffer[1] for both framings.
			byte packetId = buffer[1];

			lock (dailyLocker)
			{
				// Ids outside the statistics range and below 0x63 clear the collector; statistics
				// packets and the 98/99 text packets leave it alone.
				if ((packetId < 0x1E || packetId > 0x27) && packetId != 0x83 && packetId < 0x63) // ready to receive statistics data
				{
					if (device.StatisticsCollector != null)
						device.StatisticsCollector.Clear();
				}
			}
		}

		protected override void ReadOnePacket(DateTime now, Device device, byte[] buffer)
		{
			byte packetId = buffer[1];

			// 0x1E to 0x27 are ids 30 to 39; the base class still treats 14 to 26 as old-format
			// statistics.
			if (packetId >= 0x1E && packetId <= 0x27)
				ReadStatisticsPacket(now, device, packetId, buffer);
			else
				base.ReadOnePacket(now, device, buffer);
		}

		protected virtual void ReadStatisticsPacket(DateTime now, Device device, byte packetId, byte[] buffer)
		{
			lock (dailyLocker)
			{
				var statsCollector = device.StatisticsCollector;
				byte flags = buffer[2];
				// Flag bit 1 selects session rather than daily statistics, bit 0 is the lock flag,
				// and bits 2 and 3 give the statistics type.
				var session = flags.HasBit(1);
				device.State = session ? DeviceState.SessionStatistics : DeviceState.DailyStatistics;
				device.IsLocked = flags.HasBit(0);

				if (statsCollector != null && statsCollector.IsValid(session))
				{
					int statsType = (flags & 0x0C) >> 2;
					var date = ReadDate(buffer);

					// create new buffer if necessary and return true
					bool isNewEntry = statsCollector.GetOrAdd(date, packetId, statsType);
					// Stored before dispatch so ReadStatsPacket39 can use the device type.
					deviceType = device.Type;
					ReadStatsPacketX(statsCollector.CurrentEntry, buffer, packetId);

					// store current entry if isNewEntry is true
					if (isNewEntry && statsCollector.IsCurrent(packetId, statsType))
					{
						statsCollector.Complete();
						return;
					}

					// for every packet the same
					statsCollector.Progress();
				}
			}
		}

		#region Reading
		protected override void ReadPacket2(DateTime now, Device device, byte[] buffer)
		{
			device.Trials = buffer[7];
			device.SoundVolume = buffer[8];
			// skip threshold and feedback inhibit, because it was removed in version 2
			ReadEmgMode(device, buffer[10]);
		}

		protected override void ReadPacket3(DateTime now, Device device, byte[] buffer)
		{
			device.SetMode((DeviceMode)buffer[7]);
			// sound for stim also removed
			// skip widths
			device.StimWidth = ReadShort(buffer, 8, true);
			device.StimRate = buffer[10];
		}

		protected override void ReadPacket4(DateTime now, Device device, byte[] buffer)
		{
			device.EtsStimTime = TimeSpan.FromSeconds(buffer[7]);
			device.RampUp = ReadRamp(buffer[8]);
			device.RampDown = ReadRamp(buffer[9]);
			// Derived from values of other packets: work 5 s, rest 10 s and 20 trials give 300 s,
			// using whatever WorkTime, RestTime and Trials hold when this packet arrives.
			device.Time = TimeSpan.FromTicks((device.WorkTime + device.RestTime).Ticks * device.Trials);
		}

		protected override void ReadPacket5(DateTime now, Device device, byte[] buffer)
		{
			ReadPhaseAndLockStatus(device, buffer[7]);
			device.Program = buffer[10];
			device.ClinicalMode = ReadClinicalMode(device.Type, device.Program, buffer[8]);
		}

		protected override void ReadPacket6(DateTime now, Device device, byte[] buffer)
		{
			device.Battery = buffer[7] / 255.0;
			device.CurrentPhaseNumber = ReadNo255(buffer[10]);
		}

		protected override void ReadPacket8(DateTime now, Device device, byte[] buffer)
		{
			device.SetMode((DeviceMode)buffer[3]);
			// skip widths
			device.StimRate = buffer[6];
			device.WorkTime = ReadTime(buffer[8]);
			device.RestTime = ReadTime(buffer[9]);
		}

		protected override void ReadPacket9(DateTime now, Device device, byte[] buffer)
		{
			ReadPhaseAndLockStatus(device, buffer[3]);
			device.Program = buffer[6];
			device.ClinicalMode = ReadClinicalMode(device.Type, device.Program, buffer[4]);
			device.Battery = buffer[7] / 255.0;
			device.CurrentPhaseNumber = ReadNo255(buffer[10]);
		}

		protected override void ReadPacket10(DateTime now, Device device, byte[] buffer)
		{
			// skip widths
			device.StimWidth = ReadShort(buffer, 3, true);
			device.EtsStimTime = TimeSpan.FromSeconds(buffer[5]);
			// skip ramp up
			device.Time = TimeSpan.FromMinutes(buffer[8]);
		}

		protected override void ReadPacket11(DateTime now, Device device, byte[] buffer)
		{
			device.ProgramTime = TimeSpan.FromMinutes(buffer[5]);
			device.Stim1 = buffer[6];

			// Only Stim1 changes here; the other three values come from the device's last known
			// state.
			device.InvokeStimReceived(now, device.Stim1, device.Stim2, device.Stim3, device.Stim4);
		}

		protected override void ReadPacket12(DateTime now, Device device, byte[] buffer)
		{
			device.RampUp = ReadRamp(buffer[5]);
			device.RampDown = ReadRamp(buffer[6]);
			// 7 => not used
		}
		#endregion // Reading

		#region Statistics
		protected virtual void ReadStatsPacket30(DailyEntry entry, byte[] buffer)
		{
			entry.Channel1.WorkAverage = 0.1 * ReadShort(buffer, 7, true);
			entry.Channel1.RestAverage = 0.1 * ReadShort(buffer, 9, true);
		}

		protected virtual void ReadStatsPacket31(DailyEntry entry, byte[] buffer)
		{
			entry.Channel1.AverageOnset = 0.1 * ReadShort(buffer, 7, true);
			entry.Channel1.AverageRelease = 0.1 * ReadShort(buffer, 9, true);
		}

		protected virtual void ReadStatsPacket32(DailyEntry entry, byte[] buffer)
		{
			entry.Channel1.WorkAverageDeviation = 0.1 * ReadShort(buffer, 7, true);
			entry.Channel1.RestAverageDeviation = 0.1 * ReadShort(buffer, 9, true);
		}

		protected virtual void ReadStatsPacket33(DailyEntry entry, byte[] buffer)
		{
			// we don't know what these values mean
		}

		protected virtual void ReadStatsPacket34(DailyEntry entry, byte[] buffer)
		{
			// Byte 7 holds minutes and byte 8 seconds.
			entry.EmgTime = new TimeSpan(0, buffer[7], buffer[8]);
			entry.Channel1.ValidOnsets = buffer[9];
			entry.Channel1.ValidReleases = buffer[10];
		}

		protected virtual void ReadStatsPacket35(DailyEntry entry, byte[] buffer)
		{
			entry.EtsTime = new TimeSpan(0, buffer[7], buffer[8]);
			entry.Channel1.Peak = 0.1 * ReadShort(buffer, 9, true);
		}

		protected virtual void ReadStatsPacket36(DailyEntry entry, byte[] buffer)
		{
			entry.Channel1.AverageThreshold = 0.1 * ReadShort(buffer, 7, true);
			entry.AverageScore = ReadShort(buffer, 9, true);
		}

		protected virtual void ReadStatsPacket37(DailyEntry entry, byte[] buffer)
		{
			entry.Stim1 = 0.1 * ReadShort(buffer, 7, true);
			entry.AveragemA1 = ReadShort(buffer, 9, true);
		}

		protected virtual void ReadStatsPacket38(DailyEntry entry, byte[] buffer)
		{
			entry.StimTime = new TimeSpan(0, ReadShort(buffer, 7, true), 0);
			// Unlike packet 34, minutes are at byte 10 and seconds at byte 9.
			entry.EtsStimTime = new TimeSpan(0, buffer[10], buffer[9]);
		}

		protected virtual void ReadStatsPacket39(DailyEntry entry, byte[] buffer)
		{
			entry.Program = buffer[8];
			entry.ClinicalMode = ReadClinicalMode(deviceType, entry.Program, buffer[7]);
			// 9,10 unused
		}
		#endregion Statistics
		#region Util
		/// <summary>
		/// Indexed by BMR program number, with slot 0 Unknown.
		/// </summary>
		static ClinicalMode[] bmrProgramToMode = new ClinicalMode[]
		{
			ClinicalMode.Unknown,
			ClinicalMode.OtherETSCustom,
			ClinicalMode.MyoPlusPAndACustom,
			ClinicalMode.OtherEMGCustom,
			ClinicalMode.OtherSTIMCustom,
			ClinicalMode.OtherSTIMCustom,
			ClinicalMode.OtherSTIMCustom,
			ClinicalMode.OtherSTIMCustom
		};

		protected ClinicalMode ReadClinicalMode(DeviceType deviceType, int program, byte value)
		{
			if (deviceType == DeviceType.BMR)
				return bmrProgramToMode[Math.Min(program, bmrProgramToMode.Length - 1)];

			return (ClinicalMode)value;
		}
		#endregion Util
	}
}
