/*
 * Decodes a byte buffer into the application's model objects: patients, users, several kinds of
 * session record, their per-channel statistics, graphs, reports and related records. Helper
 * methods define how strings, dates, durations, byte arrays and counted arrays look in the buffer.
 * Every model read goes through ReadObject, which reads a 32-bit type id and calls the matching
 * private reader from the typeReaders table. Each private reader fills its object through an
 * initializer whose member order is the field order in the buffer, and it reads referenced objects
 * through further ReadObject calls and collections through ReadArray. All reads advance one shared
 * stream position, so fields must be read in exactly the order they were written, and one instance
 * decodes one buffer from start to end.
 */
using ObnoTec.Models;
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;
using System;
using System.IO;

namespace ObnoTec.Data
{
    /// <summary>
    /// Derives from BinaryReader, so numbers are read little-endian and any read past the end of
    /// the buffer raises EndOfStreamException. Because ReadString is a virtual override, callers
    /// that hold this object as a plain BinaryReader still get the flagged string form.
    /// </summary>
    public class PacketReader : BinaryReader
    {
        /// <summary>
        /// Dispatch table indexed by the type id that precedes every object. A reader's position in
        /// this array is its id in the buffer: Attachment is 0, Condition 1, Patient 13, Session
        /// 19, User 21 and WorkRestChannel 35, out of 36 entries. Moving or removing an entry
        /// renumbers every entry after it, so a packet built with the old numbering would decode
        /// into the wrong types. New kinds can only be added at the end.
        /// </summary>
        private Func<object>[] typeReaders;

        /// <summary>
        /// Wraps the buffer in a MemoryStream, so Length and Position are always available to
        /// RemainingBytes. The table is built per instance because each entry is a delegate bound
        /// to this reader's own stream.
        /// </summary>
        public PacketReader(byte[] buffer)
            : base(new MemoryStream(buffer))
        {
            // Each private reader returns its concrete model type. That type converts to
            // Func<object> because every model here is a reference type.
            typeReaders = new Func<object>[]
            {
                ReadAttachmentInternal,
                ReadConditionInternal,
                ReadElectrodePlacementInternal,
                ReadGameStorageInternal,
                ReadGraphSettingsInternal,
                ReadGraphInternal,
                ReadGraphIndicatorInternal,
                ReadGraphMarkerInternal,
                ReadHomeReportEntryInternal,
                ReadDeviceReportToSessionInternal,
                ReadDeviceReportInternal,
                ReadOptionInternal,
                ReadPainTypeInternal,
                ReadPatientInternal,
                ReadPeriodInternal,
                ReadProgressReportToSessionInternal,
                ReadProgressReportInternal,
                ReadReferrerInternal,
                ReadSavedDeviceInternal,
                ReadSessionInternal,
                ReadTemplateInternal,
                ReadUserInternal,
                ReadEtsSessionInternal,
                ReadDeviceSessionInternal,
                ReadGameSessionInternal,
                ReadOpenDisplaySessionInternal,
                ReadSimplexSessionInternal,
                ReadTemplatesSessionInternal,
                ReadRalveTroSessionInternal,
                ReadWorkRestSessionInternal,
                ReadEtsChannelInternal,
                ReadDeviceChannelInternal,
                ReadOpenDisplayChannelInternal,
                ReadTemplatesChannelInternal,
                ReadRalveTroChannelInternal,
                ReadWorkRestChannelInternal
            };
        }

        /// <summary>
        /// A string carries a one-byte presence flag ahead of the base BinaryReader form, which is
        /// a 7-bit encoded length followed by UTF-8 bytes. UTF-8 applies because no encoding is
        /// passed to the base constructor. A zero flag returns null and reads nothing more, and any
        /// non-zero flag means a string follows. So null takes one byte, and an empty string takes
        /// two: a flag of 1 followed by a zero length.
        /// </summary>
        public override string ReadString()
        {
            //bool string exists
            if (!ReadBoolean()) return null;

            else
                return base.ReadString();
        }

        /// <summary>
        /// A date is stored as its 64-bit tick count only, so the result's Kind is always
        /// Unspecified. A tick value below zero or above DateTime.MaxValue.Ticks makes the
        /// constructor throw ArgumentOutOfRangeException.
        /// </summary>
        public DateTime ReadDateTime()
        {
            return new DateTime(ReadInt64());
        }

        /// <summary>
        /// A duration is a raw 64-bit count of 100-nanosecond ticks, so 10,000,000 decodes as one
        /// second. Every long is a valid TimeSpan, and negative values give negative durations.
        /// </summary>
        public TimeSpan ReadTimeSpan()
        {
            return new TimeSpan(ReadInt64());
        }

        /// <summary>
        /// Reads a 32-bit length followed by that many raw bytes, with no presence flag. A length
        /// of -1 marks a null array and 0 an empty one.
        /// </summary>
        public byte[] ReadByteArray()
        {
            int length = this.ReadInt32();

            if (length == -1)
                return null;

            // Any other negative length is corrupt data, and the whole read stops here.
            if (length < 0)
                throw new InvalidDataException("Invalid byte array length.");

            // The count is capped at what is left in the buffer, so a truncated packet gives a
            // shorter array instead of an exception. For example, a length of 100 with 40 bytes
            // left returns 40 bytes and leaves the stream at its end. The cast back to int cannot
            // overflow because the minimum never exceeds length.
            return this.ReadBytes((int)Math.Min(length, RemainingBytes()));
        }

