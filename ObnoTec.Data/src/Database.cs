using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ObnoTec.Data;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec
{
    public class Database : SQLiteDatabase
    {
        public static readonly string Version = "5.1.4";

        public static Database Instance { get; set; }

        public static readonly Type[] SessionTypes = new[]
        {
            typeof(OpenDisplaySession),
            typeof(EtsSession),
            typeof(TemplatesSession),
            typeof(WorkRestSession),
            typeof(DeviceSession),
            typeof(SimplexSession),
            typeof(RalveTroSession)
        };

        public static readonly Type[] DatabaseTypes = new Type[]
        {
            typeof(User),
            typeof(Option),
            typeof(Patient),
            typeof(PainType),
            typeof(Referrer),
            typeof(Condition),
            typeof(DeviceReport),
            typeof(DeviceReportToSession),
            typeof(Template),
            typeof(HomeReportEntry),
            typeof(ProgressReport),
            typeof(ProgressReportToSession),
            typeof(Attachment),
            typeof(Period),
            typeof(SavedDevice),
            typeof(GameSession),
            typeof(Graph),
            typeof(GraphMarker),
            typeof(GraphIndicator),
            typeof(GameStorage),
            typeof(ElectrodePlacement)
        }.Concat(SessionTypes).ToArray();

        static Database()
        {
            RegisterConverter<Sample[]>(v => WriteSamples((Sample[])v), v => ReadSamples((byte[])v));
            RegisterConverter<StimSample[]>(v => WriteStimSamples((StimSample[])v), v => ReadStimSamples((byte[])v));
        }

        public Database(string file, string password = null)
            : base(file, password)
        {
        }


        #region Creation

        public static void CreateNewDatabase(string databaseFile, string password, bool ralveTro)
        {
            Debug.Print($"Creating new database: {databaseFile}");
            using (var db = new Database(databaseFile, password))
            using (var transaction = db.BeginTransaction())
            {
                foreach (var type in DatabaseTypes)
                    db.CreateTable(type);

                db.CreateDatabaseVersionTable();
                db.SetDatabaseVersion(Version);
                db.InsertStandardData(ralveTro);

#if DEBUG
                Debug.Print("DEBUG build: Adding test patient 'Bob Example'");
                db.Insert(new Patient { PatientId = "0~", FirstName = "Bob", Surname = "Example", Sex = Sex.Male, IsDefault = true });
#endif

                transaction.Commit();
            }
            Debug.Print("New database created successfully");
        }

        public void CreateDatabaseVersionTable()
        {
            Execute("CREATE TABLE version (number text)");
        }

        public string GetDatabaseVersion()
        {
            return QueryValue<string>("SELECT number FROM version");
        }

        public void SetDatabaseVersion(string version)
        {
            if (Execute("UPDATE version SET number=?", version) == 0)
                Execute("INSERT INTO version (number) VALUES (?)", version);
        }

        /// <summary>
        /// Attempts to query all fields of all tables in the database.  Throws an exception if the
        /// database structure does not match what we expect.
        /// </summary>
        public void CheckDatabaseIntegrity()
        {
            try
            {
                foreach (var type in DatabaseTypes)
                    QueryAllFields(type);
            }
            catch (Exception exception)
            {
                throw new ApplicationException($"Database integrity check failed: {exception.Message}", exception);
            }
        }

        public static IEnumerable<PainType> GetStandardPainTypes(bool ralveTro)
        {
            if (ralveTro)
            {
                return new[]
                {
                    new PainType { Name = "None" },
                    new PainType { Name = "Dysphagia" },
                    new PainType { Name = "Dysphonia" },
                    new PainType { Name = "Odynophagia" },
                    new PainType { Name = "SleepApnea" },
                    new PainType { Name = "FacialPalsy" },
                    new PainType { Name = "Other" },
                };
            }
            else
            {
                return new[]
                {
                    new PainType { Name = "None" },
                    new PainType { Name = "Aching" },
                    new PainType { Name = "Miserable" },
                    new PainType { Name = "Nagging" },
                    new PainType { Name = "Pulling" },
                    new PainType { Name = "Shooting" },
                    new PainType { Name = "Stabbing" },
                    new PainType { Name = "Tender" },
                    new PainType { Name = "Throbbing" },
                    new PainType { Name = "Tight" },
                    new PainType { Name = "Tiring" },
                };
            }
        }

        public static IEnumerable<Condition> GetStandardConditions(bool ralveTro)
        {
            if (ralveTro)
            {
                return new[]
                {
                    new Condition { Name = "None" },
                    new Condition { Name = "NotSelected" },
                    new Condition { Name = "Stroke" },
                    new Condition { Name = "Parkinsons" },
                    new Condition { Name = "MultipleSclerosis" },
                    new Condition { Name = "AmyotrophicLateralSclerosis" },
                    new Condition { Name = "HeadAndNeckCancer" },
                    new Condition { Name = "TraumaticBrainInjury" },
                    new Condition { Name = "DementiaAlzheimers" },
                    new Condition { Name = "Deconditioning" },
                    new Condition { Name = "Other" },
                };
            }
            else
            {
                return new[]
                {
                    new Condition { Name = "None" },
                    new Condition { Name = "NotSelected" },
                    new Condition { Name = "CarpalTunnelSyndrome" },
                    new Condition { Name = "GeneralPainRelief" },
                    new Condition { Name = "Incontinence" },
                    new Condition { Name = "KneeInjury" },
                    new Condition { Name = "LowerBackPain" },
                    new Condition { Name = "MultipleSclerosis" },
                    new Condition { Name = "Neurofeedback" },
                    new Condition { Name = "PatellofemoralPain" },
                    new Condition { Name = "PhantomLimbPain" },
                    new Condition { Name = "PostureTraining" },
                    new Condition { Name = "RecentInjury" },
                    new Condition { Name = "RepetitiveStrainInjury" },
                    new Condition { Name = "SpinalCordInjury" },
                    new Condition { Name = "SportsInjury" },
                    new Condition { Name = "StrokeRehabilitation" },
                    new Condition { Name = "Arthritis" },
                    new Condition { Name = "PreventionOfAtrophy" },
                    new Condition { Name = "BrachialPlexusInjury" },
                    new Condition { Name = "FacialParalysis" },
                    new Condition { Name = "Migrane" },
                    new Condition { Name = "RettSyndrome" },
                    new Condition { Name = "ShoulderCondition" },
                    new Condition { Name = "MuscleStrengthening" },
                    new Condition { Name = "MuscleInflammation" },
                    new Condition { Name = "FacialMusclesPain" },
                    new Condition { Name = "ShoulderGirdleAndNeckPain" },
                };
            }
        }

        public void InsertStandardData(bool ralveTro)
        {
            var painTypes = GetStandardPainTypes(ralveTro);
            var conditions = GetStandardConditions(ralveTro);

            foreach (var pt in painTypes)
                Insert(pt);

            foreach (var c in conditions)
                Insert(c);
        }

        #endregion

        #region Query

        public static IEnumerable<string> GetSessionTables() =>
            SessionTypes.Select(t => TypeDescription.Get(t).TableName);

        /// <summary>
        /// Gets the session type ID of the given session.  This is the index into the array 
        /// Database.SessionTypes.  Returns -1 if the session's type is not recognised.
        /// </summary>
        public static int GetSessionType(Session s)
        {
            var type = s.GetType();
            for (int id = 0; id < SessionTypes.Length; ++id)
            {
                if (SessionTypes[id] == type)
                    return id;
            }
            return -1;
        }

        #endregion

        #region Conversion

        /// <summary>
        /// Converts a range of bytes into a set of samples.  There must be 7 bytes per sample.
        /// </summary>
        private static Sample[] InternalReadSamples(BinaryReader reader, int length)
        {
            if (length == 0)
                return null;

            var result = new Sample[length];
            for (int i = 0; i < length; ++i)
            {
                var time = reader.ReadUInt32();
                var value = reader.ReadUInt16();
                var type = (SampleType)reader.ReadByte();
                result[i] = Sample.Create(time, value, type);
            }
            return result;
        }

        private static void InternalWriteSamples(BinaryWriter writer, Sample[] samples)
        {
            for (int i = 0; samples != null && i < samples.Length; ++i)
            {
                var s = samples[i];
                writer.Write(s.time);
                writer.Write(s.value);
                writer.Write((byte)s.Type);
            }
        }

        /// <summary>
        /// Converts the body of the given byte array buffer into sample data.
        /// Each sample accounts for 7 bytes.  Returns null if the array is empty.
        /// </summary>
        public static Sample[] ReadSamples(byte[] bytes)
        {
            if (bytes == null)
                return null;

            using (var reader = new BinaryReader(new MemoryStream(bytes)))
                return InternalReadSamples(reader, bytes.Length / sampleLength);
        }

        /// <summary>
        /// Special version that decodes the sample length from an integer at the front of the buffer.
        /// </summary>
        public static Sample[] ReadSamples(BinaryReader reader)
        {
            return InternalReadSamples(reader, reader.ReadInt32());
        }

        /// <summary>
        /// Converts the given set of samples into a byte array.  Each sample uses 7 bytes.
        /// </summary>
        public static byte[] WriteSamples(Sample[] samples)
        {
            if (samples == null)
                return null;

            var bytes = new byte[samples.Length * sampleLength];
            using (var writer = new BinaryWriter(new MemoryStream(bytes)))
            {
                InternalWriteSamples(writer, samples);
            }
            return bytes;
        }

        /// <summary>
        /// Special version that encodes the sample length as an integer at the front of the buffer.
        /// </summary>
        public static void WriteSamples(BinaryWriter writer, Sample[] samples)
        {
            writer.Write(samples == null ? 0 : samples.Length);
            InternalWriteSamples(writer, samples);
        }

        /// <summary>
        /// Converts a range of bytes into a set of stim samples.  There must be 17 bytes per sample.
        /// </summary>
        public static StimSample[] ReadStimSamples(byte[] bytes)
        {
            if (bytes == null)
                return null;

            var result = new StimSample[bytes.Length / stimSampleLength];
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                for (int i = 0; i < result.Length; ++i)
                {
                    result[i] = new StimSample
                    {
                        Time = reader.ReadUInt32() * 0.0001,
                        Type = (StimType)reader.ReadByte(),
                        MinRate = reader.ReadUInt16(),
                        MaxRate = reader.ReadUInt16(),
                        MinWidth = reader.ReadUInt16(),
                        MaxWidth = reader.ReadUInt16(),
                        RampUp = reader.ReadUInt16() * 0.1,
                        RampDown = reader.ReadUInt16() * 0.1
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Converts the given set of stim samples into a byte array.  Each sample uses 17 bytes.
        /// </summary>
        public static byte[] WriteStimSamples(StimSample[] samples)
        {
            if (samples == null)
                return null;

            var bytes = new byte[samples.Length * stimSampleLength];
            using (var writer = new BinaryWriter(new MemoryStream(bytes)))
            {
                for (int i = 0; i < samples.Length; ++i)
                {
                    var s = samples[i];
                    writer.Write((uint)(s.Time * 10000.0));
                    writer.Write((byte)s.Type);
                    writer.Write((ushort)s.MinRate);
                    writer.Write((ushort)s.MaxRate);
                    writer.Write((ushort)s.MinWidth);
                    writer.Write((ushort)s.MaxWidth);
                    writer.Write((ushort)(s.RampUp * 10.0));
                    writer.Write((ushort)(s.RampDown * 10.0));
                }
            }
            return bytes;
        }

        private const int sampleLength = 7;
        private const int stimSampleLength = 17;

        #endregion

        #region Versions

        public void UpdateDatabase()
        {
            // Actions needed to update objects existing in the database.
            if (GetDatabaseVersion() == "5.0")
                UpdateFrom_5_0_To_5_0_4();
            if (GetDatabaseVersion() == "5.0.4")
                UpdateFrom_5_0_4_To_5_0_5();
            if (GetDatabaseVersion() == "5.0.5")
                UpdateFrom_5_0_5_To_5_0_33();
            if (GetDatabaseVersion() == "5.0.33")
                UpdateFrom_5_0_33_To_5_0_40();
            if (GetDatabaseVersion() == "5.0.40")
                UpdateFrom_5_0_40_To_5_0_47();
            if (GetDatabaseVersion() == "5.0.47")
                UpdateFrom_5_0_47_To_5_0_49();
            if (GetDatabaseVersion() == "5.0.49")
                UpdateFrom_5_0_49_To_5_0_51();
            if (GetDatabaseVersion() == "5.0.51")
                UpdateFrom_5_0_51_To_5_0_53();
            if (GetDatabaseVersion() == "5.0.53")
                UpdateFrom_5_0_53_To_5_0_67();
            if (GetDatabaseVersion() == "5.0.67")
                UpdateFrom_5_0_67_To_5_0_68();
            if (GetDatabaseVersion() == "5.0.68")
                UpdateFrom_5_0_68_To_5_0_95();
            if (GetDatabaseVersion() == "5.0.95")
                UpdateFrom_5_0_95_To_5_0_97();
            if (GetDatabaseVersion() == "5.0.97")
                UpdateFrom_5_0_97_To_5_0_98();
            if (GetDatabaseVersion() == "5.0.98")
                UpdateFrom_5_0_98_To_5_0_114();
            if (GetDatabaseVersion() == "5.0.114")
                UpdateFrom_5_0_114_To_5_0_118();
            if (GetDatabaseVersion() == "5.0.118")
                UpdateFrom_5_0_118_To_5_0_119();
            if (GetDatabaseVersion() == "5.0.119")
                UpdateFrom_5_0_119_To_5_1_4();
        }

        /// <summary>
        /// This nested class is no longer used in the model, but it must be preserved so we 
        /// can access the older Templates table it used.
        /// </summary>
        private class OldTemplate
        {
            public long Id { get; set; }
            public long AuthorId { get; set; }
            public string Name { get; set; }
            public DateTime Date { get; set; }
            public double LineWidth { get; set; }
            public TimeSpan Length { get; set; }
            public Sample[] Channel1 { get; set; }
            public Sample[] Channel2 { get; set; }
        }

        private void UpdateFrom_5_0_To_5_0_4()
        {
            using (var transaction = BeginTransaction())
            {
                CreateTable(typeof(Attachment));
                UpdateTable(typeof(Graph), new Dictionary<string, string> { { "templatelinewidth", "settings_templatelinewidth" } });
                SetDatabaseVersion("5.0.4");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0 to 5.0.4");
        }

        private void UpdateFrom_5_0_4_To_5_0_5()
        {
            using (var transaction = BeginTransaction())
            {
                // A new table that holds markers for graphs
                CreateTable(typeof(GraphMarker));

                // Two new fields are in graphs (Threshold1Enabled and Threshold2Enabled)
                UpdateTable(typeof(Graph), null);

                // Turn on thresholds in any existing graphs to preserve their old appearance
                Execute($"UPDATE graphs SET settings_threshold1enabled=1, settings_threshold2enabled=1, settings_markersvisible=1");

                // Rename the MyoxxxTable tables to DeviceXxxx.
                RenameTable("MyoReports", TableName<DeviceReport>());
                RenameTable("MyoSessions", TableName<DeviceSession>());
                RenameTable("MyoReportToSessions", TableName<DeviceReportToSession>());

                // Rename MyoReportId to DeviceReportId in DeviceReportToSession
                UpdateTable(typeof(DeviceReportToSession), new Dictionary<string, string> { { "MyoReportId", "ReportId" } });

                SetDatabaseVersion("5.0.5");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.4 to 5.0.5");
        }

        private void UpdateFrom_5_0_5_To_5_0_33()
        {
            using (var transaction = BeginTransaction())
            {
                // This is a multi-stage operation to to change from single-channel templates to multi-channel
                // templates.  Graphs now support up to two channels, and therefore so do templates.
                // The procedure is to:
                //  - Rename the templates table to oldtemplates
                //  - Create new empty templates table
                //  - Load all old templates into memory
                //  - Insert new multi-channel templates
                //  - Drop oldtemplates

                RenameTable("Templates", "OldTemplates");
                CreateTable(typeof(Period));
                CreateTable(typeof(Template));
                var oldTemplates = this.QueryAll<OldTemplate>();
                foreach (var oldTemplate in oldTemplates)
                {
                    var newTemplate = new Template();
                    newTemplate.AuthorId = oldTemplate.AuthorId;
                    newTemplate.Name = oldTemplate.Name;
                    newTemplate.Date = oldTemplate.Date;
                    newTemplate.LineWidth = oldTemplate.LineWidth;
                    newTemplate.Trials = 1;
                    newTemplate.ScaleY = 10;
                    newTemplate.ScaleY2 = 10;

                    // Find the maximum time in either buffer
                    double time1 = oldTemplate.Channel1 != null && oldTemplate.Channel1.Length > 0 ? oldTemplate.Channel1.Max(s => s.Time) : 0;
                    double time2 = oldTemplate.Channel2 != null && oldTemplate.Channel2.Length > 0 ? oldTemplate.Channel2.Max(s => s.Time) : 0;
                    double maxTime = Math.Max(Math.Max(time1, time2), 1.0);

                    newTemplate.ScaleX = maxTime;

                    // Find the maximum value in each buffer and normalise to  -1..1
                    if (oldTemplate.Channel1 != null && oldTemplate.Channel1.Length > 0)
                    {
                        double maxValue = oldTemplate.Channel1.Max(s => s.Value);
                        newTemplate.Channel1 = oldTemplate.Channel1.Select(s => new Sample(s.Time / maxTime, s.Value / maxValue, s.Type)).ToArray();
                    }

                    if (oldTemplate.Channel2 != null && oldTemplate.Channel2.Length > 0)
                    {
                        double maxValue = oldTemplate.Channel2.Max(s => s.Value);
                        newTemplate.Channel2 = oldTemplate.Channel2.Select(s => new Sample(s.Time / maxTime, s.Value / maxValue, s.Type)).ToArray();
                    }

                    Insert(newTemplate);
                }
                Execute("DROP TABLE OldTemplates");

                SetDatabaseVersion("5.0.33");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.5 to 5.0.33");
        }

        private void UpdateFrom_5_0_33_To_5_0_40()
        {
            using (var transaction = BeginTransaction())
            {
                CreateTable(typeof(SavedDevice));
                SetDatabaseVersion("5.0.40");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.33 to 5.0.40");
        }

        private void UpdateFrom_5_0_40_To_5_0_47()
        {
            using (var transaction = BeginTransaction())
            {
                CreateTable(typeof(GameSession));
                SetDatabaseVersion("5.0.47");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.40 to 5.0.47");
        }

        private void UpdateFrom_5_0_47_To_5_0_49()
        {
            using (var transaction = BeginTransaction())
            {
                UpdateTable(typeof(WorkRestSession), null);
                SetDatabaseVersion("5.0.49");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.47 to 5.0.49");
        }

        private void UpdateFrom_5_0_49_To_5_0_51()
        {
            using (var transaction = BeginTransaction())
            {
                CreateTable(typeof(GraphIndicator));
                SetDatabaseVersion("5.0.51");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.49 to 5.0.51");
        }

        private void UpdateFrom_5_0_51_To_5_0_53()
        {
            using (var transaction = BeginTransaction())
            {
                UpdateTable(typeof(ProgressReport), null);
                UpdateTable(typeof(OpenDisplaySession), null);
                UpdateTable(typeof(EtsSession), null);
                UpdateTable(typeof(TemplatesSession), null);
                UpdateTable(typeof(WorkRestSession), null);
                UpdateTable(typeof(DeviceSession), null);
                UpdateTable(typeof(GameSession), null);
                SetDatabaseVersion("5.0.53");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.51 to 5.0.53");
        }

        private void UpdateFrom_5_0_53_To_5_0_67()
        {
            using (var transaction = BeginTransaction())
            {
                UpdateTable(typeof(GraphMarker), null);
                CreateTable(typeof(SimplexSession));
                SetDatabaseVersion("5.0.67");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.53 to 5.0.67");
        }

        private void UpdateFrom_5_0_67_To_5_0_68()
        {
            using (var transaction = BeginTransaction())
            {
                CreateTable(typeof(GameStorage));
                SetDatabaseVersion("5.0.68");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.67 to 5.0.68");
        }

        private void UpdateFrom_5_0_68_To_5_0_95()
        {
            using (var transaction = BeginTransaction())
            {
                UpdateTable(typeof(User), null);
                SetDatabaseVersion("5.0.95");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.68 to 5.0.95");
        }

        private void UpdateFrom_5_0_95_To_5_0_97()
        {
            using (var transaction = BeginTransaction())
            {
                CreateTable(typeof(RalveTroSession));
                CreateTable(typeof(ElectrodePlacement));
                SetDatabaseVersion("5.0.97");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.95 to 5.0.97");
        }

        private void UpdateFrom_5_0_97_To_5_0_98()
        {
            using (var transaction = BeginTransaction())
            {
                UpdateTable(typeof(OpenDisplaySession), null);
                UpdateTable(typeof(EtsSession), null);
                UpdateTable(typeof(TemplatesSession), null);
                UpdateTable(typeof(WorkRestSession), null);
                UpdateTable(typeof(DeviceSession), null);
                UpdateTable(typeof(SimplexSession), null);
                UpdateTable(typeof(RalveTroSession), new Dictionary<string, string> { { "WeightLbs", "PatientWeight" } });
                SetDatabaseVersion("5.0.98");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.97 to 5.0.98");
        }

        private void UpdateFrom_5_0_98_To_5_0_114()
        {
            using (var transaction = BeginTransaction())
            {
                var graphs = Query<Graph>("SELECT id, settings_scaley, settings_templatelinewidth FROM graphs");
                foreach (var g in graphs)
                {
                    double lineWidth = g.Settings.TemplateLineWidth / 800.0 * g.Settings.ScaleY;
                    Execute("UPDATE graphs SET settings_templatelinewidth=? WHERE id=?", lineWidth, g.Id);
                }

                var templates = Query<Template>("SELECT id, linewidth, scaley FROM templates");
                foreach (var t in templates)
                {
                    double lineWidth = t.LineWidth / 800.0 * t.ScaleY;
                    Execute("UPDATE templates SET linewidth=? WHERE id=?", lineWidth, t.Id);
                }

                SetDatabaseVersion("5.0.114");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.98 to 5.0.114");
        }

        private void UpdateFrom_5_0_114_To_5_0_118()
        {
            using (var transaction = BeginTransaction())
            {
                // Update sessions by adding the units fields
                var sessionTypes = new[]
                {
                    typeof(DeviceSession),
                    typeof(EtsSession),
                    typeof(OpenDisplaySession),
                    typeof(TemplatesSession),
                    typeof(WorkRestSession),
                    typeof(RalveTroSession),
                    typeof(HomeReportEntry)
                };
                foreach (var type in sessionTypes)
                {
                    UpdateTable(type, null);
                    Execute($"UPDATE {TypeDescription.Get(type).TableName} SET channel1_unit = 'µV', channel2_unit = 'µV'");
                }

                UpdateTable(typeof(GameSession), null);
                Execute($"UPDATE {TypeDescription.Get(typeof(GameSession)).TableName} SET unit = 'µV'");

                SetDatabaseVersion("5.0.118");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.114 to 5.0.118");
        }

        private void UpdateFrom_5_0_118_To_5_0_119()
        {
            using (var transaction = BeginTransaction())
            {
                // Update sessions to add the units fields
                var type = typeof(SimplexSession);
                UpdateTable(type, null);
                Execute($"UPDATE {TypeDescription.Get(type).TableName} SET unit = 'µV'");

                SetDatabaseVersion("5.0.119");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.118 to 5.0.119");
        }

        private void UpdateFrom_5_0_119_To_5_1_4()
        {
            using (var transaction = BeginTransaction())
            {
                // Update user table with ProviderId, RoleType fields
                UpdateTable(typeof(User), null);

                SetDatabaseVersion("5.1.4");
                transaction.Commit();
            }
            Debug.Print("Database updated from 5.0.119 to 5.1.4");
        }

        #endregion
    }
}
