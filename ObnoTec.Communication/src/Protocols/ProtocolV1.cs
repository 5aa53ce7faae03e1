/*
 * Reads a byte stream from a connected device, cuts it into packets and copies their fields onto a
 * Device and its statistics entries. ReadPacketAsync fills a 256-byte buffer from the connection
 * and accepts packets at its front in two framings: length-prefixed packets and fixed 12-byte
 * packets. Each accepted packet goes through GoodPacketReceived and ReadOnePacket, which routes it
 * either to status parsing or to statistics parsing by its id byte. The constructor binds the
 * per-id handlers by reflection, so a derived protocol adds ids just by declaring more ReadPacketN
 * or ReadStatsPacketN methods. Rejected bytes are counted, and after enough of them the connection
 * is asked to switch baud rate.
 */
using System;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using ObnoTec.Common;

namespace ObnoTec.Communication.Protocols
{
	public class ProtocolV1 : Protocol
	{
		#region Constants
		#region Valid Values Arrays
		private static readonly TimeSpan timeout = TimeSpan.FromSeconds(1);
		/// <summary>
		/// Index tables: packets carry an index into these lists rather than the stimulation width
		/// or rate itself.
		/// </summary>
		private static readonly ushort[] stimWidths = new ushort[] { 50, 75, 100, 125, 150, 200, 250, 300, 450 };
		private static readonly byte[] stimRates = new byte[] { 2, 10, 20, 30, 40, 50, 60, 70, 80, 100 };
		#endregion Constants

		#region Fields/Variables
		/// <summary>
		/// Serves as the averaging window for ErrorRate and as the count of unparsed bytes that
		/// triggers a baud-rate switch.
		/// </summary>
		private const int errorRateLength = 100;
		#endregion Fields/Variables
		#endregion Constants

		#region Constructors		
		public ProtocolV1()
		{
			// Method names are matched at run time, so a handler's number is its packet id and
			// must be below 256, the size of the dispatch arrays.
			var numberRegex = new Regex(@"^ReadPacket(\d+)$");
			var stat = new Regex(@"^ReadStatsPacket(\d+)$");

			// GetType() gives the runtime type, so methods declared in a derived class such as
			// ProtocolV2 are bound too; protected methods are found there, private base methods
			// are not.
			var methods = GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			foreach (var method in methods)
			{
				var match = numberRegex.Match(method.Name);
				if (match.Success)
				{
					var index = Int32.Parse(match.Groups[1].Value);
					// CreateDelegate throws if a method with a matching name does not have the
					// delegate's exact signature.
					readPacketFunctions[index] = (Action<DateTime, Device, byte[]>)Delegate.CreateDelegate(typeof(Action<DateTime, Device, byte[]>), this, method);
				}
				match = stat.Match(method.Name);
				if (match.Success)
				{
					var index = Int32.Parse(match.Groups[1].Value);
					readStatsFunctions[index] = (Action<DailyEntry, byte[]>)Delegate.CreateDelegate(typeof(Action<DailyEntry, byte[]>), this, method);
				}
			}
		}
		#endregion // Constructors

		#region Protocol Overrides
		public override void Initialize(Device device, IConnection reader)
		{
			lastPacket = DateTime.Now;
		}

