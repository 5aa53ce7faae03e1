/*
 * Holds threshold, work and baseline figures for one channel, with Unit starting as microvolts.
 * The read-only properties give the stored values again under other names.
 */
namespace ObnoTec.Models.Channels
{
    public class RalveTroChannel : IPacketable
    {
        public RalveTroChannel()
        {
            Unit = "µV";
        }

        public double MaxThrs { get; set; }

        public double MinThrs { get; set; }

        public double AvgThrs { get; set; }

        public double MaxWork { get; set; }

        public double AvgWork { get; set; }

        public double AvgBaseline { get; set; }

        public int TimeAboveThreshold { get; set; }

        public string Unit { get; set; }

        public int WorkRatio
        {
            // Truncates to a whole percent, e.g. AvgWork 30 and MaxWork 120 give 25; a zero
            // MaxWork gives 0 instead of being used as a divisor.
            get { return MaxWork == 0 ? 0 : (int)((AvgWork * 100)/MaxWork); }
        }

        public double WorkAverage { get { return AvgWork; } }

        public double Peak { get { return MaxWork; } }

        public double AverageThreshold { get { return AvgThrs; } }

        public double MinThreshold { get { return MinThrs; } }

        public double MaxThreshold { get { return MaxThrs; } }
    }
}
