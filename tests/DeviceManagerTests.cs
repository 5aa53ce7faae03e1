/*
 * Runs DeviceManager against a pair of raw pseudo-terminals that socat links: UnitStandIn writes
 * packets into the Unit end, while the manager opens the Host end as a ComportDevice. xUnit builds
 * a new instance for each test, so each test gets its own temporary folder, socat process and
 * manager. Data arrives on other threads, so the tests collect events under locks or with
 * Interlocked and poll with SpinWait under timeouts. Dispose stops the manager, kills and awaits
 * socat, and then deletes the folder with its links.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObnoTec;
using ObnoTec.Communication;
using Xunit;

// A unit stand-in writes packets into one end of a pty pair made with socat; the manager reads the other
public sealed class DeviceManagerTests : IDisposable
{
    /// <summary>
    /// A new Guid in the name keeps the links of repeated or parallel runs apart.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "obnotec-pty-" + Guid.NewGuid().ToString("N"));
    readonly Process socat;
    readonly DeviceManager manager = new DeviceManager(null);
    string Unit => Path.Combine(folder, "unit");
    string Host => Path.Combine(folder, "host");

    public DeviceManagerTests()
    {
        Directory.CreateDirectory(folder);
        // Both sides are raw with echo off, so bytes pass through unchanged, and link= makes the
        // Unit and Host paths point at the two ptys.
        socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Unit} pty,raw,echo=0,link={Host}") { UseShellExecute = false });
        // socat creates the links after it starts, so this waits up to 5 s for both; if they never
        // appear the constructor fails.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Unit) && File.Exists(Host), 5000));
    }

    public void Dispose()
    {
        manager.Stop();
        socat.Kill();
        socat.WaitForExit();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Runs UnitStandIn.Run on the thread pool for the given seconds with the given value pairs;
    /// the token lets a test end it sooner.
    /// </summary>
    Task Feed(double seconds, CancellationToken token = default, params (double, double)[] values) =>
        Task.Run(() => UnitStandIn.Run(Unit, TimeSpan.FromSeconds(seconds), values, token));

    [Fact]
    public async Task StreamsFromASerialUnitAndStops()
    {
        var emg = new List<(double, double)>();
        // The handler can run on another thread, so the list is only touched under its lock.
        manager.Device.EmgReceived += (t, a, b) => { lock (emg) emg.Add((a, b)); };
        var changed = new List<string>();
        using var watcher = new DeviceWatcher(manager);
        watcher.DevicePropertyChanged += e => { lock (changed) changed.Add(e.PropertyName); };

        // The unit starts writing before the manager starts and connects, and keeps going for 4 s,
        // long enough to outlast the disconnect check below.
        var feeding = Feed(4, default, (12.5, 40), (8, 3.25));
        manager.Start();
        var port = new ComportDevice(Host, false);
        manager.ConnectToDevice(port);
        // More than 20 events makes it likely that both value pairs have been seen.
        Assert.True(SpinWait.SpinUntil(() => { lock (emg) return emg.Count > 20; }, 5000));
        Assert.True(manager.IsConnected);
        Assert.Equal(Host, manager.PortName);
        Assert.Same(port, manager.ConnectedDevice);
        Assert.True(port.IsConnected);
        Assert.True(manager.Device.IsConnected);
        // Distinct and sorting by the first channel ignore repetition and order, so only the two
        // exact pairs are checked.
        lock (emg) Assert.Equal(new[] { (8.0, 3.25), (12.5, 40.0) }, emg.Distinct().OrderBy(v => v.Item1));
        lock (changed) Assert.Contains("Channel1", changed);

        // ConnectedDevice is cleared at once, but IsConnected may drop later, hence the wait that
        // follows.
        manager.DisconnectFromDevice();
        Assert.Null(manager.ConnectedDevice);
        Assert.True(SpinWait.SpinUntil(() => !manager.IsConnected, 5000));
        int count;
        lock (emg) count = emg.Count;
        // The unit is still writing, so an unchanged count after 500 ms shows the port is no
        // longer read.
        Thread.Sleep(500);
        lock (emg) Assert.Equal(count, emg.Count);   // nothing read after the disconnect

        manager.Stop();
        Assert.False(manager.IsRunning);
        // Awaiting the feed task surfaces any exception thrown while writing.
        await feeding;
    }

    [Fact]
    public void StopAndStartAgainOnThisRuntime()
    {
        // With USB serial devices enabled, the manager checks for a driver in the background,
        // which IsDriverChecked reports.
        manager.UsbSerialDevicesEnabled = true;
        manager.Start();
        Assert.True(SpinWait.SpinUntil(() => manager.IsDriverChecked, 5000));
        Assert.Null(manager.DriverVersion);         // no stick driver here
        Assert.Empty(ComportUtility.GetDevices());
        manager.Stop();
        // The manager must be able to start again on the same instance after Stop.
        manager.Start();
        Assert.True(manager.IsRunning);
        // Gives the restarted manager time to look for a stick before its absence is checked.
        Thread.Sleep(1500);
        Assert.False(manager.HasUsbStick);
        Assert.Equal(DeviceState.NoUsbStick, manager.Device.State);

        // a second start still connects
        var emg = 0;
        manager.Device.EmgReceived += (t, a, b) => Interlocked.Increment(ref emg);
        using var cts = new CancellationTokenSource();
        // The feed could run for 10 s but is cancelled once enough data has arrived; Wait then
        // rethrows any failure.
        var feeding = Feed(10, cts.Token, (20, 20));
        manager.ConnectToDevice(new ComportDevice(Host, false));
        Assert.True(SpinWait.SpinUntil(() => emg > 5, 5000));
        cts.Cancel();
        feeding.Wait();
        manager.UsbSerialDevicesEnabled = false;
        Assert.False(manager.UsbSerialDevicesEnabled);
    }

    [Fact]
    public void MouseSimulatorStreamsAtItsRate()
    {
        var times = new List<DateTime>();
        manager.Device.EmgReceived += (t, a, b) => { lock (times) times.Add(t); };
        manager.Start();
        // The asserts below expect the two fractions scaled by 400 as channel values: 0.25 gives
        // 100 and 0.5 gives 200.
        manager.ConnectToDevice(new MouseDevice(() => 0.25, () => 0.5, default, 40));
        Assert.True(SpinWait.SpinUntil(() => { lock (times) return times.Count >= 21; }, 5000));
        Assert.Equal(DeviceType.Mouse, manager.Device.Type);
        Assert.Equal((100.0, 200.0), (manager.Device.Channel1, manager.Device.Channel2));
        lock (times)
        {
            // Sorted gaps between consecutive timestamps; with 21 times there are 20 gaps and
            // index 10 is the median, which ignores scheduling outliers; 40 a second is 25 ms.
            var gaps = times.Zip(times.Skip(1), (a, b) => (b - a).TotalMilliseconds).OrderBy(g => g).ToList();
            Assert.InRange(gaps[gaps.Count / 2], 20, 35);    // 40 a second, not the default 16
        }
    }

    [Fact]
    public void BluetoothAbsentLeavesTheSerialLinkAlone()
    {
        manager.UseBluetooth = true;      // no radio on this machine
        manager.Start();
        var emg = 0;
        manager.Device.EmgReceived += (t, a, b) => Interlocked.Increment(ref emg);
        using var cts = new CancellationTokenSource();
        // Serial data must still flow with Bluetooth enabled but unavailable; the timeout below is
        // slightly longer than elsewhere.
        var feeding = Feed(10, cts.Token, (30, 30));
        manager.ConnectToDevice(new ComportDevice(Host, false));
        Assert.True(SpinWait.SpinUntil(() => emg > 20, 6000));
        Assert.False(manager.HasBluetooth);
        Assert.Empty(manager.BluetoothDevices);
        cts.Cancel();
        feeding.Wait();
    }

    [Fact]
    public void MissingPortAndNoiseDoNotCrashOrDeliver()
    {
        manager.Start();
        // This path inside the temporary folder is never created.
        manager.ConnectToDevice(new ComportDevice(Path.Combine(folder, "none"), false));
        Thread.Sleep(1500);
        Assert.False(manager.IsConnected);
        Assert.True(manager.IsPortInUse);    // on Linux a missing port is refused as access denied

        // a unit whose packets fail their parity check: counted, not delivered
        var emg = 0;
        manager.Device.EmgReceived += (t, a, b) => Interlocked.Increment(ref emg);
        // A valid packet, with the bits of its last byte flipped by the XOR so its check fails.
        var bad = UnitStandIn.EmgPacket(1, 10, 10);
        bad[^1] ^= 0x55;
        manager.ConnectToDevice(new ComportDevice(Host, false));
        // The Unit end is opened directly so the same raw bytes can be written repeatedly.
        using (var unit = new System.IO.Ports.SerialPort(Unit))
        {
            unit.Open();
            // The bad packet is rewritten every 20 ms until the device has counted more than five
            // error packets.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                unit.Write(bad, 0, bad.Length);
                Thread.Sleep(20);
                return manager.Device.ErrorPackets > 5;
            }, 5000));
        }
        Assert.Equal(0, emg);
        // Connecting to a real port clears the in-use flag left by the failed attempt.
        Assert.False(manager.IsPortInUse);
    }
}