		public override async Task ReadPacketAsync(Device device, IConnection reader)
		{
			// The device is asked for its name only until a type-id packet (ReadPacket98) has set
			// DeviceTypeFromPacket.
			if (!device.DeviceTypeFromPacket && DeviceTypeUtility.ShouldRequestId(device.Type))
				await reader.NameAsync().ConfigureAwait(false);
			await reader.PingAsync().ConfigureAwait(false);

			// A full buffer leaves no room to read, so everything before the next possible packet
			// start is dropped first; with no start found the loop reaches i == bufferSize and the
			// whole buffer is discarded as one bad packet.
			if (bufferSize == buffer.Length) // just to be safe, the buffer can't be full at the beggining of the cycle. this might throw an exception later (in this method)
			{
				for (int i = 1; i <= bufferSize; i++) // look for next possible packet start anywhere in the buffer
				{
					if (i == bufferSize || ProtocolHelper.CanBeStartOfPacket(buffer, i, bufferSize))
					{
						BadPacketReceived(device, buffer, i);  // execute bad packet received function, because we know that the next possible start is here
						ShiftBuffer(i); // shift the buffer, so then the next start of packet will be at the beginning of the buffer
						break;
					}
				}
			}

			// read new bytes from the device
			int readBytes = await reader.ReadBytesAsync(buffer, bufferSize, buffer.Length - bufferSize).ConfigureAwait(false);
			// Counts every byte read since the last accepted packet; it is reset to zero when a
			// packet of either framing is parsed.
			badBytes += readBytes;

			bufferSize += readBytes;
			if (readBytes > 0) // only if we actually read something new, try to find the start of packet in the buffer and remove it
			{
				// Each candidate needs at least five bytes from i; setting i to -1 after consuming
				// bytes restarts the scan at the front of the buffer.
				for (int i = 0; i < bufferSize - 4; i++) // don't look for start of packet at the end of the buffer
				{
					/**
					 * first check checksum.
					 * packet can be correct but the start can still fail, let's not waste that good packet by shifting the buffer to look for the new start
					 * since the buffer is still full, track the error packet less, because we already found the next possible start
					 */
					if (ProtocolHelper.CheckParity2(buffer, i, bufferSize - i))
					{
						if (i > 0) // if we are about to throw away some bytes, count them as an error packet
						{
							// Bytes ahead of a valid packet are reported as bad and dropped; the
							// restarted scan then finds the packet at index 0 and parses it.
							BadPacketReceived(device, buffer, i);
							ShiftBuffer(i);  // shift the buffer
						}
						else
						{
							// In this framing byte 1 holds the payload length and the packet takes
							// length + 4 bytes, so with buffer[1] = 8 the event gets 12 bytes.
							var length = buffer[1];
							// The first byte is removed by GoodPacketReceived or by the static
							// shift, neither of which touches bufferSize, so bufferSize-- makes up
							// for it before the remaining length + 3 bytes are shifted out. After
							// that one-byte shift the packet id sits at buffer[1].
							if (CheckDeviceType(device, buffer, 1))
								GoodPacketReceived(device, buffer, 1, length + 4);
							else
								ShiftBuffer(buffer, 1);
							bufferSize--;
							ShiftBuffer(length + 3);
						}
						badBytes = 0;
						i = -1; // reset index to look for start of packet
					}
					// with check sum check what we think we've read
					else if (ProtocolHelper.IsStartOfPacket2(buffer, i, bufferSize - i)) // we found (maybe) the next packet
					{
						// The bytes look like the start of a length-prefixed packet that has not
						// fully arrived yet, so scanning stops and waits for the next read.
						break; // check again, if this is really it after we read the next bytes
					}
					// else check old checksum
					else if (i <= bufferSize - 12 && ProtocolHelper.CheckParity(buffer, i))
					{
						if (i > 0) // if we are about to throw away some bytes, count them as an error packet
						{
							BadPacketReceived(device, buffer, i);
							ShiftBuffer(i);  // shift the buffer
						}
						else
						{
							if (CheckDeviceType(device, buffer, 0))
								GoodPacketReceived(device, buffer, 0, 12);
							ShiftBuffer(12);
						}
						badBytes = 0;
						i = -1; // reset index to look for start of packet
					}
				}
			}

			// More than 100 unparsed bytes make the connection try another baud rate; the counter
			// is cleared only if the switch reports success, so a failed switch is retried on the
			// next cycle.
			bool switched = badBytes > errorRateLength;
			if (switched) // switch baud rate
				switched = await reader.SwitchBaudRateAsync().ConfigureAwait(false);
			if (switched)
				badBytes = 0;
		}

		/// <summary>
		/// Bytes at the start of the buffer did not form a valid packet
		/// </summary>
		/// <param name="device">Device, for which the packet is received</param>
		/// <param name="buffer">Serial port buffer (which is 256 bytes long)</param>
		protected virtual void BadPacketReceived(Device device, byte[] buffer, int length)
		{
			// Reports bytes 0 to length - 1 as a failed packet. The formula moves ErrorRate one
			// hundredth of the way toward 1.
			device.InvokePacketReceived(DateTime.Now, false, buffer, 0, length);
			device.ErrorPackets++;
			device.TotalPackets++;
			device.ErrorRate = (device.ErrorRate * (errorRateLength - 1) + 1) / errorRateLength;
		}

