/*
 * Holds one day's summary as plain settable values. DailyEntry carries the date, mode, program,
 * current and stimulation averages, durations and trial counts. Two DailyEntryChannel records hold
 * per-channel work, rest, onset, release and threshold statistics. No property validates or
 * converts its input, and ModeName is the only computed value.
 */
namespace ObnoTec.Communication
{
    public class DailyEntryChannel
    {
        public double WorkAverage { get; set; }
        public double WorkAverageDeviation { get; set; }
        public double RestAverage { get; set; }
        public double RestAverageDeviation { get; set; }
        public double AverageOnset { get; set; }
        public double AverageRelease { get; set; }
        public double Peak { get; set; }
        public double Minimum { get; set; }
        public double AverageThreshold { get; set; }
        public int ValidOnsets { get; set; }
        public int ValidReleases { get; set; }
        public bool InPressureMode { get; set; }
    }

    public class DailyEntry
    {
        public int InitialPacket { get; set; }
        public int InitialChannel { get; set; }
        public System.DateTime Date { get; set; }
        public DailyEntryChannel Channel1 { get; set; }
        public DailyEntryChannel Channel2 { get; set; }
        public ClinicalMode ClinicalMode { get; set; }
        public int Program { get; set; }
        public double AveragemA1 { get; set; }
        public double AveragemA2 { get; set; }
        public double AveragemA3 { get; set; }
        public double AveragemA4 { get; set; }
        public double Stim1 { get; set; }
        public double Stim2 { get; set; }
        public double Stim3 { get; set; }
        public double Stim4 { get; set; }
        public double AverageScore { get; set; }
        public System.TimeSpan EtsStimTime { get; set; }
        public System.TimeSpan EtsTime { get; set; }
        public System.TimeSpan EmgTime { get; set; }
        public System.TimeSpan StimTime { get; set; }
        public System.TimeSpan SessionTime { get; set; }
        public int Sessions { get; set; }
        public int Trials { get; set; }
        public int TrialsPassed { get; set; }

        /// <summary>
        /// Recomputed on every read from ClinicalMode and Program through DeviceHelper.GetModeName,
        /// so it follows later changes to either property.
        /// </summary>
        public string ModeName
        {
            get { return DeviceHelper.GetModeName(ClinicalMode, Program); }
        }

        /// <summary>
        /// Both channel records are created here, so a fresh entry starts with non-null channels,
        /// although the setters can later replace them with null.
        /// </summary>
        public DailyEntry()
        {
            Channel1 = new DailyEntryChannel();
            Channel2 = new DailyEntryChannel();
        }
    }
}