        /// <summary>
        /// Returns the number of bytes between the current position and the end of the buffer, used
        /// to check counts before reading or allocating.
        /// </summary>
        private long RemainingBytes()
        {
            // Floored at zero because a MemoryStream position may be set beyond its length, which
            // would otherwise give a negative count.
            return Math.Max(0L, BaseStream.Length - BaseStream.Position);
        }

        /// <summary>
        /// Reads a 32-bit element count, then calls func once per element, so each element's layout
        /// is whatever func reads. func may be a primitive reader such as ReadInt32, a fixed record
        /// such as ReadSample, or an object reader such as ReadAttachment. In the last case each
        /// element starts with its own type id and can come back null.
        /// </summary>
        public T[] ReadArray<T>(Func<T> func)
        {
            int length = ReadInt32();

            // -1 is the null marker, which is distinct from 0; a count of 0 yields an empty array.
            if (length == -1) return null;

            if (length < 0)
                throw new InvalidDataException("Invalid array length.");

            // every element occupies at least one byte of the packet
            if (length > RemainingBytes())
                throw new EndOfStreamException();

            // By this point the allocation is bounded by the buffer size. For example, a count of
            // 1,000,000 with 200 bytes left has already been rejected above, before any array was
            // created.
            T[] result = new T[length];
            // Elements are read strictly in index order, each from the shared position. If an
            // element runs out of data it throws, and the partly filled array is discarded.
            for (int i = 0; i < result.Length; i++)
                result[i] = func();

            return result;
        }

        /// <summary>
        /// Entry point for every model read: a 32-bit type id selects the private reader from
        /// typeReaders, and the result is cast to the type the public caller asked for.
        /// </summary>
        private T ReadObject<T>() where T : class
        {
            int typeId = this.ReadInt32();

            // Ids 0 to 35 dispatch. The cast then succeeds only if the object produced is
            // assignable to T. For example, id 21 (User) where a Patient is expected throws
            // InvalidCastException, after the User's fields have already been consumed.
            if (typeId >= 0 && typeId < typeReaders.Length)
                return (T)typeReaders[typeId]();

            // Any id outside the table, including negative values such as -1, stands for a null
            // reference and consumes only the four id bytes. Whatever follows is read as the
            // caller's next field.
            return null;
        }

        /// <summary>
        /// Stimulation parameters are a fixed 60-byte record with no type id and no null marker:
        /// seven doubles and one 32-bit enum value, 7 × 8 + 4 = 60. An element read this way
        /// through ReadArray is never null.
        /// </summary>
        public StimSample ReadStimSample()
        {
            return new StimSample()
            {
                Time = this.ReadDouble(),
                Type = (StimType)this.ReadInt32(),
                MinRate = this.ReadDouble(),
                MaxRate = this.ReadDouble(),
                MinWidth = this.ReadDouble(),
                MaxWidth = this.ReadDouble(),
                RampUp = this.ReadDouble(),
                RampDown = this.ReadDouble()
            };
        }

        /// <summary>
        /// A sample is a fixed 10-byte record with no type id: a 32-bit unsigned time, a 16-bit
        /// unsigned value and a 32-bit type field, 4 + 2 + 4 bytes.
        /// </summary>
        public Sample ReadSample()
        {
            // The type field takes four bytes in the buffer, but only its low 16 bits reach
            // SampleType, so in the default unchecked context 0x00010002 becomes 2. All four bytes
            // are still consumed, which keeps the next sample aligned.
            return new Sample()
            {
                time = ReadUInt32(),
                value = ReadUInt16(),
                Type = (SampleType)(ushort)ReadInt32()
            };
        }

        /// <summary>
        /// Like every public model reader here, returns null when the leading type id is outside
        /// the table. The matching private reader is reached only through the table.
        /// </summary>
        public Attachment ReadAttachment()
        {
            return this.ReadObject<Attachment>();
        }

        /// <summary>
        /// Contents is read through ReadByteArray, so it can be null or, in a truncated packet,
        /// shorter than its stated length.
        /// </summary>
        private Attachment ReadAttachmentInternal()
        {
            return new Attachment()
            {
                Id = ReadInt64(),
                SessionId = ReadInt64(),
                SessionType = ReadInt32(),
                Name = ReadString(),
                Contents = ReadByteArray()
            };
        }

        /// <summary>
        /// Condition, PainType and Referrer all start with a 64-bit Id followed by nullable
        /// strings.
        /// </summary>
        public Condition ReadCondition()
        {
            return this.ReadObject<Condition>();
        }

        private Condition ReadConditionInternal()
        {
            return new Condition()
            {
                Id = ReadInt64(),
                Name = ReadString()
            };
        }

        public ElectrodePlacement ReadElectrodePlacement()
        {
            return this.ReadObject<ElectrodePlacement>();
        }