		/// <summary>
		/// SerialPort has received at least the last 12 bytes in the correct fromat
		/// </summary>
		/// <param name="device">Device, for which the packet is received</param>
		/// <param name="buffer">Serial port buffer (which is 256 bytes long)</param>
		/// <param name="shift">Number of bytes, that we have to shift the packet by, before reading the packet</param>
		protected virtual void GoodPacketReceived(Device device, byte[] buffer, int shift, int length)
		{
			// Receiving a valid packet moves a disconnected device into the EMG state.
			if (device.State == DeviceState.NotConnected)
				device.Reset(DeviceState.Emg);

			lastPacket = DateTime.Now;
			// The event sees the raw bytes before the shift, so for length-prefixed packets it
			// still includes the leading byte.
			device.InvokePacketReceived(lastPacket, true, buffer, 0, length);

			if (shift > 0)
				ShiftBuffer(buffer, shift);


			ReadOnePacket(lastPacket, device, buffer);
			device.TotalPackets++;
			// Moves ErrorRate one hundredth of the way toward 0, the counterpart of the update in
			// BadPacketReceived.
			device.ErrorRate = device.ErrorRate * (errorRateLength - 1) / errorRateLength;
		}

		protected virtual void ReadOnePacket(DateTime now, Device device, byte[] buffer)
		{
			byte packetId = buffer[1];

			// Ids 14 to 26 are statistics packets of the older format; every other id is handled
			// as a status packet.
			if (packetId >= 14 && packetId <= 26)
				ReadOldStatisticsPacket(now, device, packetId, buffer);
			else
				ReadStatusPacket(now, device, buffer, packetId);
		}

		protected virtual void ReadStatusPacket(DateTime now, Device device, byte[] buffer, byte packetId)
		{
			// Ids up to 13 carry a status byte at offset 2, and ids up to 7 also carry EMG samples
			// at offsets 3 and 5.
			if (packetId <= 13)
				ReadStatus(device, buffer[2]);

			if (packetId <= 7)
			{
				double emg1 = ReadEmg(buffer, 3);
				double emg2 = device.HasTwoChannels ? ReadEmg(buffer, 5) : 0;
				// The counter runs 1, 2, 0, so Channel1 and Channel2 are updated on every third
				// EMG packet while the EMG event fires on each one.
				if ((emgCounter = (emgCounter + 1) % 3) == 0)
				{
					device.Channel1 = emg1;
					device.Channel2 = emg2;
				}
				device.InvokeEmgReceived(now, emg1, emg2);
			}
			// Dispatch also covers ids above 13, such as 98 and 99; ids without a bound handler
			// are ignored.
			ReadPacketX(now, device, buffer, packetId);
		}

		protected virtual void ReadOldStatisticsPacket(DateTime now, Device device, byte packetId, byte[] buffer)
		{
			lock (dailyLocker)
			{
				var statsCollector = device.StatisticsCollector;
				device.State = DeviceState.SessionStatistics;
				// Stored here because ReadStatsPacket19 and 20 test the device type but only
				// receive the entry.
				deviceType = device.Type;

				if (statsCollector != null && statsCollector.IsValid(false))
				{
					DateTime date = default(DateTime);
					// Packets of this format carry no date, so every entry is keyed by the date
					// part of default(DateTime).
					bool isNewEntry = statsCollector.GetOrAdd(date.Date, packetId);
					ReadStatsPacketX(statsCollector.CurrentEntry, buffer, packetId);
					// Copied after parsing, so while a packet is parsed lastBuffer still holds the
					// previous packet; Read3ByteValue relies on this for values that span two
					// packets.
					Array.Copy(buffer, lastBuffer, lastBuffer.Length);

					// store current entry if isNewEntry is true
					if (isNewEntry && packetId == statsCollector.CurrentEntry.InitialPacket)
					{
						if (statsCollector.CurrentEntry.InitialChannel > 0)
						{
							statsCollector.Complete();
							return;
						}
						else
							statsCollector.CurrentEntry.InitialChannel++;
					}

					// for every packet the same
					statsCollector.Progress();
				}
			}
		}
		#endregion Protocol Overrides

		#region Reading
		protected void ReadPacketX(DateTime now, Device device, byte[] buffer, byte packetId)
		{
			readPacketFunctions[packetId]?.Invoke(now, device, buffer);
		}

		protected void ReadStatsPacketX(DailyEntry entry, byte[] buffer, byte packetId)
		{
			readStatsFunctions[packetId]?.Invoke(entry, buffer);
		}

