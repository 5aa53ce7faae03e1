// Stand-in for a therapy unit on a serial port: it encodes the EMG values it is given into the
// status packets the protocols read (id 1: status, channel 1, channel 2) and writes them to the
// port, 16 a second, going round the values until the time is up.
// Usage: UnitStandIn <port> <seconds> <emg1>[:<emg2>] ...   e.g. UnitStandIn /tmp/unit 5 12.5:40 8
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using ObnoTec.Communication;
using ObnoTec.Models;

public static class UnitStandIn
{
    public static byte[] Packet(byte id, params byte[] data)
    {
        int size = data.Length;
        return ProtocolHelper.CreatePacket2(id, data, ref size);
    }

    /// <summary>
    /// A value as the units send it: the sample encoding, high byte plus one.
    /// </summary>
    public static byte[] Emg(double value)
    {
        ushort v = Sample.ConvertValue(value);
        return new[] { (byte)(v & 0xFF), (byte)((v >> 8) + 1) };
    }

    public static byte[] EmgPacket(byte id, double emg1, double emg2, byte status = 0x01, params byte[] rest)
    {
        var data = new List<byte> { status };
        data.AddRange(Emg(emg1));
        data.AddRange(Emg(emg2));
        data.AddRange(rest);
        return Packet(id, data.ToArray());
    }

    public static void Run(string portName, TimeSpan time, (double, double)[] values, CancellationToken token = default)
    {
        using var port = new SerialPort(portName, 9600);
        port.Open();
        var end = DateTime.Now + time;
        for (int i = 0; DateTime.Now < end && !token.IsCancellationRequested; i++)
        {
            var packet = EmgPacket(1, values[i % values.Length].Item1, values[i % values.Length].Item2);
            port.Write(packet, 0, packet.Length);
            Thread.Sleep(1000 / 16);
        }
    }

    public static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("Usage: UnitStandIn <port> <seconds> <emg1>[:<emg2>] ...");
            return 2;
        }
        var values = args.Skip(2).Select(a => a.Split(':'))
            .Select(p => (double.Parse(p[0], CultureInfo.InvariantCulture), p.Length > 1 ? double.Parse(p[1], CultureInfo.InvariantCulture) : 0))
            .ToArray();
        Run(args[0], TimeSpan.FromSeconds(double.Parse(args[1], CultureInfo.InvariantCulture)), values);
        return 0;
    }
}
