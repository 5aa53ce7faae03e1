/*
 * Runs the data layer against real SQLite files in a temporary folder per fact: creating and
 * opening databases, SQLCipher encryption and migration, version upgrade and integrity checks,
 * every repository, merging, backup and restore, the statistics calculators, and the binary sample
 * and packet formats. Repositories reach the database through the static Database.Instance, and
 * TryOpenDatabaseWithFallback takes its password from the static
 * SecureConfigurationManager.DatabasePassword. For that reason parallel runs are turned off, and
 * Dispose resets both statics and empties the pools of both SQLite libraries before deleting the
 * folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ObnoTec;
using ObnoTec.Helpers;
using ObnoTec.Helpers.DatabaseEncryptionAnalyzer;
using ObnoTec.Models;
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;
using ObnoTec.Repositories;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DataTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each fact, so each fact gets its own GUID-named folder and no
    /// two share files.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "obnotec-" + Guid.NewGuid());

    public DataTests() => Directory.CreateDirectory(folder);

    /// <summary>
    /// The shared database is disposed and cleared and the password forgotten, then both pools are
    /// emptied so no pooled connection keeps a file open. A folder that is still locked is left
    /// behind instead of failing the run.
    /// </summary>
    public void Dispose()
    {
        Database.Instance?.Dispose();
        Database.Instance = null;
        SecureConfigurationManager.DatabasePassword = null;
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        System.Data.SQLite.SQLiteConnection.ClearAllPools();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Creates the file in the test folder, unencrypted when password is null, and returns its
    /// path.
    /// </summary>
    string NewDatabase(string name = DatabaseHelperFile, string password = null)
    {
        var file = Path.Combine(folder, name);
        Database.CreateNewDatabase(file, password, false);
        return file;
    }

    const string DatabaseHelperFile = "Database.db";

    /// <summary>
    /// One sample every 0.1 s, in blocks of 20: work at 40, then rest at 5, repeating. Line is
    /// added to the first sample of each block, so i = 0 and i = 40 are Work|Line at 40, and i = 20
    /// is Rest|Line at 5.
    /// </summary>
    static Sample[] WorkRest(int count) => Enumerable.Range(0, count).Select(i => new Sample(i * 0.1, i % 40 < 20 ? 40 : 5,
        (i % 40 < 20 ? SampleType.Work : SampleType.Rest) | (i % 20 == 0 ? SampleType.Line : SampleType.None))).ToArray();

    [Fact]
    public void CreateOpenAndReadBackAPatientSession()
    {
        var file = NewDatabase();
        // The opened database becomes the one every repository below uses.
        Database.Instance = DatabaseHelper.TryOpenDatabaseWithFallback(file);
        Assert.Equal(Database.Version, Database.Instance.GetDatabaseVersion());
        // A new database comes seeded: the condition "Incontinence" exists and the default patient
        // is Bob.
        Assert.Contains(new ConditionRepository().GetAll(), c => c.Name == "Incontinence");
        Assert.Equal("Bob", new PatientRepository().GetDefaultPatient().FirstName);

        var patient = new Patient { PatientId = "7", FirstName = "Ann" };
        new PatientRepository().Add(patient);
        var sessions = new SessionRepository();
        // The graph is stored apart from the session. The session read back carries a GraphId, and
        // GraphRepository returns the same 200 samples for it.
        var session = new WorkRestSession { PatientId = patient.Id, Number = sessions.GetNextSessionNumber(patient.Id), Graph = new Graph { Channel1Emg = WorkRest(200) } };
        sessions.Add(session);
        var read = (WorkRestSession)sessions.GetAllForPatient(patient.Id).Single();
        var graph = new GraphRepository().GetById(read.GraphId);
        Assert.Equal(session.Graph.Channel1Emg, graph.Channel1Emg);

        // 200 samples are five work blocks at 40 and five rest blocks at 5, so the averages come
        // out exactly 40 and 5.
        read.Channel1.NewCalculateStatistics(graph.Channel1Emg);
        Assert.Equal(40, read.Channel1.WorkAverage, 3);
        Assert.Equal(5, read.Channel1.RestAverage, 3);
    }

    [Fact]
    public void PasswordDatabaseIsEncryptedAndOpensOnlyWithItsPassword()
    {
        SecureConfigurationManager.DatabasePassword = "secret";
        var file = NewDatabase(password: "secret");
        // An unencrypted SQLite file starts with this header text. Its absence in the first 16
        // bytes shows the file is encrypted.
        Assert.DoesNotContain("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(file).Take(16).ToArray()));
        // Without a password, the analyzer can only tell that a SQLCipher password is needed.
        var info = DatabaseEncryptionAnalyzer.AnalyzeDatabase(file);
        Assert.Equal(DatabaseStatus.RequiresSQLCipherPassword, info.Status);

        using (var db = DatabaseHelper.TryOpenDatabaseWithFallback(file))
        {
            Assert.True(db.UseModernConnection);
            Assert.Equal(EncryptionType.SQLCipher, db.EncryptionType);
            Database.Instance = db;
            new ReferrerRepository().Add(new Referrer { Name = "Dr A" });
            Assert.Equal("Dr A", new ReferrerRepository().GetAll().Single().Name);
            // Instance is cleared before the using block disposes db, so cleanup does not dispose
            // it a second time.
            Database.Instance = null;
        }
        // The wrong password is rejected after two attempts, and the exception marks it as a
        // password error.
        SecureConfigurationManager.DatabasePassword = "wrong";
        var e = Assert.Throws<DatabaseKeyMismatchException>(() => DatabaseHelper.TryOpenDatabaseWithFallback(file));
        Assert.Equal(2, e.AttemptCount);
        Assert.True(e.IsPasswordError);
    }

    [Fact]
    public void PasswordDatabaseKeepsWhatItsFirstRunWrote()
    {
        SecureConfigurationManager.DatabasePassword = "secret";
        var file = NewDatabase(password: "secret");
        using (Database.Instance = DatabaseHelper.TryOpenDatabaseWithFallback(file))
            new PatientRepository().Add(new Patient { PatientId = "9", FirstName = "Zed" });
        // Emptying the pool makes the second open use a new connection, so the patient must come
        // from what the first run wrote to the file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Database.Instance = DatabaseHelper.TryOpenDatabaseWithFallback(file);
        Assert.Contains(new PatientRepository().GetAll(), p => p.FirstName == "Zed");
    }

    [Fact]
    public void PasswordDatabaseUpgradesWithItsData()
    {
        SecureConfigurationManager.DatabasePassword = "secret";
        using var db = DatabaseHelper.TryOpenDatabaseWithFallback(NewDatabase(password: "secret"));
        db.Insert(new User { Login = "ann", Password = "x", Name = "Ann" });
        // Marking the file as 5.0.119 makes CheckDatabaseVersion upgrade it to the current
        // version, and the user row inserted before must survive.
        db.SetDatabaseVersion("5.0.119");
        DatabaseHelper.CheckDatabaseVersion(db);
        Assert.Equal(Database.Version, db.GetDatabaseVersion());
        Assert.Equal("Ann", db.QueryAll<User>().Single().Name);
    }

    /// <summary>
    /// The Key and ColumnName attributes map Number to the column Badge_Id. The lookup and the
    /// delete below must work through that column name.
    /// </summary>
    public class Badge
    {
        [System.ComponentModel.DataAnnotations.Key, ObnoTec.Data.ColumnName("Badge_Id")] public long Number { get; set; }
        public string Name { get; set; }
    }

    [Fact]
    public void PasswordDatabaseFindsAndDeletesByAKeyColumnName()
    {
        using var db = new Database(NewDatabase(password: "secret"), "secret");
        db.CreateTable(typeof(Badge));
        var badge = new Badge { Name = "a" };
        db.Insert(badge);
        Assert.Equal(("a", badge.Number), (db.QueryById<Badge>(badge.Number)?.Name, db.QueryAll<Badge>().Single().Number));
        db.Delete(badge);
        Assert.Empty(db.QueryAll<Badge>());
    }

    [Fact]
    public void SQLCipher4FileOpensWithItsPassword()
    {
        var file = Path.Combine(folder, "cipher4.db");
        // The file is written by a raw connection with SQLCipher settings in its URI, not by
        // Database, so the analyzer and Database must open a file they did not create.
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source=file:{file}?cipher=sqlcipher&legacy=4;Password=pw4"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE t (x text); INSERT INTO t VALUES ('sqlcipher')";
            command.ExecuteNonQuery();
        }
        var info = DatabaseEncryptionAnalyzer.AnalyzeDatabase(file, "pw4");
        Assert.True(info.PasswordVerified);
        Assert.Equal(EncryptionType.SQLCipher, info.EncryptionType);
        using var db = new Database(file, "pw4");
        Assert.Equal("sqlcipher", db.QueryValue<string>("SELECT x FROM t"));
    }

    [Fact]
    public void UpgradeFromAnOldVersionAndIntegrityCheck()
    {
        using var db = new Database(NewDatabase());
        db.SetDatabaseVersion("5.0.119");
        // From 5.0.119 the upgrade must reach the current version and pass the integrity check.
        DatabaseHelper.CheckDatabaseVersion(db);
        Assert.Equal(Database.Version, db.GetDatabaseVersion());
        db.CheckDatabaseIntegrity();
        // Dropping one expected table is enough to make the integrity check throw.
        db.Execute("DROP TABLE referrers");
        Assert.Throws<ApplicationException>(() => db.CheckDatabaseIntegrity());
    }

    [Fact]
    public void RepositoriesStoreEveryKind()
    {
        Database.Instance = new Database(NewDatabase());
        var users = new UserRepository();
        var user = new User { Login = "ann", Password = "x", Name = "Ann" };
        users.Add(user);
        // The login lookup ignores surrounding spaces and case, so " ANN " finds "ann".
        Assert.Equal(user.Id, users.GetByLogin(" ANN ").Id);
        users.Remove(user.Id);  // soft delete
        // After removal the user is hidden from GetAll, GetByLogin and HasAny, but
        // GetAllWithDeleted still returns it.
        Assert.Empty(users.GetAll());
        Assert.Null(users.GetByLogin("ann"));
        Assert.Single(users.GetAllWithDeleted());
        Assert.False(users.HasAny());

        var patients = new PatientRepository();
        var p = new Patient { PatientId = patients.GetNextPatientId().ToString(), FirstName = "P" };
        patients.Add(p);
        Assert.True(patients.PatientIdExists(p.PatientId, 0));
        patients.SetDefaultPatient(p);
        Assert.Equal(p.Id, patients.GetDefaultPatient().Id);

        var sessions = new SessionRepository();
        var conditions = new ConditionRepository();
        var condition = conditions.GetAll().First();
        // One session of each kind. Each gets the next number, a date that many minutes after
        // midnight, a graph with one marker and one indicator, and an attachment tagged with its
        // session type.
        Session[] all =
        {
            new OpenDisplaySession(), new EtsSession(), new TemplatesSession(), new WorkRestSession(),
            new DeviceSession(), new SimplexSession(), new RalveTroSession(),
        };
        foreach (var s in all)
        {
            s.PatientId = p.Id;
            s.ConditionId = condition.Id;
            s.Number = sessions.GetNextSessionNumber(p.Id);
            s.Date = DateTime.Today.AddMinutes(s.Number);
            s.Graph = new Graph { Channel1Emg = WorkRest(10), Markers = new[] { new GraphMarker { Type = GraphMarkerType.Marker, Comments = "m" } },
                Indicators = new[] { new GraphIndicator { Value = 1, Comments = "i" } } };
            sessions.Add(s);
            Database.Instance.Insert(new Attachment { SessionId = s.Id, SessionType = Database.GetSessionType(s), Name = "a", Contents = new byte[] { 1, 2 } });
        }
        var back = sessions.GetAllForPatient(p.Id).ToList();
        // Sessions come back as their own subclasses, in the order they were added.
        Assert.Equal(all.Select(s => s.GetType()), back.Select(s => s.GetType()));
        Assert.All(back, s => Assert.Equal("a", s.Attachments.Single().Name));
        // Seven sessions were numbered, so the next free number is eight.
        Assert.Equal(7, sessions.GetNextSessionNumber(p.Id) - 1);
        Assert.Equal(condition.Id, sessions.GetDefaultConditionId(p.Id));
        Assert.True(conditions.HasSessions(condition));
        var attachments = new AttachmentRepository();
        // all[6] is the RalveTroSession, and its attachment bytes are read back through
        // AttachmentRepository.
        Assert.Equal(new byte[] { 1, 2 }, attachments.GetContents(attachments.GetAllForSession(all[6]).Single()));
        var graph = new GraphRepository().GetById(all[0].GraphId);
        Assert.Equal("m", graph.Markers.Single().Comments);
        Assert.Null(new GraphMarker().ToString());      // a marker without comments
        Assert.Equal("i", graph.Indicators.Single().Comments);
        // Every graph has the marker comment "m", and GetCommonComments still yields it only once.
        Assert.Equal(new[] { "m" }, new GraphMarkerRepository().GetCommonComments(GraphMarkerType.Marker));

        var reports = new DeviceReportRepository();
        // The report holds all[4], the DeviceSession. Removing that session later keeps it
        // reachable through the report.
        var report = new DeviceReport { PatientId = p.Id, Number = reports.GetNextReportNumber(p), Sessions = new[] { (DeviceSession)all[4] } };
        reports.Add(report);
        Assert.True(reports.IsSessionInUse((DeviceSession)all[4]));
        sessions.Remove(all[4]);  // kept for the report, detached from the patient
        Assert.Single(reports.GetSessions(report));
        var progress = new ProgressReportRepository();
        progress.Add(new ProgressReport { PatientId = p.Id, Number = progress.GetNextReportNumber(p), Sessions = new[] { (WorkRestSession)all[3] } });
        Assert.Single(progress.GetAllForPatient(p));
        // Removing the open-display session as well leaves five of the seven, and its attachment
        // goes with it.
        sessions.Remove(all[0]);
        Assert.Equal(5, sessions.GetAllForPatient(p.Id).Count());
        Assert.Empty(attachments.GetAllForSession(all[0]));
        sessions.RemoveAllForPatient(p.Id);
        Assert.Empty(sessions.GetAllForPatient(p.Id));

        var other = conditions.GetAll().Last();
        // The first condition is removed with the last one given as its replacement, and it can no
        // longer be found by id.
        conditions.RemoveWithReplace(condition, other);
        Assert.Null(conditions.GetById(condition.Id));
        new PainTypeRepository().Remove(new PainTypeRepository().GetAll().First().Id);
        // Ten pain types remain after removing one, so eleven are seeded.
        Assert.Equal(10, new PainTypeRepository().GetAll().Count());

        new TemplateRepository().Add(new Template { Name = "T", AuthorId = user.Id, Channel1 = WorkRest(5) });
        Assert.True(new TemplateRepository().NameExists("T"));
        Assert.Equal(5, new TemplateRepository().GetByName("T").Channel1.Length);
        new PeriodRepository().Add(new Period { Name = "P", AuthorId = user.Id, Samples = WorkRest(3) });
        Assert.Equal("Ann", new PeriodRepository().GetAllWithAuthors().Single().Author.Name);

        var options = new OptionRepository();
        options.Save(new Option { Key = "k", Value = "1" });
        // SaveAll updates the existing key "k" to "2" rather than adding a second "k".
        options.SaveAll(new[] { new Option { Key = "k", Value = "2" }, new Option { Key = "j", Value = "3" } });
        Assert.Equal("2", options.GetAll().Single(o => o.Key == "k").Value);

        var home = new HomeReportEntryRepository();
        home.InsertAll(new[] { new HomeReportEntry { PatientId = p.Id, Date = DateTime.Today } });
        // A second InsertAll with the same patient and date adds no duplicate entry.
        home.InsertAll(new[] { new HomeReportEntry { PatientId = p.Id, Date = DateTime.Today } });
        Assert.Single(home.GetAllForPatient(p.Id));

        var games = new GameSessionRepository();
        games.Add(new GameSession { PatientId = p.Id, Number = games.GetNextSessionNumber(p.Id), Game = "g" });
        // One game session is recorded, so the next number is 2.
        Assert.Equal(2, games.GetNextSessionNumber(p.Id));
        new GameStorageRepository().Add(new GameStorage { PatientId = p.Id, Game = "g", Storage = "s" });
        Assert.Equal("s", new GameStorageRepository().GetByGameAndPatient("g", p.Id).Storage);

        var placements = new ElectrodePlacementRepository();
        // The placement stored for session 9 with type 1 is found through an EtsSession whose Id
        // is 9.
        placements.Add(new ElectrodePlacement { SessionId = 9, SessionType = 1, Plus1X = 4 });
        Assert.Equal(4, placements.GetForSession(new EtsSession { Id = 9 }).Plus1X);

        new SavedDeviceRepository().Add(new SavedDevice { Address = 0xAABBCCDDEEFF, Name = "d" });
        Assert.Equal("d", new SavedDeviceRepository().GetByAddress(0xAABBCCDDEEFF).Name);
    }

    [Fact]
    public void MergeCopiesEverySessionKindWithItsAttachments()
    {
        // dst outlives src, which is disposed at the end of its block right after the merge.
        using var dst = new Database(NewDatabase("dst.db"));
        using (var src = new Database(NewDatabase("src.db")))
        {
            // src is the shared instance only while it is filled. It is cleared before
            // MergeDatabase, which is given both databases directly.
            Database.Instance = src;
            var p = new PatientRepository().GetDefaultPatient();
            foreach (var s in new Session[] { new SimplexSession(), new RalveTroSession(), new WorkRestSession() })
            {
                s.PatientId = p.Id;
                s.Graph = new Graph { Channel1Emg = WorkRest(4) };
                new SessionRepository().Add(s);
                // Each attachment is named after its session's class, so after the merge each
                // session can be matched with its own attachment.
                src.Insert(new Attachment { SessionId = s.Id, SessionType = Database.GetSessionType(s), Name = s.GetType().Name });
            }
            Database.Instance = null;
            DatabaseHelper.MergeDatabase(dst, src);
        }
        Database.Instance = dst;
        var patient = new PatientRepository().GetDefaultPatient();
        var merged = new SessionRepository().GetAllForPatient(patient.Id).ToList();
        Assert.Equal(3, merged.Count);
        Assert.All(merged, s => Assert.Equal(s.GetType().Name, s.Attachments.Single().Name));
        // Number was never set on the source sessions, yet the merged copies hold 0, 1 and 2.
        Assert.Equal(new[] { 0, 1, 2 }, merged.Select(s => s.Number).OrderBy(n => n));   // renumbered apart
    }

    [Fact]
    public void BackupAndRestoreTheDataFolder()
    {
        // The data folder holds a nested Export file and a new database. It is deleted and
        // recreated empty after the backup, so the restore alone must bring both back.
        var data = Path.Combine(folder, "data");
        Directory.CreateDirectory(Path.Combine(data, "Export", "sub"));
        File.WriteAllText(Path.Combine(data, "Export", "sub", "r.csv"), "x");
        Database.CreateNewDatabase(Path.Combine(data, DatabaseHelper.DatabaseFileName), null, false);
        var zip = Path.Combine(folder, "b.zip");
        BackupHelper.Backup(zip, data);
        Directory.Delete(data, true);
        Directory.CreateDirectory(data);
        BackupHelper.Restore(zip, data);
        Assert.Equal("x", File.ReadAllText(Path.Combine(data, "Export", "sub", "r.csv")));
        using (var db = new Database(Path.Combine(data, DatabaseHelper.DatabaseFileName)))
            Assert.Equal(Database.Version, db.GetDatabaseVersion());

        // An entry whose name climbs out with "../" must make Restore throw
        // InvalidOperationException.
        var bad = Path.Combine(folder, "bad.zip");
        using (var a = ZipFile.Open(bad, ZipArchiveMode.Create))
            using (var w = new StreamWriter(a.CreateEntry("../evil.txt").Open())) w.Write("x");
        Assert.Throws<InvalidOperationException>(() => BackupHelper.Restore(bad, data));
    }

    [Fact]
    public void AnalyzeEncryptAndMigrateAPlainDatabase()
    {
        var plain = NewDatabase();
        // The analyzer tells apart a plain file, a missing path and 100 zero bytes.
        Assert.Equal(DatabaseStatus.AccessibleNoPassword, DatabaseEncryptionAnalyzer.AnalyzeDatabase(plain).Status);
        Assert.Equal(DatabaseStatus.FileNotFound, DatabaseEncryptionAnalyzer.AnalyzeDatabase(plain + ".none").Status);
        File.WriteAllBytes(plain + ".junk", new byte[100]);
        Assert.Equal(DatabaseStatus.Corrupted, DatabaseEncryptionAnalyzer.AnalyzeDatabase(plain + ".junk").Status);

        using (var source = new Database(plain))
            source.Execute("CREATE TABLE extra (\"first name\" text); INSERT INTO extra VALUES ('Ann'); CREATE INDEX extra_name ON extra (\"first name\")");
        var secure = Path.Combine(folder, "secure.db");
        // EncryptDatabase writes an encrypted copy at secure, and the plain file is used again
        // further down.
        SQLCipherEncryptionHelper.EncryptDatabase(plain, secure, "pw");
        Assert.True(SQLCipherEncryptionHelper.VerifyEncryptedDatabase(secure, "pw"));
        using (var encrypted = new Database(secure, "pw"))
            Assert.Equal(("Ann", 1L), (encrypted.QueryValue<string>("SELECT \"first name\" FROM extra"), encrypted.QueryValue<long>("SELECT COUNT(*) FROM sqlite_master WHERE name='extra_name'")));
        // A wrong password fails verification.
        Assert.False(SQLCipherEncryptionHelper.VerifyEncryptedDatabase(secure, "other"));
        using (var legacy = new System.Data.SQLite.SQLiteConnection($"Data Source={plain}"))
        {
            legacy.Open();
            // On this unencrypted file, DecryptDatabaseFile still reports success and writes a
            // copy beside it, whose path is given by Path.ChangeExtension.
            Assert.True(LegacySQLiteEncryptionHelper.DecryptDatabaseFile(legacy));
        }
        using (var copy = new Database(Path.ChangeExtension(plain, ".decrypted.db")))
            Assert.Equal("Ann", copy.QueryValue<string>("SELECT \"first name\" FROM extra"));

        // Migrate returns the new password, and the migrated file then opens with it on the modern
        // connection at the current version. A null new password is refused.
        Assert.Equal("pw2", DatabaseMigrator.Migrate(plain, null, "pw2"));
        using var db = new Database(plain, "pw2");
        Assert.True(db.UseModernConnection);
        Assert.Equal(Database.Version, db.GetDatabaseVersion());
        Assert.Throws<ArgumentNullException>(() => DatabaseMigrator.Migrate(plain, null, null));
    }

    [Fact]
    public void StatisticsAreaOverAWindowInterpolatesBothEnds()
    {
        // Samples at t = 0, 0.5, 1, 1.5 and 2 follow 10 + 20t. The window 0.75–1.75 s starts and
        // ends between samples, where interpolation gives 25 and 45, and the area over that one
        // second is (25 + 45) / 2 = 35.
        var samples = Enumerable.Range(0, 5).Select(i => new Sample(i * 0.5, 10 + 10 * i)).ToArray();   // 10 + 20 t
        Assert.Equal(35, StatisticsCalculator.Calculate(samples, 0.75, 1.75).Power, 6);
    }

    [Fact]
    public void StatisticsSkipFlaggedSamplesAndTheSecondAfterAChange()
    {
        // WorkRest(80) is 40 work samples at 40 and 40 rest samples at 5, 1800 in total. Sample
        // 15, a work sample, is replaced by a flagged 1000.
        var samples = WorkRest(80).ToList();
        samples[15] = new Sample(samples[15].Time, 1000, SampleType.Work | SampleType.Flagged);
        var s = StatisticsCalculator.Calculate(samples);
        Assert.Equal(40, s.Peak);               // the flagged sample is left out
        // Without that sample, the sum is 1800 − 40 = 1760 over 79 samples.
        Assert.Equal(1760.0 / 79, s.Average, 6); // of the average's count too
        Assert.Equal(40, s.WorkAverage, 6);
        Assert.Equal(5, s.RestAverage, 6);
        Assert.Equal(5, s.RestPeak);
        // A window after the last sample gives Peak 0, and an empty array gives Average 0.
        Assert.Equal(0, StatisticsCalculator.Calculate(samples, 100, 200).Peak);
        Assert.Equal(0, StatisticsCalculator.Calculate(new Sample[0]).Average);

        // Stim1 runs from 0 s to 3 s, and StimTime comes out as 3 s.
        var ets = new EtsSession { WorkTime = TimeSpan.FromSeconds(2), Trials = 1, TotalTime = TimeSpan.FromSeconds(4) };
        var graph = new Graph
        {
            Channel1Emg = new[] { new Sample(0, 10, SampleType.EtsWork | SampleType.EtsRest), new Sample(1, 30, SampleType.EmgAbove | SampleType.EtsLimit) },
            Channel1Threshold = new[] { new Sample(0, 20) },
            Stim1 = new[] { new Sample(0, 1), new Sample(3, 0, SampleType.EtsRest) },
        };
        ets.CalculateStatistics(graph);
        Assert.Equal(50, ets.AverageScore, 6);
        Assert.Equal(TimeSpan.FromSeconds(3), ets.StimTime);
    }

    [Fact]
    public void WorkTrialFollowedByRestHasItsOnsetAndRelease()
    {
        // rest 0-1.9 s, work 2.0-5.9 s (20 uV for half a second, then 40-42), rest from 6.0 s
        var emg = Enumerable.Range(0, 100).Select(i => i < 20 || i >= 60 ? new Sample(i * 0.1, 5, SampleType.Rest)
            : new Sample(i * 0.1, i < 25 ? 20 : 40 + i % 3, i == 20 ? SampleType.Work | SampleType.MarkerStart : i == 59 ? SampleType.Work | SampleType.MarkerEnd : SampleType.Work)).ToArray();
        var channel = new WorkRestChannel();
        channel.CalculateStatistics(emg);
        Assert.Equal((1, 1), (channel.ValidOnsets, channel.ValidReleases));
        Assert.Equal(0.5, channel.AverageOnset, 3);      // threshold from the average of the window alone
        Assert.Equal(0.1, channel.AverageRelease, 3);
        // The newer routine must agree with CalculateStatistics on this trial's single onset and
        // release.
        channel.NewCalculateOnsetsAndReleases(emg, 15);
        Assert.Equal((1, 1), (channel.ValidOnsets, channel.ValidReleases));
    }

    [Fact]
    public void BlobsTemplatesAndPeriodsRoundTrip()
    {
        var samples = WorkRest(7);
        // Samples and stim samples survive the blob format unchanged, and a null blob reads back
        // as null, not as an empty array.
        Assert.Equal(samples, Database.ReadSamples(Database.WriteSamples(samples)));
        var stim = new[] { new StimSample { Time = 1.5, Type = StimType.Mod, MinRate = 2, MaxRate = 80, MinWidth = 50, MaxWidth = 300, RampUp = 0.5, RampDown = 1 } };
        var back = Database.ReadStimSamples(Database.WriteStimSamples(stim)).Single();
        Assert.Equal((StimType.Mod, 80.0, 300.0, 0.5), (back.Type, back.MaxRate, back.MaxWidth, back.RampUp));
        Assert.Null(Database.ReadSamples((byte[])null));

        var file = Path.Combine(folder, "t.tpl");
        // Only Channel1 is given, so Channel2 must come back from the file as null.
        Template.Save(file, new Template { Name = "T", Channel1Name = "a", Channel2Name = "b", LineWidth = 3, ScaleY = 100, Channel1 = samples });
        var t = Template.Load(file);
        Assert.Equal(("T", 3.0), (t.Name, t.LineWidth));
        Assert.Equal(samples, t.Channel1);
        Assert.Null(t.Channel2);
        // Period.Save writes over the file the template used.
        Period.Save(file, new Period { Id = 4, Name = "P", Samples = samples });
        Assert.Equal(samples, Period.Load(file).Samples);
    }

    [Fact]
    public void PacketReaderReadsTypedObjectsAndRejectsBadLengths()
    {
        // The stream holds, in order, one Attachment record, an unknown type id and a negative
        // length, so each read below meets the next item.
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
        {
            w.Write(0);                   // type id of Attachment
            // Id 5 and SessionId 6 as longs and SessionType 2 as an int. Then a bool precedes the
            // name, and the contents are an int length followed by that many bytes.
            w.Write(5L); w.Write(6L); w.Write(2);
            w.Write(true); w.Write("file.txt");
            w.Write(3); w.Write(new byte[] { 7, 8, 9 });
            w.Write(99);                  // unknown type id
            w.Write(-5);                  // bad array length
        }
        using var r = new ObnoTec.Data.PacketReader(ms.ToArray());
        var a = r.ReadAttachment();
        Assert.Equal((5L, 6L, 2, "file.txt"), (a.Id, a.SessionId, a.SessionType, a.Name));
        Assert.Equal(new byte[] { 7, 8, 9 }, a.Contents);
        // An unknown type id makes ReadCondition return null, and a negative array length throws
        // InvalidDataException.
        Assert.Null(r.ReadCondition());
        Assert.Throws<InvalidDataException>(() => r.ReadByteArray());
    }
}