		/// <summary>
		/// Returns false when the packet reveals a device type that belongs to another protocol
		/// class. The device then gets a fresh instance of that class, and the packet is not parsed
		/// here.
		/// </summary>
		private bool CheckDeviceType(Device device, byte[] buffer, int offset)
		{
			DeviceTypeUtility.CheckDeviceType(device, buffer, offset);
			var type = device.Type;
			var proto = GetProtocolByDeviceType(type);
			// An unknown type keeps the current protocol. The new protocol class needs a
			// parameterless constructor for Activator.CreateInstance.
			if (type != DeviceType.Unknown && GetType() != proto)
			{
				device.Reset(device.State);
				// The type is assigned again after Reset, so the new protocol starts with the
				// detected type.
				device.Type = type;

				// switch to next protocol
				device.SwitchProtocol((Protocol)Activator.CreateInstance(proto));
				return false;
			}
			return true;
		}

		protected virtual void ReadPacket1(DateTime now, Device device, byte[] buffer)
		{
			// Little-endian bytes 7 and 8 give the threshold in tenths.
			device.Threshold1 = ReadShort(buffer, 7, false) * 0.1;
			device.WorkTime = ReadTime(buffer[9]);
			device.RestTime = ReadTime(buffer[10]);
		}

		protected virtual void ReadPacket2(DateTime now, Device device, byte[] buffer)
		{
			device.Trials = buffer[7];
			device.SoundVolume = buffer[8];
			device.Threshold2 = buffer[9];
			ReadEmgMode(device, buffer[10]);
		}

		protected virtual void ReadPacket3(DateTime now, Device device, byte[] buffer)
		{
			device.SetMode((DeviceMode)buffer[7]);
			device.SoundForStim = buffer[8];
			// An index beyond the table leaves the previous value; for example, byte 9 = 2 selects
			// a width of 100.
			if (buffer[9] < stimWidths.Length)
				device.StimWidth = stimWidths[buffer[9]];
			if (buffer[10] < stimRates.Length)
				device.StimRate = stimRates[buffer[10]];
		}

		protected virtual void ReadPacket4(DateTime now, Device device, byte[] buffer)
		{
			device.RampUp = ReadRamp(buffer[7]);
			device.Time = TimeSpan.FromMinutes(buffer[10]);
		}

		protected virtual void ReadPacket5(DateTime now, Device device, byte[] buffer)
		{
			ReadOldPhaseAndLockStatus(device, buffer[7]);
			device.Program = buffer[8];
			device.ElectrodeDischargeTime = buffer[9];
			device.ClinicalMode = ToClinicalMode(device.State);
		}

		protected virtual void ReadPacket6(DateTime now, Device device, byte[] buffer)
		{
			// The high byte is reduced by one before the value is combined; bytes 200 and 1 give
			// 200 / 255.
			device.Battery = ReadShort(buffer, 7, true) / 255.0;
		}

		// this was ReadRemainingCountDown() before 5.1
		protected virtual void ReadPacket7(DateTime now, Device device, byte[] buffer)
		{
			device.SegmentCountdown = buffer[9];
			device.TrialsCountdown = buffer[10];
		}

		protected virtual void ReadPacket8(DateTime now, Device device, byte[] buffer)
		{
			device.SetMode((DeviceMode)buffer[3]);
			device.SoundForStim = buffer[4];
			device.WorkTime = ReadTime(buffer[8]);
			device.RestTime = ReadTime(buffer[9]);
		}

		protected virtual void ReadPacket9(DateTime now, Device device, byte[] buffer)
		{
			ReadOldPhaseAndLockStatus(device, buffer[3]);
			device.Program = buffer[4];
			device.ElectrodeDischargeTime = buffer[5];
			device.Battery = ReadShort(buffer, 7, true) / 255.0;
			device.ClinicalMode = ToClinicalMode(device.State);
		}

		protected virtual void ReadPacket10(DateTime now, Device device, byte[] buffer)
		{
			if (buffer[3] < stimWidths.Length)
				device.StimWidth = stimWidths[buffer[3]];
			if (buffer[4] < stimRates.Length)
				device.StimRate = stimRates[buffer[4]];
			device.RampUp = ReadRamp(buffer[5]);
			device.WorkTime = ReadTime(buffer[6]);
			device.RestTime = ReadTime(buffer[7]);
			device.Time = TimeSpan.FromMinutes(buffer[8]);
		}