        /// <summary>
        /// Fixed-size body of two 64-bit ids and ten 32-bit values, 2 × 8 + 10 × 4 = 56 bytes after
        /// the type id. The eight coordinate values are read from Minus1X through Plus2Y, with X
        /// before Y in each pair.
        /// </summary>
        private ElectrodePlacement ReadElectrodePlacementInternal()
        {
            return new ElectrodePlacement()
            {
                Id = ReadInt64(),
                SessionId = ReadInt64(),
                SessionType = ReadInt32(),
                Image = ReadInt32(),
                Minus1X = ReadInt32(),
                Minus1Y = ReadInt32(),
                Minus2X = ReadInt32(),
                Minus2Y = ReadInt32(),
                Plus1X = ReadInt32(),
                Plus1Y = ReadInt32(),
                Plus2X = ReadInt32(),
                Plus2Y = ReadInt32()
            };
        }

        public GameStorage ReadGameStorage()
        {
            return this.ReadObject<GameStorage>();
        }

        /// <summary>
        /// Game and Storage are separate nullable strings, each with its own presence flag, so
        /// either can be null on its own.
        /// </summary>
        private GameStorage ReadGameStorageInternal()
        {
            return new GameStorage()
            {
                Id = ReadInt64(),
                PatientId = ReadInt64(),
                Game = ReadString(),
                Storage = ReadString()
            };
        }

        public GraphSettings ReadGraphSettings()
        {
            return this.ReadObject<GraphSettings>();
        }

        /// <summary>
        /// Fixed 47-byte body after the type id: five doubles, a 32-bit ViewMode and three one-byte
        /// booleans, 5 × 8 + 4 + 3. Any non-zero flag byte reads as true.
        /// </summary>
        private GraphSettings ReadGraphSettingsInternal()
        {
            return new GraphSettings()
            {
                TemplateLineWidth = ReadDouble(),
                Offset = ReadDouble(),
                ScaleX = ReadDouble(),
                ScaleY = ReadDouble(),
                ScaleY2 = ReadDouble(),
                ViewMode = (ViewMode)ReadInt32(),
                Threshold1Enabled = ReadBoolean(),
                Threshold2Enabled = ReadBoolean(),
                MarkersVisible = ReadBoolean()
            };
        }

        /// <summary>
        /// Graph is the most deeply nested model: Session and all seven session kinds that reuse
        /// its shared block read one through this method.
        /// </summary>
        public Graph ReadGraph()
        {
            return this.ReadObject<Graph>();
        }

        /// <summary>
        /// Ten Sample arrays come first, then the stimulation-parameter array; each is a 32-bit
        /// count followed by fixed records, with -1 for a null array. Settings is read through
        /// ReadGraphSettings, so it has its own type id and can be null. Markers and indicators
        /// also carry per-element type ids, so individual elements can be null. Every count is
        /// checked against the remaining bytes before allocation.
        /// </summary>
        private Graph ReadGraphInternal()
        {
            return new Graph()
            {
                Id = ReadInt64(),
                Channel1Emg = this.ReadArray(ReadSample),
                Channel2Emg = this.ReadArray(ReadSample),
                Channel1Threshold = this.ReadArray(ReadSample),
                Channel2Threshold = this.ReadArray(ReadSample),
                Channel1Template = this.ReadArray(ReadSample),
                Channel2Template = this.ReadArray(ReadSample),
                Stim1 = this.ReadArray(ReadSample),
                Stim2 = this.ReadArray(ReadSample),
                Stim3 = this.ReadArray(ReadSample),
                Stim4 = this.ReadArray(ReadSample),
                StimParams = this.ReadArray(ReadStimSample),
                Settings = ReadGraphSettings(),
                Markers = this.ReadArray(ReadGraphMarker),
                Indicators = this.ReadArray(ReadGraphIndicator)
            };
        }

        public GraphIndicator ReadGraphIndicator()
        {
            return this.ReadObject<GraphIndicator>();
        }

        /// <summary>
        /// Body after the type id is two 64-bit ids, a double Value and a nullable Comments string.
        /// </summary>
        private GraphIndicator ReadGraphIndicatorInternal()
        {
            return new GraphIndicator()
            {
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                Value = ReadDouble(),
                Comments = ReadString()
            };
        }

        public GraphMarker ReadGraphMarker()
        {
            return this.ReadObject<GraphMarker>();
        }

        /// <summary>
        /// StartTime and EndTime are tick counts, so a time five seconds in reads as 50,000,000.
        /// Type is a 32-bit value cast to GraphMarkerType.
        /// </summary>
        private GraphMarker ReadGraphMarkerInternal()
        {
            return new GraphMarker()
            {
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                Comments = ReadString(),
                StartTime = ReadTimeSpan(),
                EndTime = ReadTimeSpan(),
                Type = (GraphMarkerType)ReadInt32()
            };
        }

        public HomeReportEntry ReadHomeReportEntry()
        {
            return this.ReadObject<HomeReportEntry>();
        }

