// Example: uses the data and device parts as the application does.
// Usage: dotnet run --project example -- <folder> [<serial port>]
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ObnoTec;
using ObnoTec.Communication;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Repositories;

var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "obnotec-example");
DirectoryUtil.EnsureDirectory(folder);
var file = Path.Combine(folder, DatabaseHelper.DatabaseFileName);
if (!File.Exists(file))
    Database.CreateNewDatabase(file, DatabaseHelper.DatabasePassword, false);

using (Database.Instance = DatabaseHelper.TryOpenDatabaseWithFallback(file, Console.WriteLine))
{
    DatabaseHelper.CheckDatabaseVersion(Database.Instance);
    var patients = new PatientRepository();
    var patient = new Patient { PatientId = patients.GetNextPatientId().ToString(), FirstName = "Ann", Surname = "Example", Sex = Sex.Female };
    patients.Add(patient);

    // Twenty seconds of EMG at 10 samples a second: 2 s work, 2 s rest, a line sample at each change
    var emg = Enumerable.Range(0, 200).Select(i => new Sample(i * 0.1, i % 40 < 20 ? 40 + i % 7 : 5 + i % 3,
        (i % 40 < 20 ? SampleType.Work : SampleType.Rest) | (i % 20 == 0 ? SampleType.Line : SampleType.None))).ToArray();
    var sessions = new SessionRepository();
    var session = new WorkRestSession
    {
        PatientId = patient.Id, Number = sessions.GetNextSessionNumber(patient.Id), Date = DateTime.Now,
        TotalTime = TimeSpan.FromSeconds(20), Graph = new Graph { Channel1Emg = emg },
    };
    sessions.Add(session);

    foreach (var s in sessions.GetAllForPatient(patient.Id))
    {
        var graph = new GraphRepository().GetById(s.GraphId);
        var stats = StatisticsCalculator.Calculate(graph.Channel1Emg);
        Console.WriteLine($"{patients.GetById(s.PatientId).FirstName}: session {s.Number}, {graph.Channel1Emg.Length} samples, " +
            $"peak {stats.Peak:0.0} uV, average {stats.Average:0.0} uV, median {stats.Median:0.0} uV, " +
            $"work average {stats.WorkAverage:0.0} uV, rest average {stats.RestAverage:0.0} uV");
    }
}

// With a serial port: stream from the unit on it for three seconds
if (args.Length > 1)
{
    var manager = new DeviceManager(null);
    manager.Device.EmgReceived += (time, emg1, emg2) => Console.WriteLine($"{time:HH:mm:ss.fff} EMG {emg1:0.00} uV, {emg2:0.00} uV");
    manager.Start();
    manager.ConnectToDevice(new ComportDevice(args[1], false));
    Thread.Sleep(3000);
    Console.WriteLine($"{manager.Device.Name}: {manager.Device.TotalPackets} packets, {manager.Device.ErrorPackets} bad");
    manager.Stop();
}