		protected virtual void ReadPacket11(DateTime now, Device device, byte[] buffer)
		{
			// The 16-bit counter takes its low byte from offset 5 and its high byte from offset 7,
			// with offset 6 holding a separate value.
			device.TensTimeCounter = (ushort)(buffer[5] | (buffer[7] << 8));
			device.PowerOffCounter = buffer[6];
		}

		protected virtual void ReadPacket12(DateTime now, Device device, byte[] buffer)
		{
			device.Stim1 = buffer[3];
			// A ProComfort device in ETS mode always reports zero for the second stimulation
			// channel.
			device.Stim2 = device.Type == DeviceType.ProComfort && device.Mode == DeviceMode.Ets ? 0 : buffer[9];
			device.InvokeStimReceived(now, device.Stim1, device.Stim2, 0, 0);
		}

		protected virtual void ReadPacket13(DateTime now, Device device, byte[] buffer)
		{
		}

		/// <summary>
		/// Reads a 3-byte little-endian value. At index 0 or 1 the leading bytes come from bytes 9
		/// and 10 of the previous statistics packet; for example, index 0 reads lastBuffer[9],
		/// lastBuffer[10] and buffer[2].
		/// </summary>
		private int Read3ByteValue(byte[] buffer, int index)
		{
			int value = 0;
			int m = 1;
			for (int i = 0; i < 3; i++, m *= 0x100, index++)
				value += m * (index < 2 ? lastBuffer[index + 9] : buffer[index]);
			// A top byte of 0xFF marks a missing value and yields 0.
			return (value & 0xFF0000) == 0xFF0000 ? 0 : value;
		}

		protected virtual void ReadStatsPacket14(DailyEntry entry, byte[] buffer)
		{
			// The total time is totalTime repetitions of one on-plus-off cycle; on = 5, off = 5
			// and total = 30 give 300 seconds.
			int secondsOn = buffer[2];
			int secondsOff = buffer[3];
			int totalTime = buffer[4];
			TimeSpan time = TimeSpan.FromSeconds(totalTime * (secondsOn + secondsOff));
			// Two codes map to each time bucket: 10 or 0 for EMG, 50 or 1 for stimulation, 100 or
			// 2 for ETS. Any other code sets nothing.
			switch (buffer[8])
			{
				case 10:
				case 0x0:
					entry.EmgTime = time;
					break;
				case 50:
				case 0x1:
					entry.StimTime = time;
					break;
				case 100:
				case 0x2:
					entry.EtsTime = time;
					break;
			}
		}

		protected virtual void ReadStatsPacket15(DailyEntry entry, byte[] buffer)
		{
			entry.Channel1.ValidOnsets = ReadNo255(buffer[2]);
			entry.Channel1.ValidReleases = ReadNo255(buffer[3]);
		}

		protected virtual void ReadStatsPacket16(DailyEntry entry, byte[] buffer)
		{
			entry.Stim1 = buffer[9];
			entry.Stim2 = buffer[10];
		}

		protected virtual void ReadStatsPacket17(DailyEntry entry, byte[] buffer)
		{
			// Clamped to at least 1 and kept in fields because packets 18 to 20 divide by them, so
			// packet 17 has to come before those packets.
			workSecCounter = Math.Max(1, (int)ReadShort(buffer, 2, false));
			restSecCounter = Math.Max(1, (int)ReadShort(buffer, 4, false));

			// Integer division happens before the scaling, so 12345 over 10 seconds gives 1234 *
			// 0.1.
			entry.Channel1.WorkAverage = Read3ByteValue(buffer, 6) / workSecCounter * 0.1;
		}

		protected virtual void ReadStatsPacket18(DailyEntry entry, byte[] buffer)
		{
			// Offset 0 combines bytes 9 and 10 of packet 17 with byte 2 of this packet.
			entry.Channel2.WorkAverage = Read3ByteValue(buffer, 0) / workSecCounter * 0.1;
			entry.Channel1.RestAverage = Read3ByteValue(buffer, 3) / restSecCounter * 0.1;
			entry.Channel2.RestAverage = Read3ByteValue(buffer, 6) / restSecCounter * 0.1;
		}