        /// <summary>
        /// Both channels are full WorkRestChannel objects, each with its own type id and possibly
        /// null, read before the averages and times. Here EtsStimTime comes before the mA averages,
        /// whereas DeviceSession reads it after its other durations. Sessions holds DeviceSession
        /// objects, each with its own nested Patient, User and Graph, so one entry can span much of
        /// the packet.
        /// </summary>
        private HomeReportEntry ReadHomeReportEntryInternal()
        {
            return new HomeReportEntry()
            {
                Id = ReadInt64(),
                PatientId = ReadInt64(),
                Date = ReadDateTime(),
                Channel1 = ReadWorkRestChannel(),
                Channel2 = ReadWorkRestChannel(),
                AverageThreshold = ReadDouble(),
                AverageScore = ReadDouble(),
                EtsStimTime = ReadTimeSpan(),
                AveragemA1 = ReadDouble(),
                AveragemA2 = ReadDouble(),
                AveragemA3 = ReadDouble(),
                AveragemA4 = ReadDouble(),
                Stim1 = ReadDouble(),
                Stim2 = ReadDouble(),
                Stim3 = ReadDouble(),
                Stim4 = ReadDouble(),
                EtsTime = ReadTimeSpan(),
                EmgTime = ReadTimeSpan(),
                StimTime = ReadTimeSpan(),
                SessionTime = ReadTimeSpan(),
                Sessions = this.ReadArray(ReadDeviceSession)
            };
        }

        public DeviceReportToSession ReadDeviceReportToSession()
        {
            return this.ReadObject<DeviceReportToSession>();
        }

        /// <summary>
        /// Fixed 24-byte body after the type id: three 64-bit ids.
        /// </summary>
        private DeviceReportToSession ReadDeviceReportToSessionInternal()
        {
            return new DeviceReportToSession()
            {
                Id = ReadInt64(),
                SessionId = ReadInt64(),
                ReportId = ReadInt64()
            };
        }

        public DeviceReport ReadDeviceReport()
        {
            return this.ReadObject<DeviceReport>();
        }

        /// <summary>
        /// Patient is a nested object with its own type id, and Sessions holds DeviceSession
        /// objects. SessionNumbers is an array of plain 32-bit values with no per-element type id,
        /// so each element takes four bytes and none can be null.
        /// </summary>
        private DeviceReport ReadDeviceReportInternal()
        {
            return new DeviceReport()
            {
                Id = ReadInt64(),
                PatientId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Comments = ReadString(),
                Patient = ReadPatient(),
                Sessions = this.ReadArray(ReadDeviceSession),
                SessionNumbers = this.ReadArray(ReadInt32)
            };
        }

        public Option ReadOption()
        {
            return ReadObject<Option>();
        }

        /// <summary>
        /// Has no id field: the body is just two nullable strings, Key then Value.
        /// </summary>
        private Option ReadOptionInternal()
        {
            return new Option()
            {
                Key = ReadString(),
                Value = ReadString()
            };
        }

        public PainType ReadPainType()
        {
            return this.ReadObject<PainType>();
        }

        private PainType ReadPainTypeInternal()
        {
            return new PainType()
            {
                Id = ReadInt64(),
                Name = ReadString()
            };
        }

        /// <summary>
        /// Read from reports and from every session kind that shares the Session layout; a null
        /// patient costs only the four id bytes.
        /// </summary>
        public Patient ReadPatient()
        {
            return this.ReadObject<Patient>();
        }

        /// <summary>
        /// Every text field, DateOfBirth included, is a flagged nullable string. So a patient whose
        /// strings are all null still takes 8 + 12 + 4 + 1 = 25 bytes after the type id: the 64-bit
        /// Id, twelve one-byte null flags, the 32-bit Sex value and the IsDefault byte.
        /// </summary>
        private Patient ReadPatientInternal()
        {
            return new Patient()
            {
                Id = ReadInt64(),
                PatientId = ReadString(),
                FirstName = ReadString(),
                Surname = ReadString(),
                Sex = (Sex)ReadInt32(),
                DateOfBirth = ReadString(),
                HospitalNumber = ReadString(),
                NhsNumber = ReadString(),
                Address = ReadString(),
                PostCode = ReadString(),
                Country = ReadString(),
                HomePhone = ReadString(),
                WorkPhone = ReadString(),
                Notes = ReadString(),
                IsDefault = ReadBoolean()
            };
        }

        public Period ReadPeriod()
        {
            return ReadObject<Period>();
        }

        /// <summary>
        /// AuthorId and a full Author object are both present and are read independently, so Author
        /// may be null whatever AuthorId holds. Samples are fixed 10-byte records.
        /// </summary>
        private Period ReadPeriodInternal()
        {
            return new Period()
            {
                Id = ReadInt64(),
                AuthorId = ReadInt64(),
                Name = ReadString(),
                Date = ReadDateTime(),
                Samples = ReadArray(ReadSample),
                Author = ReadUser()
            };
        }

        public ProgressReportToSession ReadProgressReportToSession()
        {
            return this.ReadObject<ProgressReportToSession>();
        }

