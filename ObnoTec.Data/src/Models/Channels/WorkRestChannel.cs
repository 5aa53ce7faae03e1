/*
 * Computes work and rest EMG statistics for one channel from a time-ordered sample array.
 * SampleType flags on each sample mark work (MVC) versus rest, trial start and end markers, and
 * impedance or disconnected samples, which are left out of the averages. CalculateStatistics
 * derives peak, minimum, averages and mean absolute deviations itself, then calls
 * CalculateOnsetsAndReleases. NewCalculateStatistics instead copies a wider set of figures from
 * StatisticsCalculator, and NewCalculateOnsetsAndReleases is a separate call that takes its
 * release threshold from the caller. The derived properties turn stored figures into percentages,
 * ranges and ratios, and each ratio gives 0 when its divisor is zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Data;

namespace ObnoTec.Models.Channels
{
    public class WorkRestChannel : IPacketable
    {
        public WorkRestChannel()
        {
            Unit = "µV";
        }

        public double WorkAverage { get; set; }

        public double WorkAverageDeviation { get; set; }

        [Ignore]
        public double WorkMode { get; set; }

        [Ignore]
        public double WorkMedian { get; set; }

        public double Peak { get; set; }

        [Ignore]
        public double WorkStandardDeviation { get; set; }

        public double AverageOnset { get; set; }

        public double ValidOnsets { get; set; }


        public double RestAverage { get; set; }

        public double RestAverageDeviation { get; set; }

        [Ignore]
        public double RestMode { get; set; }

        [Ignore]
        public double RestMedian { get; set; }

        public double Minimum { get; set; }

        [Ignore]
        public double RestStandardDeviation { get; set; }

        public double AverageRelease { get; set; }

        public double ValidReleases { get; set; }

        public string Unit { get; set; }

        /// <summary>
        /// Gives the deviation as a percent of the mean, e.g. average 50 with deviation 5 gives 10.
        /// </summary>
        public double WorkAverageDeviationPercent { get { return WorkAverage == 0 ? 0 : 100 * WorkAverageDeviation / WorkAverage; } }

        public double RestAverageDeviationPercent { get { return RestAverage == 0 ? 0 : 100 * RestAverageDeviation / RestAverage; } }

        [Ignore]
        public double Range { get { return Peak - Minimum; } }

        [Ignore]
        public double WorkPeak { get; set; }

        [Ignore]
        public double RestPeak { get; set; }

        [Ignore]
        public double WorkMinimum { get; set; }

        [Ignore]
        public double RestMinimum { get; set; }

        [Ignore]
        public double WorkRange { get { return WorkPeak - WorkMinimum; } }

        [Ignore]
        public double RestRange { get { return RestPeak - RestMinimum; } }

        [Ignore]
        public double WorkLowerQuartile { get; set; }

        [Ignore]
        public double RestLowerQuartile { get; set; }

        [Ignore]
        public double WorkUpperQuartile { get; set; }

        [Ignore]
        public double RestUpperQuartile { get; set; }

        /// <summary>
        /// This is a ratio, not a percent, and both work and rest divide by the overall Peak, e.g.
        /// WorkAverage 40 and Peak 200 give 0.2.
        /// </summary>
        [Ignore]
        public double WorkMvc { get { return Peak == 0 ? 0 : WorkAverage / Peak; } }

        [Ignore]
        public double RestMvc { get { return Peak == 0 ? 0 : RestAverage / Peak; } }

        [Ignore]
        public double WorkInterQuartileRange { get { return WorkUpperQuartile - WorkLowerQuartile; } }

        [Ignore]
        public double RestInterQuartileRange { get { return RestUpperQuartile - RestLowerQuartile; } }

        /// <summary>
        /// Shows the average release with one decimal only when at least one release was found and
        /// the average is under 2; otherwise, including when no release was found, the text is
        /// "&gt; 2 sec".
        /// </summary>
        public string AverageReleaseText { get { return ValidReleases > 0 && AverageRelease < 2 ? AverageRelease.ToString("0.0") : "> 2 sec"; } }

        public void CalculateStatistics(Sample[] emg)
        {
            // if you change this calculation be sure to change the other CalculateStatistic method if necessary
            if (emg == null || emg.Length == 0)
                return;
            // A null or empty array has already returned with every property unchanged. Peak and
            // Minimum cover all samples, including impedance or disconnected ones, unlike the
            // averages below.
            Peak = emg.Max(x => x.Value);
            Minimum = emg.Min(x => x.Value);

            // Holds the time of the latest start marker. The initial 10000 keeps samples seen
            // before any start marker out of both averages unless their time exceeds 10001.
            double stopLastTrial = 10000.0;
            List<double> workaverages = new List<double>();
            List<double> restaverages = new List<double>();
            foreach (Sample sample in emg)
            {
                SampleType eType = sample.Type;
                // Impedance or disconnected samples are skipped completely, so they also cannot
                // move stopLastTrial.
                if ((eType & (SampleType.Impedance | SampleType.Disconnected)) == 0)
                {
                    if ((sample.Type & SampleType.MarkerStart) == SampleType.MarkerStart)
                        stopLastTrial = sample.Time;
                    // Only samples more than 1 after the latest start marker count, e.g. a start
                    // at 5.0 admits 6.1 but not 5.8; MVC-flagged samples go to work and all others
                    // to rest.
                    if (sample.Time - stopLastTrial > 1.0/*MAX_CALCULATION_INTERVAL*/)
                    {
                        if ((eType & SampleType.MVC) == SampleType.MVC)
                            workaverages.Add(sample.Value);
                        else
                            restaverages.Add(sample.Value);
                    }
                }
            }
            // don't try to take average if no samples
            if (workaverages.Count > 0)
            {
                // An empty list leaves the earlier average and deviation in place rather than
                // setting them to zero.
                WorkAverage = workaverages.Average();
                // Mean absolute deviation, e.g. values 2, 4 and 9 average 5 and give a deviation
                // of (3+1+4)/3 = 2.67.
                WorkAverageDeviation = workaverages.Average(x => Math.Abs(x - WorkAverage));
            }
            if (restaverages.Count > 0)
            {
                RestAverage = restaverages.Average();
                RestAverageDeviation = restaverages.Average(x => Math.Abs(x - RestAverage));
            }
            CalculateOnsetsAndReleases(emg);
        }

        /// <summary>
        /// For each work trial that opens on a sample flagged both MVC and MarkerStart, measures
        /// how long the signal takes to rise after the start and to fall after the end. The onset
        /// threshold is 75% of the mean level over one time unit after a settling interval, and the
        /// release threshold is half of that, 37.5%.
        /// </summary>
        private void CalculateOnsetsAndReleases(Sample[] emg)
        {
            // if you change this calculation be sure to change the other Calculate method if necessary
            const double ONSET_THRESHOLD_PERCENT = 0.75;
            const double RELEASE_THRESHOLD_PERCENT = ONSET_THRESHOLD_PERCENT / 2;
            const double LIMIT_SHORT_CONTRACTION = 2.9;

            List<double> onsets = new List<double>();
            List<double> releases = new List<double>();
            for (int i = 0; i < emg.Length; i++)
            {
                if ((emg[i].Type & (SampleType.MVC | SampleType.MarkerStart)) == (SampleType.MVC | SampleType.MarkerStart))
                {
                    int indexOfEndOfWorkTrial = i;
                    // The trial extends while the following samples stay MVC-flagged, so
                    // indexOfEndOfWorkTrial ends on the last of them.
                    while (indexOfEndOfWorkTrial < emg.Length - 1 && (emg[indexOfEndOfWorkTrial + 1].Type & SampleType.MVC)== SampleType.MVC)
                        indexOfEndOfWorkTrial++;
                    double workingTime = emg[indexOfEndOfWorkTrial].Time - emg[i].Time;
                    // Trials shorter than 2.9 settle for 1 before measuring and longer ones for 2,
                    // e.g. a 5.0-long trial starting at 10 is measured from 12.
                    int calcInterval = (workingTime < LIMIT_SHORT_CONTRACTION) ? 1 : 2;
                    double startWorkingMarkerTime = emg[i].Time;
                    double endWorkingMarkerTime = startWorkingMarkerTime + calcInterval;
                    double endOfWorkingTrialTime = emg[indexOfEndOfWorkTrial].Time;
                    double endActivationMarkerTime = endOfWorkingTrialTime + calcInterval;
                    double totalAct = 0.0;
                    int numAvgAct = 0;
                    // Averages valid samples from endWorkingMarkerTime up to, but not including,
                    // one unit later (e.g. 12 to 13). These samples need not be MVC-flagged.
                    for (int j = i; j < emg.Length && emg[j].Time < endWorkingMarkerTime + 1.0 /*TIMESTEP*/; j++)
                    {
                        Sample s = emg[j];
                        if ((s.Type & (SampleType.Impedance | SampleType.Disconnected)) == 0 && s.Time >= endWorkingMarkerTime)
                        {
                            totalAct += s.Value;
                            numAvgAct++;
                        }
                    }
                    totalAct /= numAvgAct;
                    double reqThreshold = totalAct * ONSET_THRESHOLD_PERCENT;
                    double releaseThreshold = totalAct * RELEASE_THRESHOLD_PERCENT;
                    // Onset is the first valid sample above the threshold before
                    // endWorkingMarkerTime, stored as time since the start marker; if none is
                    // found, nothing is added.
                    for (int j = i; j < emg.Length && emg[j].Time < endWorkingMarkerTime; j++)
                    {
                        Sample s = emg[j];
                        if ((s.Type & (SampleType.Impedance | SampleType.Disconnected)) == 0 && s.Value > reqThreshold)
                        {
                            // found it
                            onsets.Add(s.Time - startWorkingMarkerTime);
                            break;
                        }
                    }
                    // k starts at the trial's last sample, so the outer loop's i++ continues after
                    // the trial even when no release search runs.
                    int k = indexOfEndOfWorkTrial;

                    // Release is sought only when the trial's last MVC sample also carries
                    // MarkerEnd; it is the first valid sample below the release threshold within
                    // calcInterval after the trial end.
                    if ((emg[indexOfEndOfWorkTrial].Type & (SampleType.MVC | SampleType.MarkerEnd)) ==
                        (SampleType.MVC | SampleType.MarkerEnd))
                    {

                        for (; k < emg.Length && emg[k].Time < endActivationMarkerTime; k++)
                        {
                            Sample s = emg[k];
                            if ((s.Type & (SampleType.Impedance | SampleType.Disconnected)) == 0 && s.Value < releaseThreshold)
                            {
                                releases.Add(s.Time - endOfWorkingTrialTime);
                                break;
                            }
                        }
                    }
                    i = k;  // skip this activation region
                }
            }
            // Counts the trials with a detected onset or release; each average keeps its earlier
            // value when its count is zero.
            ValidOnsets = onsets.Count;
            ValidReleases = releases.Count;
            if (ValidOnsets > 0)
                AverageOnset = onsets.Average();
            if (ValidReleases > 0)
                AverageRelease = releases.Average();
        }

        /// <summary>
        /// Copies figures from StatisticsCalculator.Calculate instead of computing them here, and
        /// leaves the onset and release properties unchanged.
        /// </summary>
        public void NewCalculateStatistics(Sample[] emg)
        {
            if (emg == null || emg.Length == 0)
                return;
            StatisticsCalculator statistics = StatisticsCalculator.Calculate(emg);
            Minimum = statistics.Minimum;
            Peak = statistics.Peak;

            WorkAverage = statistics.WorkAverage;
            WorkAverageDeviation = statistics.WorkAverageDeviation;

            RestAverage = statistics.RestAverage;
            RestAverageDeviation = statistics.RestAverageDeviation;
            WorkMode = statistics.WorkMode;
            RestMode = statistics.RestMode;
            WorkMedian = statistics.WorkMedian;
            RestMedian = statistics.RestMedian;
            WorkPeak = statistics.WorkPeak;
            RestPeak = statistics.RestPeak;
            WorkMinimum = statistics.WorkMinimum;
            RestMinimum = statistics.RestMinimum;
            WorkLowerQuartile = statistics.WorkLowerQuartile;
            RestLowerQuartile = statistics.RestLowerQuartile;
            WorkUpperQuartile = statistics.WorkUpperQuartile;
            RestUpperQuartile = statistics.RestUpperQuartile;
            WorkStandardDeviation = statistics.WorkStandardDeviation;
            RestStandardDeviation = statistics.RestStandardDeviation;
        }

        /// <summary>
        /// Walks trials the same way as CalculateOnsetsAndReleases, but the release threshold comes
        /// from the caller. The onset threshold is the lower-quartile value of the measuring window
        /// instead of 75% of its mean.
        /// </summary>
        public void NewCalculateOnsetsAndReleases(Sample[] emg, double releaseThreshold)
        {
            if (emg == null || emg.Length == 0)
                return;
            List<double> onsets = new List<double>();
            List<double> releases = new List<double>();
            List<double> workingSamples = new List<double>();
            for (int i = 0; i < emg.Length; i++)
            {
                if ((emg[i].Type & (SampleType.MVC | SampleType.MarkerStart)) == (SampleType.MVC | SampleType.MarkerStart))
                {
                    int indexOfEndOfWorkTrial = i;
                    while (indexOfEndOfWorkTrial < emg.Length - 1 && (emg[indexOfEndOfWorkTrial + 1].Type & SampleType.MVC) == SampleType.MVC)
                        indexOfEndOfWorkTrial++;
                    double workingTime = emg[indexOfEndOfWorkTrial].Time - emg[i].Time;
                    // Uses the same 2.9 cutoff as LIMIT_SHORT_CONTRACTION in the other method.
                    int calcInterval = (workingTime < 2.9) ? 1 : 2;
                    double startWorkingMarkerTime = emg[i].Time;
                    double endWorkingMarkerTime = startWorkingMarkerTime + calcInterval;
                    double endOfWorkingTrialTime = emg[indexOfEndOfWorkTrial].Time;
                    double endActivationMarkerTime = endOfWorkingTrialTime + calcInterval;
                    // workingSamples is reused across trials, so it must be emptied for each one.
                    workingSamples.Clear();
                    for (int j = i; j < emg.Length && emg[j].Time < endWorkingMarkerTime + 1.0 /*TIMESTEP*/; j++)
                    {
                        Sample s = emg[j];
                        if ((s.Type & (SampleType.Impedance | SampleType.Disconnected)) == 0 && s.Time >= endWorkingMarkerTime)
                        {
                            workingSamples.Add(s.Value);
                        }
                    }
                    // NaN and infinite values are dropped before sorting so they cannot land at
                    // the quartile position.
                    workingSamples.RemoveAll(v => double.IsNaN(v) || double.IsInfinity(v));
                    workingSamples.Sort();
                    // Takes the element at index Count/4 of the sorted values, e.g. 8 values give
                    // index 2, the third smallest; an empty window gives 0, so any valid sample
                    // above 0 counts as an onset.
                    double reqThreshold = workingSamples.Count == 0 ? 0 : workingSamples[workingSamples.Count / 4];
                    for (int j = i; j < emg.Length && emg[j].Time < endWorkingMarkerTime; j++)
                    {
                        Sample s = emg[j];
                        if ((s.Type & (SampleType.Impedance | SampleType.Disconnected)) == 0 && s.Value > reqThreshold)
                        {
                            // found it
                            onsets.Add(s.Time - startWorkingMarkerTime);
                            break;
                        }
                    }
                    int k = indexOfEndOfWorkTrial;

                    if ((emg[indexOfEndOfWorkTrial].Type & (SampleType.MVC | SampleType.MarkerEnd)) ==
                        (SampleType.MVC | SampleType.MarkerEnd))
                    {

                        for (; k < emg.Length && emg[k].Time < endActivationMarkerTime; k++)
                        {
                            Sample s = emg[k];
                            if ((s.Type & (SampleType.Impedance | SampleType.Disconnected)) == 0 && s.Value < releaseThreshold)
                            {
                                releases.Add(s.Time - endOfWorkingTrialTime);
                                break;
                            }
                        }
                    }
                    i = k;  // skip this activation region
                }
            }
            ValidOnsets = onsets.Count;
            ValidReleases = releases.Count;
            if (ValidOnsets > 0)
                AverageOnset = onsets.Average();
            if (ValidReleases > 0)
                AverageRelease = releases.Average();
        }
    }
}