		protected virtual void ReadStatsPacket19(DailyEntry entry, byte[] buffer)
		{
			// Deviations divide by four times the work or rest seconds; Nano devices get -1
			// instead.
			entry.Channel1.WorkAverageDeviation = deviceType != DeviceType.Nano ? (Read3ByteValue(buffer, 6) / (workSecCounter * 4)) * 0.1 : -1;
		}

		protected virtual void ReadStatsPacket20(DailyEntry entry, byte[] buffer)
		{
			if (deviceType != DeviceType.Nano)
			{
				entry.Channel2.WorkAverageDeviation = Read3ByteValue(buffer, 0) / (workSecCounter * 4) * 0.1;
				entry.Channel1.RestAverageDeviation = Read3ByteValue(buffer, 3) / (restSecCounter * 4) * 0.1;
				entry.Channel2.RestAverageDeviation = Read3ByteValue(buffer, 6) / (restSecCounter * 4) * 0.1;
			}
			else
			{
				entry.Channel2.WorkAverageDeviation = -1;
				entry.Channel1.RestAverageDeviation = -1;
				entry.Channel2.RestAverageDeviation = -1;
			}
			entry.Channel1.Peak = ReadShort(buffer, 9, false) * 0.1;
		}

		protected virtual void ReadStatsPacket21(DailyEntry entry, byte[] buffer)
		{
			entry.Channel2.Peak = ReadShort(buffer, 2, false) * 0.1;
			// Supplies the low byte of a value whose high byte is added by ReadStatsPacket26.
			WrkSec_Lk = buffer[10];
		}

		protected virtual void ReadStatsPacket22(DailyEntry entry, byte[] buffer)
		{
			// Uses the counts that ReadStatsPacket15 stored in the same entry; with zero counts
			// the averages are left as they were, and otherwise they are at least 0.1.
			int numberOfOnsets = entry.Channel1.ValidOnsets;
			int numberOfReleases = entry.Channel1.ValidReleases;
			if (numberOfOnsets > 0)
				entry.Channel1.AverageOnset = Math.Max(0.1, ReadShort(buffer, 7, false) / numberOfOnsets * 0.1);
			if (numberOfReleases > 0)
				entry.Channel1.AverageRelease = Math.Max(0.1, ReadShort(buffer, 9, false) / numberOfReleases * 0.1);
		}

		// potential packet for ProComfort TENS/EMS not used
		protected virtual void ReadStatsPacket23(DailyEntry entry, byte[] buffer)
		{
			double channel1 = Read3ByteValue(buffer, 2) * 0.1;
			double channel2 = Read3ByteValue(buffer, 5) * 0.1;
			double total = Read3ByteValue(buffer, 8) * 0.1;
		}

		// same as packet 23
		protected virtual void ReadStatsPacket24(DailyEntry entry, byte[] buffer)
		{
			double channel1 = Read3ByteValue(buffer, 2) * 0.1;
			double channel2 = Read3ByteValue(buffer, 5) * 0.1;
			double total = Read3ByteValue(buffer, 8) * 0.1;
		}

		protected virtual void ReadStatsPacket25(DailyEntry entry, byte[] buffer)
		{
			double minDuration = ReadShort(buffer, 2, false) * 0.1;
			double maxDuration = ReadShort(buffer, 4, false) * 0.1;
			double minInterval = ReadShort(buffer, 6, false) * 0.1;
			double maxInterval = ReadShort(buffer, 8, false) * 0.1;
		}

		protected virtual void ReadStatsPacket26(DailyEntry entry, byte[] buffer)
		{
			WrkSec_Lk += buffer[2] * 0x100;
			ushort lock_ct = ReadShort(buffer, 3, false);
			int locks = Read3ByteValue(buffer, 5);
			int forces = Read3ByteValue(buffer, 8);
		}

		protected virtual void ReadPacket98(DateTime now, Device device, byte[] buffer)
		{
			var id = ReadStringPacket(buffer);
			var type = DeviceTypeUtility.DeviceIdToType(id);
			if (type != DeviceType.Unknown)
			{
				device.Type = type;
				// Setting DeviceTypeFromPacket stops ReadPacketAsync from asking the device for
				// its name.
				device.DeviceTypeFromPacket = true;
				device.TypeId = id;
			}
		}

		protected virtual void ReadPacket99(DateTime now, Device device, byte[] buffer)
		{
			device.InvokeDebug(ReadStringPacket(buffer));
		}

