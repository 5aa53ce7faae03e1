/*
 * Drives each device protocol by writing packets to a temporary file as hex text and reading them
 * back through the file-playback connection, then checks the Device properties and events that
 * result. Packets are built three ways: by the shared framing helpers, in the 12-byte old format
 * with a sum parity, and by marshalling the packet structs byte for byte. Play attaches the
 * connection, switches and initializes the protocol, then calls ReadPacketAsync a fixed number of
 * times. Because playback loops, the V1 and V3 downloads rely on their first packet coming round
 * again. Download callbacks are registered on the device before Play runs. The rest checks name
 * formatting, mode lookups and Bluetooth name parsing without playback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ObnoTec;
using ObnoTec.Communication;
using ObnoTec.Communication.Devices;
using ObnoTec.Communication.Protocols;
using ObnoTec.Models;
using Xunit;

public class CommunicationTests
{
    static byte[] Packet(byte id, params byte[] data) => UnitStandIn.Packet(id, data);

    static byte[] EmgPacket(byte id, double emg1, double emg2, byte status = 0x01, params byte[] rest) => UnitStandIn.EmgPacket(id, emg1, emg2, status, rest);

    /// <summary>
    /// Marshals the struct into a pinned buffer. Byte 1 becomes the packet id and everything from
    /// byte 2 on becomes its data, so byte 0 of the struct is not sent. The handle is freed in
    /// finally so the buffer never stays pinned.
    /// </summary>
    internal static byte[] StructPacket<T>(T packet) where T : struct
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { Marshal.StructureToPtr(packet, handle.AddrOfPinnedObject(), false); }
        finally { handle.Free(); }
        return Packet(bytes[1], bytes.Skip(2).ToArray());
    }

    // Plays the packets in a loop through the file-playback device, as a unit repeats its data
    static async Task<Device> Play(Device device, Protocol protocol, int reads, params byte[][] packets)
    {
        var file = Path.GetTempFileName();
        // Each byte becomes two upper-case hex digits, separated by single spaces, with the
        // packets simply run together.
        File.WriteAllText(file, string.Join(" ", packets.SelectMany(p => p).Select(b => b.ToString("X2"))));
        try
        {
            // The protocol is initialized against the connection it will read from, and only then
            // are packets read, reads times.
            device.Connection = new FileDevice(file).Connect();
            device.SwitchProtocol(protocol);
            device.Protocol.Initialize(device, device.Connection);
            for (int i = 0; i < reads; i++)
                await device.Protocol.ReadPacketAsync(device, device.Connection);
            return device;
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task ProtocolV4DecodesEmgSettingsAndCountsBadPackets()
    {
        var device = new Device();
        var emg = new List<(double, double)>();
        device.EmgReceived += (t, a, b) => emg.Add((a, b));
        // Flipping every bit of the last byte makes this packet invalid, so its EMG pair (1, 1)
        // must never reach the event.
        var corrupt = EmgPacket(3, 1, 1);
        corrupt[^1] ^= 0xFF;
        await Play(device, new ProtocolV4(), 2,
            EmgPacket(2, 12.34, 250.5, 0x01, 9, 0x53, 23, 0x04),       // trials 9, BravoPlusPro, volume 3, version 2.3, channel 2 on
            EmgPacket(1, 5.5, 40, 0x03, 0xC8, 0x00, 5, 10),           // threshold 20.0, work 5 s, rest 10 s
            corrupt);
        Assert.Equal(DeviceType.BravoPlusPro, device.Type);
        Assert.IsType<ProtocolV4>(device.Protocol);
        Assert.Equal((9, 3, "2.3"), (device.Trials, device.SoundVolume, device.FirmwareVersion));
        Assert.Equal(OnOff.On, device.Channel2State);
        Assert.Equal(20.0, device.Threshold1, 6);
        Assert.Equal((TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)), (device.WorkTime, device.RestTime));
        Assert.True(device.IsStarted);
        Assert.Contains((12.34, 250.5), emg);
        Assert.Contains((5.5, 40.0), emg);
        Assert.DoesNotContain((1.0, 1.0), emg);
        // ErrorPackets counts the corrupt packet, while TotalPackets counts the good ones too, so
        // it must stay larger.
        Assert.True(device.ErrorPackets > 0);
        Assert.True(device.TotalPackets > device.ErrorPackets);
    }

    // Old format: 0x00, id, status, 8 data bytes, sum parity
    static byte[] Old(byte id, params byte[] data)
    {
        // Byte 0 stays 0, the caller's bytes fill from byte 2, and the parity is taken over the
        // whole buffer while byte 11 is still zero, then stored there. At most ten data bytes fit,
        // and a tenth would be overwritten by the parity.
        var p = new byte[12];
        p[1] = id;
        data.CopyTo(p, 2);
        p[11] = ProtocolHelper.GetParity(p, 0);
        return p;
    }

    [Fact]
    public async Task OldStatisticsPacketSwitchesToProtocolV1AndOldPacketsDecode()
    {
        // Playback starts on ProtocolV4, but old-format packet 14 makes the device switch to
        // ProtocolV1 and take the type ETSClassic.
        var device = await Play(new Device(), new ProtocolV4(), 2, Old(14, 0x80, 2, 3, 10), Old(12, 0x80, 7, 0, 0, 0, 0, 0, 9));
        Assert.Equal(DeviceType.ETSClassic, device.Type);
        Assert.IsType<ProtocolV1>(device.Protocol);
        // Each device type maps to one protocol class: MyoPlusPro to V4, Bravo to V2 and Coach to
        // V3.
        Assert.Equal(typeof(ProtocolV4), Protocol.GetProtocolByDeviceType(DeviceType.MyoPlusPro));
        Assert.Equal(typeof(ProtocolV2), Protocol.GetProtocolByDeviceType(DeviceType.Bravo));
        Assert.Equal(typeof(ProtocolV3), Protocol.GetProtocolByDeviceType(DeviceType.Coach));
        // Old(14) with no data still counts as a possible packet start at offset 0 of a 12-byte
        // buffer.
        Assert.True(ProtocolHelper.CanBeStartOfPacket(Old(14), 0, 12));     // 0x00 followed by a length
    }

    [Fact]
    public async Task EtsClassicReportHoldsTheEntryOfItsUndatedFrames()
    {
        // ProtocolV1: frames 14-26 carry no date, so they fill one entry; the download ends when the
        // first frame comes round the third time. A frame with a wrong sum is dropped.
        var device = new Device { Type = DeviceType.ETSClassic };
        Dictionary<DateTime, DailyEntry> report = null;
        device.DownloadReport(r => report = r, p => { });
        // garbled copies frame 20 and changes byte 10 after the parity was computed, so its sum no
        // longer matches and the frame must be dropped. Channel1.Peak therefore stays 98.7.
        var garbled = Old(20, 0, 0, 0, 0, 0, 0, 0, 0xDB, 0x03);
        garbled[10] = 0x07;                            // peak 201.1 under the sum of 98.7
        await Play(device, new ProtocolV1(), 3,
            Old(14, 3, 3, 10),                          // EMG: 10 x (3 s work + 3 s rest)
            Old(16, 0, 0, 0, 0, 0, 0, 0, 30, 45),       // stim 30/45
            Old(17, 10, 0, 1, 0, 0xC4, 0x09),           // 2500 over 10 work seconds
            Old(20, 0, 0, 0, 0, 0, 0, 0, 0xDB, 0x03),   // channel 1 peak 98.7
            Old(21, 0xC8, 0x01),                        // channel 2 peak 45.6
            Old(14, 3, 3, 10), garbled);
        var entry = Assert.Single(report).Value;
        Assert.Equal((TimeSpan.FromSeconds(60), 30.0, 45.0), (entry.EmgTime, entry.Stim1, entry.Stim2));
        Assert.Equal(25, entry.Channel1.WorkAverage, 6);
        Assert.Equal((98.7, 45.6), (Math.Round(entry.Channel1.Peak, 6), Math.Round(entry.Channel2.Peak, 6)));
    }

    /// <summary>
    /// Builds one daily-report struct dated midnight UTC on the given March day, in Unix seconds.
    /// emg_time 600 is read back as ten minutes, and only channel 1 is filled.
    /// </summary>
    static Packet131 Day(int day, float workAverage)
    {
        return new Packet131
        {
            type = 131, status = Packet131.Status.DailyReport, totaldays = 2,
            date = (int)new DateTimeOffset(2026, 3, day, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds(),
            clin_mode = (byte)ClinicalMode.MyoPlusSports, program = 3, session_count = 2, emg_time = 600,
            channel1 = new Packet131.Channel { emg_work_avg = workAverage, valid_onsets = 4 },
        };
    }

    [Fact]
    public async Task DailyReportDownloadDeliversEveryDayOnce()
    {
        var device = new Device { Type = DeviceType.MyoPlusPro };
        Dictionary<DateTime, DailyEntry> report = null;
        int reports = 0;
        var progress = new List<int>();
        // The callbacks must be attached before playback so the protocol has somewhere to deliver.
        // Progress values are collected in order.
        device.DownloadReport(r => { report = r; reports++; }, progress.Add);
        // With playback looping, day 1 can come round again, yet the report callback must fire
        // exactly once, with each date once.
        await Play(device, new ProtocolV4(), 3, StructPacket(Day(1, 12.5f)), StructPacket(Day(2, 30f)));

        Assert.Equal(1, reports);
        Assert.Equal(new[] { new DateTime(2026, 3, 1), new DateTime(2026, 3, 2) }, report.Keys.OrderBy(d => d));
        var first = report[new DateTime(2026, 3, 1)];
        Assert.Equal((12.5, 4, 2, TimeSpan.FromMinutes(10)), (first.Channel1.WorkAverage, first.Channel1.ValidOnsets, first.Sessions, first.EmgTime));
        // ModeName is derived from clin_mode, where MyoPlusSports gives "Sports".
        Assert.Equal("Sports", first.ModeName);
        Assert.Contains(2, progress);
        Assert.Equal(DeviceState.ReportStatistics, device.State);
    }

    [Fact]
    public async Task SessionDownloadDeliversEachEntryAndCancelStopsIt()
    {
        var device = new Device { Type = DeviceType.MyoPlusPro };
        var entries = new List<DailyEntry>();
        // DownloadSession delivers each day as its own entry, in playback order.
        device.DownloadSession(entries.Add);
        await Play(device, new ProtocolV4(), 3, StructPacket(Day(1, 1)), StructPacket(Day(2, 2)));
        Assert.Equal(new[] { 1.0, 2.0 }, entries.Select(e => e.Channel1.WorkAverage));

        var cancelled = new Device { Type = DeviceType.MyoPlusPro };
        bool called = false;
        // Disposing the handle that DownloadReport returns, before any packet is read, cancels the
        // download so neither callback ever runs.
        cancelled.DownloadReport(r => called = true, p => called = true).Dispose();
        await Play(cancelled, new ProtocolV4(), 3, StructPacket(Day(1, 1)), StructPacket(Day(2, 2)));
        Assert.False(called);
    }

    [Fact]
    public async Task OlderStatisticsPacketsFillTheReport()
    {
        // ProtocolV3: packet 30 opens a day, 31-39 fill it; the report ends when the first day returns
        // data bytes go to buffer[2..10]; 0x02 in buffer[2] says the packet has statistics
        byte[] Stats(byte id, params byte[] data) => Packet(id, new byte[] { 0x02 }.Concat(data).ToArray());
        var device = new Device { Type = DeviceType.Coach };
        Dictionary<DateTime, DailyEntry> report = null;
        device.DownloadReport(r => report = r, p => { });
        await Play(device, new ProtocolV3(), 3,
            Stats(30, 26, 3, 1, 0, (byte)ClinicalMode.MyoPlusRehab, 2, 7, 6),     // 2026-03-01
            Stats(32, 0, 0x2C, 0x02, 0, 0, 0x90, 0x02),                           // work 30.0, peak 40.0
            Stats(30, 26, 3, 2, 0, (byte)ClinicalMode.MyoPlusRehab, 1, 3, 3));
        // Packet 32 adds to the day opened by the packet 30 before it, so its work average and
        // peak land on March 1 only.
        Assert.Equal(2, report.Count);
        var day1 = report[new DateTime(2026, 3, 1)];
        // Onsets 7, releases 6 and program 2 are taken straight from the day packet's data bytes.
        Assert.Equal((7, 6, 2), (day1.Channel1.ValidOnsets, day1.Channel1.ValidReleases, day1.Program));
        Assert.Equal((30.0, 40.0), (day1.Channel1.WorkAverage, day1.Channel1.Peak));
        Assert.Equal(DeviceState.DailyReport, device.State);
    }

    [Fact]
    public async Task ReportFromAUnitWithNoStoredDaysCompletesEmpty()
    {
        var device = new Device { Type = DeviceType.Coach };
        Dictionary<DateTime, DailyEntry> report = null;
        device.DownloadReport(r => report = r, p => { });
        await Play(device, new ProtocolV3(), 2, Packet(30, 0x00, 26, 3, 1, 0, 5, 2, 7, 6));   // no statistics bit: no data
        // The callback still fires, with an empty dictionary, not null.
        Assert.Empty(report);
    }

    [Fact]
    public async Task SessionPacketsRaiseTheRalveTroAndDeNovoEvents()
    {
        // Each handler formats its arguments into one string, so index, total, names, score and
        // date are checked together.
        var device = new Device { Type = DeviceType.DeNovoPro };
        var seen = new List<string>();
        device.OnRalveTroSession += (i, n, clinic, patient, session) => seen.Add($"R{i}/{n} {clinic} {patient.Name} {session.statistics.ets_score}");
        device.OnDeNovoSession += (i, n, patient, session) => seen.Add($"D{i}/{n} {patient.Name} {session.SessionTimestamp:yyyy-MM-dd}");
        var ralveTro = new Packet190v1 { type = 190, version = 1, index = 1, total = 3, clinicName = "Clinic", patient = new Packet190v1.PatientData { data = new Packet191v1.PatientData { name = "Ann" } } };
        ralveTro.session.statistics.ets_score = 77;
        var deNovo = new Packet191v1 { type = 191, version = 1, index = 2, total = 3, patient = new Packet191v1.PatientData { name = "Bob" } };
        // The timestamp is Unix seconds for midnight UTC and must print back as 2026-05-04.
        deNovo.session.sessionTimestamp = (int)new DateTimeOffset(2026, 5, 4, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        await Play(device, new ProtocolV4(), 2, StructPacket(ralveTro), StructPacket(deNovo));
        Assert.Contains("R1/3 Clinic Ann 77", seen);
        Assert.Contains("D2/3 Bob 2026-05-04", seen);
        Assert.Equal(DeviceState.Sessions, device.State);
    }

    [Fact]
    public void ModeProgramAndSettingNames()
    {
        // ModeName joins the mode and the program as "Sports - P3", and ShortModeName gives
        // "SPOR".
        var device = new Device { ClinicalMode = ClinicalMode.MyoPlusSports, Program = 3 };
        Assert.Equal("Sports - P3", device.ModeName);
        Assert.Equal("SPOR", device.ShortModeName);
        // For SineBravo, program 2 is a custom program named "EMG Custom - PC2". A program with no
        // known name gives "Unknown".
        Assert.Equal("EMG Custom - PC2", DeviceHelper.GetProgramName(ClinicalMode.SineBravo, 2));
        Assert.Equal("EMG-U - P01", DeviceHelper.GetProgramName(ClinicalMode.SineBravo, 4));      // first preset after the cut-off 3
        Assert.Equal("Unknown", DeviceHelper.GetModeName(ClinicalMode.SineBravo, 99));
        // GetTypeOfMode falls back to Emg when no preset is known for that mode and program.
        Assert.Equal(EmgEtsStim.Ets, DeviceHelper.GetTypeOfMode(ClinicalMode.MyoPlusETSCustom, 1));
        Assert.Equal(EmgEtsStim.Emg, DeviceHelper.GetTypeOfMode(ClinicalMode.MyoPlusSports, 1));   // no preset known

        device.StimRate = 50;
        device.StimRateMin = 2;
        device.StimRateMax = 80;
        device.StimWidth = 300;
        // Rate shows the single rate by default. With StimMod it shows the range, maximum first,
        // as "80 - 2".
        Assert.Equal(("50", "300"), (device.Rate, device.Width));
        device.CurrentPhaseType = CurrentPhaseType.StimMod;
        Assert.Equal("80 - 2", device.Rate);
        device.CurrentPhaseType = CurrentPhaseType.StimConNEts;
        // StimConNEts gives no StimType.
        Assert.Equal(ObnoTec.Communication.StimType.None, device.StimType);

        // SettingValueString formats by setting: SoundMode 2 reads "Below ( 2 )", while WorkTime
        // shows the bare number.
        device.Setting = SettingType.SoundMode;
        device.SettingValue = 2;
        Assert.Equal("Below ( 2 )", device.SettingValueString);
        device.Setting = SettingType.WorkTime;
        Assert.Equal("2", device.SettingValueString);
    }

    [Fact]
    public void BluetoothNamesGiveTypeVersionAndId()
    {
        // The classic name is split into type, version and id. "MyoPro" shows as "MyoPlus1Pro",
        // the id is upper-cased, and GetName rebuilds the full name from those parts.
        var classic = new BluetoothClassicDevice("MyoPro_v2.1-ab12", 0x001122334455);
        Assert.Equal(("MyoPlus1Pro", "2.1", "AB12"), (classic.Name, classic.Version, classic.VmlId));
        Assert.Equal(DeviceType.MyoPlusPro, classic.DeviceType);
        Assert.Equal("MyoPlus1Pro_v2.1-AB12", classic.GetName());
        Assert.Equal(DeviceKind.Bluetooth, classic.Kind);

        // "RalveTro-x9" has no version part, so Version is null and "X9" is the id. A name with no
        // known prefix gives UNDEFINED.
        var le = new BluetoothLEDevice("RalveTro-x9", 0x001122334466, default);
        Assert.Equal((DeviceType.RalveTro, "X9", null), (le.DeviceType, le.VmlId, le.Version));
        Assert.Equal(DeviceType.UNDEFINED, new BluetoothLEDevice("Speaker", 1, default).DeviceType);
        foreach (var type in new[] { le.DeviceType, DeviceType.Dnv4Pro })   // the alias DeNovoPro keeps the icon
            Assert.Single(ObnoTec.Common.Reflection.AttributeHelper.GetAttributesFromEnumValue<ObnoTec.Common.Attributes.ShowBluetoothIconAttribute>(type));
        // The display name comes from the device type, here "DeNovo4 Pro".
        Assert.Equal("DeNovo4 Pro", DeviceTypeUtility.GetDeviceName(DeviceType.Dnv4Pro));
    }
}