        /// <summary>
        /// Same 24-byte shape as DeviceReportToSession, with ProgressReportId as the third id.
        /// </summary>
        private ProgressReportToSession ReadProgressReportToSessionInternal()
        {
            return new ProgressReportToSession()
            {
                Id = ReadInt64(),
                SessionId = ReadInt64(),
                ProgressReportId = ReadInt64()
            };
        }

        public ProgressReport ReadProgressReport()
        {
            return this.ReadObject<ProgressReport>();
        }

        /// <summary>
        /// The four string fields from ReferralDate to FinalAssessmentDate are nullable strings,
        /// not ticks, unlike Date, which uses ReadDateTime. The nested Patient, Referrer, Therapist
        /// and Condition objects follow the plain ids, and Sessions holds WorkRestSession objects.
        /// SessionNumbers here is a single nullable string rather than the int array used by
        /// DeviceReport, so the two report kinds differ in the buffer.
        /// </summary>
        private ProgressReport ReadProgressReportInternal()
        {
            return new ProgressReport()
            {
                Id = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                PatientId = ReadInt64(),
                ReferrerId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                ReferralDate = ReadString(),
                InitialTreatmentDate = ReadString(),
                InitialAssessmentDate = ReadString(),
                FinalAssessmentDate = ReadString(),
                ProblemsIdentifiedByTherapist = ReadString(),
                InitialAssessmentComments = ReadString(),
                FinalAssessmentComments = ReadString(),
                PrincipalTreatments = ReadString(),
                PrioritiesAndPatientGoals = ReadString(),
                CommentsRe = ReadString(),
                ViewMode = (ViewMode)ReadInt32(),
                Patient = ReadPatient(),
                Referrer = ReadReferrer(),
                Therapist = ReadUser(),
                Condition = ReadCondition(),
                Sessions = this.ReadArray(ReadWorkRestSession),
                SessionNumbers = ReadString()
            };
        }

        public Referrer ReadReferrer()
        {
            return ReadObject<Referrer>();
        }

        /// <summary>
        /// Three nullable strings follow the 64-bit Id, in the order Name, Phone, Address.
        /// </summary>
        private Referrer ReadReferrerInternal()
        {
            return new Referrer()
            {
                Id = ReadInt64(),
                Name = ReadString(),
                Phone = ReadString(),
                Address = ReadString()
            };
        }

        public SavedDevice ReadSavedDevice()
        {
            return this.ReadObject<SavedDevice>();
        }

        /// <summary>
        /// Address is an unsigned 64-bit number, not a string, and Pin is a nullable string.
        /// LastSeen and LastConnected are tick counts read through ReadDateTime.
        /// </summary>
        private SavedDevice ReadSavedDeviceInternal()
        {
            return new SavedDevice()
            {
                Id = ReadInt64(),
                Address = ReadUInt64(),
                Pin = ReadString(),
                Name = ReadString(),
                LastSeen = ReadDateTime(),
                LastConnected = ReadDateTime()
            };
        }

        public Session ReadSession()
        {
            return this.ReadObject<Session>();
        }

        /// <summary>
        /// Defines the shared session block of 22 members, from Id to Attachments. The same members
        /// in the same order end each of the seven session readers below, after their own leading
        /// fields, so any change to this block must be repeated in all eight places. The six ids
        /// are 64-bit; Number, Protocol, FOIS and PatientWeight are 32-bit. Patient, Therapist,
        /// Graph, Condition and PainType are nested objects that can each be null.
        /// </summary>
        private Session ReadSessionInternal()
        {
            return new Session()
            {
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(ReadAttachment)
            };
        }

        public Template ReadTemplate()
        {
            return this.ReadObject<Template>();
        }

        /// <summary>
        /// Channel1 and Channel2 here are Sample arrays, not channel objects. Trials is a 32-bit
        /// count read between LineWidth and the scale factors.
        /// </summary>
        private Template ReadTemplateInternal()
        {
            return new Template()
            {
                Id = ReadInt64(),
                AuthorId = ReadInt64(),
                Name = ReadString(),
                Date = ReadDateTime(),
                LineWidth = ReadDouble(),
                Trials = ReadInt32(),
                ScaleX = ReadDouble(),
                ScaleY = ReadDouble(),
                ScaleY2 = ReadDouble(),
                Channel1Name = ReadString(),
                Channel2Name = ReadString(),
                Channel1 = ReadArray(ReadSample),
                Channel2 = ReadArray(ReadSample),
                Author = ReadUser()
            };
        }

        /// <summary>
        /// Read for Therapist in sessions and progress reports, and for Author in Period and
        /// Template.
        /// </summary>
        public User ReadUser()
        {
            return this.ReadObject<User>();
        }

        /// <summary>
        /// The 64-bit Id is followed by ten nullable strings, from Login to SecretAnswer. Then come
        /// LastTemplateId as a second 64-bit value and EnteredPassword as a final string.
        /// </summary>
        private User ReadUserInternal()
        {
            return new User()
            {
                Id = ReadInt64(),
                Login = ReadString(),
                Password = ReadString(),
                Name = ReadString(),
                IdNumber = ReadString(),
                Address = ReadString(),
                PostCode = ReadString(),
                Country = ReadString(),
                Phone = ReadString(),
                SecretQuestion = ReadString(),
                SecretAnswer = ReadString(),
                LastTemplateId = ReadInt64(),
                EnteredPassword = ReadString()
            };
        }