		protected virtual void ReadStatus(Device device, byte status)
		{
			// Bit 0 is started, bit 1 is rest, bit 2 is stimulation, and a clear bit 3 means
			// paused; status 0b0101 gives started, work, stimulation, paused.
			device.IsStarted = status.HasBit(0);
			device.WorkRest = status.HasBit(1) ? WorkRest.Rest : WorkRest.Work;
			device.EmgStim = status.HasBit(2) ? EmgStim.Stim : EmgStim.Emg;
			device.IsPaused = !status.HasBit(3);
		}

		protected virtual void ReadEmgMode(Device device, byte emg)
		{
			device.Filter2 = emg.HasBit(0) ? WideNarrow.Narrow : WideNarrow.Wide;
			device.Filter1 = emg.HasBit(1) ? WideNarrow.Narrow : WideNarrow.Wide;
			device.Channel2State = emg.HasBit(2) ? OnOff.On : OnOff.Off;
			device.ThresholdRatio = emg.HasBit(3) ? ThresholdRatio.Two : ThresholdRatio.One;
			device.ThresholdType = emg.HasBit(4) ? AutoManual.Auto : AutoManual.Manual; // true = auto
			device.FeedbackInhibit = emg.HasBit(5) ? OnOff.On : OnOff.Off; // true = on
			// Bits 6 and 7 give the biofeedback sound mode; for example, 0xC0 gives mode 3.
			device.BiofeedbackSound = (SoundMode)((emg & 192) >> 6);
		}

		protected static void ReadPhaseType(Device device, byte type)
		{
			// A value of 255 leaves the current phase type unchanged.
			if (type != 255)
				device.CurrentPhaseType = (CurrentPhaseType)type;
		}

		/// <summary>
		/// States other than EMG, stimulation and ETS map to Unknown.
		/// </summary>
		protected static ClinicalMode ToClinicalMode(DeviceState state)
		{
			switch (state)
			{
				case DeviceState.Emg:
					return ClinicalMode.OtherEMGCustom;
				case DeviceState.Stim:
					return ClinicalMode.OtherSTIMCustom;
				case DeviceState.Ets:
					return ClinicalMode.OtherETSCustom;
			}
			return ClinicalMode.Unknown;
		}

		protected void ReadPhaseAndLockStatus(Device device, byte flags)
		{
			// A set bit in positions 0 to 3 marks that channel as EMG, and a clear bit marks it as
			// stimulation.
			device.Channel1Status = flags.HasBit(0) ? EmgStim.Emg : EmgStim.Stim;
			device.Channel2Status = flags.HasBit(1) ? EmgStim.Emg : EmgStim.Stim;
			device.Channel3Status = flags.HasBit(2) ? EmgStim.Emg : EmgStim.Stim;
			device.Channel4Status = flags.HasBit(3) ? EmgStim.Emg : EmgStim.Stim;

			// Bits 4 and 5 plus one give the state; flags 0x20 give (DeviceState)3. While
			// stateCounter is positive, each packet only decrements it and the state is left
			// unchanged.
			DeviceState state = (DeviceState)(1 + ((flags & 0x30) >> 4));
			if (state != DeviceState.NotConnected)
			{
				if (stateCounter > 0)
					stateCounter--;
				else
					device.State = state;
			}

			device.IsLocked = flags.HasBit(6);
			device.AlternatingSynchronous = flags.HasBit(7) ? AlternatingSynchronous.Alternating : AlternatingSynchronous.Synchronous;
		}

		private static void ReadOldPhaseAndLockStatus(Device device, byte flags)  // byte 7 for EMG, byte 3 for stim
		{
			device.IsLockedEmg = flags.HasBit(2);
			device.IsChannel2OnStim = flags.HasBit(3);
			device.AlternatingSynchronous = flags.HasBit(4) ? AlternatingSynchronous.Alternating : AlternatingSynchronous.Synchronous;
			device.IsLockedStim = flags.HasBit(6);
			device.IsLockedStimProg = flags.HasBit(7);
		}

		protected static DateTime ReadDate(byte[] buffer, int offset = 3)
		{
			try
			{
				// An impossible date, such as month 13 or day 0, makes the constructor throw, and
				// default(DateTime) is returned.
				int year = 2000 + buffer[offset];
				byte month = buffer[offset + 1];
				byte day = buffer[offset + 2];
				return new DateTime(year, month, day);
			}
			catch
			{
				return default(DateTime);
			}
		}

		protected static TimeSpan ReadTime(byte b)
		{
			// 0xFF reads as zero, 110 as half a second, and any other value as whole seconds.
			return b == 0xFF ? default(TimeSpan) :
				(b == 110 ? TimeSpan.FromSeconds(0.5) : TimeSpan.FromSeconds(b));
		}

		protected static double ReadRamp(byte b)
		{
			return ReadNo255(b) * 0.1;
		}

		protected static byte ReadNo255(byte b)
		{
			// 255 marks a missing value and reads as 0.
			return (byte)((b == 255) ? 0 : b);
		}

		protected static ushort ReadShort(byte[] buffer, int offset, bool plusOne)
		{
			int a = buffer[offset];
			// Little-endian with an optional decrement of the high byte, wrapped through the byte
			// cast; bytes 0x10 and 0x03 with plusOne give 0x0210 = 528, and a high byte of 0 wraps
			// to 255.
			int b = buffer[offset + 1] - (plusOne ? 1 : 0);

			return (ushort)(a | (((byte)b) << 8));
		}

		protected static ushort ReadShort(byte[] buffer, int offset)
		{
			// Without a flag, the high-byte decrement is applied.
			return ReadShort(buffer, offset, true);
		}

		protected static uint ReadLong(byte[] buffer, int offset)
		{
			int a = buffer[offset];
			int b = buffer[offset + 1];
			int c = buffer[offset + 2];
			int d = buffer[offset + 3];

			// Four bytes combine little-endian with no decrement.
			return (uint)(a | (((byte)b) << 8) | (((byte)c) << 16) | (((byte)d) << 24));
		}

		protected static double ReadEmg(byte[] buffer, int offset)
		{
			ushort value = ReadShort(buffer, offset, true);
			// Bit 15 selects hundredths from the lower 15 bits, otherwise tenths: raw bytes 0x64
			// and 0x81 give 0x8064, which is 1.0, while 0x64 and 0x01 give 0x0064, which is 10.0.
			return ((value & 0x8000) == 0x8000 ? ((value & 0x7FFF) * 0.01) : (value * 0.1));
		}

		protected static string ReadStringPacket(byte[] buffer)
		{
			// Byte 2 holds the text length and the ASCII text starts at byte 3.
			return Encoding.ASCII.GetString(buffer, 3, buffer[2]);
		}

		protected static string ReadString(byte[] buffer, int offset)
		{
			int i = 0;
			// Stops at the first zero byte or at the end of the buffer.
			while (offset + i < buffer.Length && buffer[offset + i] != 0)
				i++;
			return Encoding.ASCII.GetString(buffer, offset, i);
		}

		private void ShiftBuffer(int amount)
		{
			ShiftBuffer(buffer, amount);
			// Keeps bufferSize in step with the moved bytes; the static overload alone does not
			// change it.
			bufferSize -= amount;
		}

		private static void ShiftBuffer(byte[] buffer, int amount)
		{
			// Moves bytes left by amount; the last amount slots keep their old contents.
			var length = buffer.Length - amount;
			for (int i = 0; i < length; i++)
				buffer[i] = buffer[i + amount];
		}
		#endregion Reading
		#region Fields/Variables
		protected byte[] buffer = new byte[256];
		private Action<DateTime, Device, byte[]>[] readPacketFunctions = new Action<DateTime, Device, byte[]>[256];
		private Action<DailyEntry, byte[]>[] readStatsFunctions = new Action<DailyEntry, byte[]>[256];
		protected DateTime lastPacket;
		protected DeviceType deviceType;

		private DateTime lastPing = DateTime.Now;
		private int emgCounter = 0;

		/// <summary>
		/// Number of valid bytes at the front of buffer.
		/// </summary>
		private int bufferSize = 0;
		private int badBytes = 0;

		#region Statistics
		/// <summary>
		/// Holds the first 12 bytes of the previous old-format statistics packet, read by
		/// Read3ByteValue.
		/// </summary>
		private byte[] lastBuffer = new byte[12];
		private int workSecCounter = 1;
		private int restSecCounter = 1;
		private double WrkSec_Lk = 0;
		#endregion


		/// <summary>
		/// Number of packets for which ReadPhaseAndLockStatus skips updating the device state.
		/// </summary>
		protected int stateCounter = 0;
		#endregion Fields/Variables
	}
}