        public EtsSession ReadEtsSession()
        {
            return this.ReadObject<EtsSession>();
        }

        /// <summary>
        /// The Ets-specific members come first: two EtsChannel objects, three durations, two 32-bit
        /// counts and five doubles. They are followed by the shared session block set out at
        /// ReadSessionInternal.
        /// </summary>
        private EtsSession ReadEtsSessionInternal()
        {
            return new EtsSession()
            {
                Channel1 = ReadEtsChannel(),
                Channel2 = ReadEtsChannel(),
                WorkTime = ReadTimeSpan(),
                RestTime = ReadTimeSpan(),
                StimTime = ReadTimeSpan(),
                Trials = ReadInt32(),
                ElectrodeDischargeTime = ReadInt32(),
                Rate = ReadDouble(),
                Width = ReadDouble(),
                RampUpDown = ReadDouble(),
                AverageTargetThreshold = ReadDouble(),
                AverageScore = ReadDouble(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(ReadAttachment)
            };
        }

        /// <summary>
        /// Read directly, and also for the session arrays of HomeReportEntry and DeviceReport.
        /// </summary>
        public DeviceSession ReadDeviceSession()
        {
            return this.ReadObject<DeviceSession>();
        }

        /// <summary>
        /// Two DeviceChannel objects, ClinicalMode and Program as 32-bit values, nine doubles and
        /// four durations come before the shared session block. EtsStimTime is the last of the four
        /// durations here.
        /// </summary>
        private DeviceSession ReadDeviceSessionInternal()
        {
            return new DeviceSession()
            {
                Channel1 = ReadDeviceChannel(),
                Channel2 = ReadDeviceChannel(),
                ClinicalMode = ReadInt32(),
                Program = ReadInt32(),
                AverageScore = ReadDouble(),
                AveragemA1 = ReadDouble(),
                AveragemA2 = ReadDouble(),
                AveragemA3 = ReadDouble(),
                AveragemA4 = ReadDouble(),
                Stim1 = ReadDouble(),
                Stim2 = ReadDouble(),
                Stim3 = ReadDouble(),
                Stim4 = ReadDouble(),
                EtsTime = ReadTimeSpan(),
                EmgTime = ReadTimeSpan(),
                StimTime = ReadTimeSpan(),
                EtsStimTime = ReadTimeSpan(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(ReadAttachment)
            };
        }

        public GameSession ReadGameSession()
        {
            return this.ReadObject<GameSession>();
        }

        /// <summary>
        /// Unlike the other session kinds, has no shared session block and no nested objects, only
        /// plain fields. The score is carried twice, as the nullable string Score and the 32-bit
        /// ScoreValue, and the two are read independently.
        /// </summary>
        private GameSession ReadGameSessionInternal()
        {
            return new GameSession()
            {
                Id = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Duration = ReadTimeSpan(),
                Game = ReadString(),
                Device = ReadString(),
                Score = ReadString(),
                ScoreValue = ReadInt32(),
                Difficulty = (Difficulty)ReadInt32(),
                LowEmg = ReadDouble(),
                MaxEmg = ReadDouble(),
                Notes = ReadString(),
                Unit = ReadString()
            };
        }

        public OpenDisplaySession ReadOpenDisplaySession()
        {
            return this.ReadObject<OpenDisplaySession>();
        }

        /// <summary>
        /// Only the two OpenDisplayChannel objects come before the shared session block.
        /// </summary>
        private OpenDisplaySession ReadOpenDisplaySessionInternal()
        {
            return new OpenDisplaySession()
            {
                Channel1 = ReadOpenDisplayChannel(),
                Channel2 = ReadOpenDisplayChannel(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(ReadAttachment)
            };
        }

        public SimplexSession ReadSimplexSession()
        {
            return this.ReadObject<SimplexSession>();
        }

        /// <summary>
        /// Opens with the same eleven doubles as DeviceChannel, from WorkAverage to
        /// AverageThreshold, then a 32-bit SessionCount and Unit, before the shared session block.
        /// These statistics are read straight into the session, not through a channel object with a
        /// type id.
        /// </summary>
        private SimplexSession ReadSimplexSessionInternal()
        {
            return new SimplexSession()
            {
                WorkAverage = ReadDouble(),
                WorkAverageDeviation = ReadDouble(),
                Peak = ReadDouble(),
                AverageOnset = ReadDouble(),
                ValidOnsets = ReadDouble(),
                RestAverage = ReadDouble(),
                RestAverageDeviation = ReadDouble(),
                Minimum = ReadDouble(),
                AverageRelease = ReadDouble(),
                ValidReleases = ReadDouble(),
                AverageThreshold = ReadDouble(),
                SessionCount = ReadInt32(),
                Unit = ReadString(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(ReadAttachment)
            };
        }

        public TemplatesSession ReadTemplatesSession()
        {
            return this.ReadObject<TemplatesSession>();
        }

        /// <summary>
        /// Two TemplatesChannel objects, each with its own type id and possibly null, come before
        /// the shared session block.
        /// </summary>
        private TemplatesSession ReadTemplatesSessionInternal()
        {
            return new TemplatesSession()
            {
                Channel1 = ReadTemplatesChannel(),
                Channel2 = ReadTemplatesChannel(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(ReadAttachment)
            };
        }

        public RalveTroSession ReadRalveTroSession()
        {
            return this.ReadObject<RalveTroSession>();
        }

        /// <summary>
        /// Field widths vary here and must match exactly. PulseWidth and TriggeredTrials are 16-bit
        /// unsigned. The seven one-byte fields (Frequency, WorkTime, EvenWorkTime, RestTime,
        /// StimTime, TrialsGoal and TrialsAchieved) each hold 0 to 255. Type, ChannelMode and Flags
        /// are 32-bit values cast to their enums, which accepts values the enums do not name.
        /// Reading any of these at the wrong width shifts every later field, including the shared
        /// session block.
        /// </summary>
        private RalveTroSession ReadRalveTroSessionInternal()
        {
            return new RalveTroSession()
            {
                Channel1 = ReadRalveTroChannel(),
                Channel2 = ReadRalveTroChannel(),
                Type = (RalveTroMode)ReadInt32(),
                ChannelMode = (RalveTroChannelMode)ReadInt32(),
                Flags = (RalveTroSessionFlags)ReadInt32(),
                PulseWidth = ReadUInt16(),
                Frequency = ReadByte(),
                WorkTime = ReadByte(),
                EvenWorkTime = ReadByte(),
                RestTime = ReadByte(),
                RampUp = ReadDouble(),
                RampDown = ReadDouble(),
                Delay = ReadDouble(),
                HoldTime = ReadDouble(),
                StimTime = ReadByte(),
                Thrs1 = ReadDouble(),
                Thrs2 = ReadDouble(),
                TrialsGoal = ReadByte(),
                TrialsAchieved = ReadByte(),
                AverageTriggerTime = ReadDouble(),
                TriggeredTrials = ReadUInt16(),
                AvgStim1 = ReadDouble(),
                AvgStim2 = ReadDouble(),
                AvgStim3 = ReadDouble(),
                AvgStim4 = ReadDouble(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(ReadAttachment)
            };
        }

        public WorkRestSession ReadWorkRestSession()
        {
            return this.ReadObject<WorkRestSession>();
        }

        /// <summary>
        /// WorkRestChannel objects open the body, followed by two durations, two 32-bit values and
        /// three doubles, then the shared session block. WorkTime and RestTime here are tick
        /// counts, unlike the one-byte WorkTime and RestTime of RalveTroSession.
        /// </summary>
        private WorkRestSession ReadWorkRestSessionInternal()
        {
            return new WorkRestSession()
            {
                Channel1 = ReadWorkRestChannel(),
                Channel2 = ReadWorkRestChannel(),
                WorkTime = ReadTimeSpan(),
                RestTime = ReadTimeSpan(),
                Trials = ReadInt32(),
                QualityOfLifeFactor = ReadInt32(),
                Force = ReadDouble(),
                Angle = ReadDouble(),
                ReleaseThreshold = ReadDouble(),
                Id = ReadInt64(),
                GraphId = ReadInt64(),
                PatientId = ReadInt64(),
                TherapistId = ReadInt64(),
                ConditionId = ReadInt64(),
                PainTypeId = ReadInt64(),
                Number = ReadInt32(),
                Date = ReadDateTime(),
                Protocol = (ProtocolType)ReadInt32(),
                Device = ReadString(),
                Comments = ReadString(),
                TotalTime = ReadTimeSpan(),
                HasTwoChannels = ReadBoolean(),
                Notes = ReadString(),
                FOIS = ReadInt32(),
                PatientWeight = ReadInt32(),
                Patient = ReadPatient(),
                Therapist = ReadUser(),
                Graph = ReadGraph(),
                Condition = ReadCondition(),
                PainType = ReadPainType(),
                Attachments = ReadArray(ReadAttachment)
            };
        }

        public EtsChannel ReadEtsChannel()
        {
            return this.ReadObject<EtsChannel>();
        }

        /// <summary>
        /// The statistics match OpenDisplayChannel one for one, with an extra Stim double in front.
        /// Unit sits fourth among them, after Average.
        /// </summary>
        private EtsChannel ReadEtsChannelInternal()
        {
            return new EtsChannel()
            {
                Stim = ReadDouble(),
                Minimum = ReadDouble(),
                Peak = ReadDouble(),
                Average = ReadDouble(),
                Unit = ReadString(),
                Median = ReadDouble(),
                DeviationPercent = ReadDouble(),
                LowerQuartile = ReadDouble(),
                UpperQuartile = ReadDouble(),
                StandardDeviation = ReadDouble(),
                Power = ReadDouble(),
                Mode = ReadDouble()
            };
        }

        public DeviceChannel ReadDeviceChannel()
        {
            return this.ReadObject<DeviceChannel>();
        }

        /// <summary>
        /// Eleven doubles, then Unit. The first ten match WorkRestChannel, but here
        /// AverageThreshold comes before Unit and nothing follows it.
        /// </summary>
        private DeviceChannel ReadDeviceChannelInternal()
        {
            return new DeviceChannel()
            {
                WorkAverage = ReadDouble(),
                WorkAverageDeviation = ReadDouble(),
                Peak = ReadDouble(),
                AverageOnset = ReadDouble(),
                ValidOnsets = ReadDouble(),
                RestAverage = ReadDouble(),
                RestAverageDeviation = ReadDouble(),
                Minimum = ReadDouble(),
                AverageRelease = ReadDouble(),
                ValidReleases = ReadDouble(),
                AverageThreshold = ReadDouble(),
                Unit = ReadString()
            };
        }

        public OpenDisplayChannel ReadOpenDisplayChannel()
        {
            return this.ReadObject<OpenDisplayChannel>();
        }

        /// <summary>
        /// Eleven members: three doubles, the Unit string, then seven doubles. EtsChannel and
        /// TemplatesChannel end with this same sequence.
        /// </summary>
        private OpenDisplayChannel ReadOpenDisplayChannelInternal()
        {
            return new OpenDisplayChannel()
            {
                Minimum = ReadDouble(),
                Peak = ReadDouble(),
                Average = ReadDouble(),
                Unit = ReadString(),
                Median = ReadDouble(),
                DeviationPercent = ReadDouble(),
                LowerQuartile = ReadDouble(),
                UpperQuartile = ReadDouble(),
                StandardDeviation = ReadDouble(),
                Power = ReadDouble(),
                Mode = ReadDouble()
            };
        }

        public TemplatesChannel ReadTemplatesChannel()
        {
            return this.ReadObject<TemplatesChannel>();
        }

        /// <summary>
        /// AverageDeviation, the one-byte HasNoTemplate flag and Score come before the statistics
        /// shared with OpenDisplayChannel. Every field is read whatever HasNoTemplate holds, so the
        /// layout never depends on it.
        /// </summary>
        private TemplatesChannel ReadTemplatesChannelInternal()
        {
            return new TemplatesChannel()
            {
                AverageDeviation = ReadDouble(),
                HasNoTemplate = ReadBoolean(),
                Score = ReadDouble(),
                Minimum = ReadDouble(),
                Peak = ReadDouble(),
                Average = ReadDouble(),
                Unit = ReadString(),
                Median = ReadDouble(),
                DeviationPercent = ReadDouble(),
                LowerQuartile = ReadDouble(),
                UpperQuartile = ReadDouble(),
                StandardDeviation = ReadDouble(),
                Power = ReadDouble(),
                Mode = ReadDouble()
            };
        }

        public RalveTroChannel ReadRalveTroChannel()
        {
            return this.ReadObject<RalveTroChannel>();
        }

        /// <summary>
        /// Six doubles, then TimeAboveThreshold as a 32-bit integer, with Unit last.
        /// </summary>
        private RalveTroChannel ReadRalveTroChannelInternal()
        {
            return new RalveTroChannel()
            {
                MaxThrs = ReadDouble(),
                MinThrs = ReadDouble(),
                AvgThrs = ReadDouble(),
                MaxWork = ReadDouble(),
                AvgWork = ReadDouble(),
                AvgBaseline = ReadDouble(),
                TimeAboveThreshold = ReadInt32(),
                Unit = ReadString()
            };
        }

        /// <summary>
        /// Read for the two channels of both HomeReportEntry and WorkRestSession.
        /// </summary>
        public WorkRestChannel ReadWorkRestChannel()
        {
            return this.ReadObject<WorkRestChannel>();
        }

        /// <summary>
        /// The longest channel record: ten doubles in the same order as DeviceChannel, then Unit,
        /// then fourteen doubles in work and rest pairs from WorkMode and RestMode to
        /// WorkUpperQuartile and RestUpperQuartile. With a null Unit it takes 24 × 8 + 1 = 193
        /// bytes after the type id.
        /// </summary>
        private WorkRestChannel ReadWorkRestChannelInternal()
        {
            return new WorkRestChannel()
            {
                WorkAverage = ReadDouble(),
                WorkAverageDeviation = ReadDouble(),
                Peak = ReadDouble(),
                AverageOnset = ReadDouble(),
                ValidOnsets = ReadDouble(),
                RestAverage = ReadDouble(),
                RestAverageDeviation = ReadDouble(),
                Minimum = ReadDouble(),
                AverageRelease = ReadDouble(),
                ValidReleases = ReadDouble(),
                Unit = ReadString(),
                WorkMode = ReadDouble(),
                RestMode = ReadDouble(),
                WorkMedian = ReadDouble(),
                RestMedian = ReadDouble(),
                WorkStandardDeviation = ReadDouble(),
                RestStandardDeviation = ReadDouble(),
                WorkPeak = ReadDouble(),
                RestPeak = ReadDouble(),
                WorkMinimum = ReadDouble(),
                RestMinimum = ReadDouble(),
                WorkLowerQuartile = ReadDouble(),
                RestLowerQuartile = ReadDouble(),
                WorkUpperQuartile = ReadDouble(),
                RestUpperQuartile = ReadDouble()
            };
        }
    }
}
