/*
 * Computes summary statistics for a series of samples, optionally limited to a start and end time:
 * overall, work and rest peaks, minimums, averages, medians, quartiles, modes and deviations, plus
 * the area under the sample curve as Power. Calculate does one pass over the sample range to
 * gather extremes, sums and value buckets, then sorts the buckets and hands them to the private
 * helpers, which all expect sorted, finite lists. Flagged samples are left out of every statistic
 * but still count toward Power.
 */
using ObnoTec.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec
{
    /// <summary>
    /// Holds one set of results; instances are built by Calculate, and a new instance with no
    /// samples has every value at zero.
    /// </summary>
    public class StatisticsCalculator
    {
        public double Minimum { get; private set; }
        public double Peak { get; private set; }
        public double Average { get; private set; }
        public double Median { get; private set; }
        public double DeviationPercent { get; private set; }

        public double LowerQuartile { get; private set; }
        public double UpperQuartile { get; private set; }
        public double StandardDeviation { get; private set; }

        public double Power { get; private set; }

        public double Mode { get; private set; }

        public double WorkAverage { get; set; }
        public double WorkAverageDeviation { get; set; }

        public double RestAverage { get; set; }
        public double RestAverageDeviation { get; set; }

        public double WorkMode { get; set; }
        public double RestMode { get; set; }

        public double WorkPeak { get; set; }
        public double RestPeak { get; set; }
        
        public double WorkMinimum { get; set; }
        public double RestMinimum { get; set; }
        
        public double WorkMedian { get; set; }
        public double RestMedian { get; set; }
        
        public double WorkLowerQuartile { get; private set; }
        public double RestLowerQuartile { get; private set; }

        public double WorkUpperQuartile { get; private set; }
        public double RestUpperQuartile { get; private set; }

        public double WorkStandardDeviation { get; private set; }
        public double RestStandardDeviation { get; private set; }

        /// <summary>
        /// Null or empty input returns an all-zero result. Time bounds are turned into indices
        /// first, and the loop covers indices from startIndex up to but not including endIndex.
        /// </summary>
        public static StatisticsCalculator Calculate(ICollection<Sample> samples, double? startTime = null, double? endTime = null)
        {
            if (samples == null || samples.Count == 0)
                return new StatisticsCalculator();
            var startIndex = startTime == null ? 0 : SampleHelper.SkipToTime(samples, startTime.Value, 0);
            var endIndex = endTime == null ? samples.Count : SampleHelper.SkipToTime(samples, endTime.Value, startIndex);

            try
            {
                var calc = new StatisticsCalculator();
                var nonZeroAverage = 0d;
                var startSampleTime = startTime == null ? samples.First().Time : startTime.Value;
                var endSampleTime = endTime == null ? samples.GetMaxTime() : endTime.Value;

                // This count only sizes the lists; it is reset below to count the samples that are
                // not flagged.
                var count = endIndex - startIndex;

                List<double> intensities = new List<double>(count);
                List<double> workIntensities = new List<double>(count/2);
                List<double> restIntensities = new List<double>(count/2);

                // Peaks start at 0, so negative values never become a peak, and minimums start at
                // double.MaxValue so an untouched minimum can be spotted and reported as 0 later.
                double peak = 0, workPeak = 0, restPeak = 0;
                double minimum = double.MaxValue, workMinimum = double.MaxValue, restMinimum = double.MaxValue;
                double workAverage = 0, restAverage = 0;
                
                var pt = startSampleTime;
                //Find last entry before start time for aligning area calculations
                double ps = 0;
                // When the range starts after the first sample, the starting height for the Power
                // area comes from MathHelper.Lerp over the previous and first samples, at the
                // fraction of their gap where the start time falls; for samples at 1.0 and 2.0 and
                // a start of 1.5 that fraction is 0.5. Otherwise the area starts from 0.
                if (startIndex > 0 && startIndex < samples.Count)
                {
                    Sample last = samples.ElementAt(startIndex - 1);
                    Sample first = samples.ElementAt(startIndex);
                    var dif = first.Time - last.Time;
                    ps =  dif == 0 ? 0 : MathHelper.Lerp(last.Value, first.Value, (startSampleTime - last.Time) / dif);
                }

                // Work and rest buckets only take samples more than one time unit after the latest
                // SetValue sample; for example, after a SetValue at 5.0, a sample at 5.8 is
                // skipped and one at 6.2 is kept. Before any SetValue sample, this starting value
                // keeps out every sample with a time up to 10001.
                var lastValidTime = 10000d;
                count = 0;
                for (int index = startIndex; index < endIndex; index++)
                {
                    var sample = samples.ElementAt(index);
                    var value = sample.Value;
                    var time = sample.Time;
                    var type = sample.Type;

                    if((type & SampleType.Flagged) == 0)
                    {
                        if (peak < value) peak = value;
                        // Only positive values can set a minimum, so zero and negative readings
                        // never become the minimum.
                        if (minimum > value && value > 0) minimum = value;
                        //Work
                        if ((type & SampleType.Work) == SampleType.Work)
                        {
                            if (workPeak < value) workPeak = value;
                            if (workMinimum > value && value > 0) workMinimum = value;
                        }
                        //Rest
                        else
                        {
                            if (restPeak < value) restPeak = value;
                            if (restMinimum > value && value > 0) restMinimum = value;
                        }

                        //Always add the samples into the value buffer to calculate median, mode, and standard deviation
                        //Add all ON and OFF's to work/rest buckets for statistic calculations
                        //Ignore values immediately after an on/off event
                        intensities.Add(value);
                        // A SetValue sample moves the window before the check below, so that
                        // sample itself is never added to a work or rest bucket.
                        if((type & SampleType.SetValue) == SampleType.SetValue)
                            lastValidTime = time;                            
                        if(time - lastValidTime > 1)
                        {
                            // A sample without the Work flag goes into the rest bucket.
                            if ((type & SampleType.Work) == SampleType.Work)
                            {
                                workIntensities.Add(value);
                                workAverage += value;
                            }
                            else
                            {
                                restIntensities.Add(value);
                                restAverage += value;
                            }
                        }

                        nonZeroAverage += value;
                        count++;
                    }
                    
                    //Calculate total power output by integrating the equation
                    calc.Power += ((time - pt) * (ps + value)) / 2;
                    pt = time;
                    ps = value;
                }

                //Average
                if(count != 0) calc.Average = nonZeroAverage / count;
                // Averages are taken from sums made before NaN and infinite values are removed, so
                // they still include such values while the sorted statistics do not.
                if (workIntensities.Count != 0) calc.WorkAverage = workAverage / workIntensities.Count;
                if (restIntensities.Count != 0) calc.RestAverage = restAverage / restIntensities.Count;

                intensities.RemoveAll(v => double.IsNaN(v) || double.IsInfinity(v));
                workIntensities.RemoveAll(v => double.IsNaN(v) || double.IsInfinity(v));
                restIntensities.RemoveAll(v => double.IsNaN(v) || double.IsInfinity(v));
                // Sorting is required: the median, quartile and mode helpers all read positions in
                // a sorted list.
                intensities.Sort();
                workIntensities.Sort();
                restIntensities.Sort();

                calc.WorkAverageDeviation = GetAverageDeviation(workIntensities, calc.WorkAverage);
                calc.RestAverageDeviation = GetAverageDeviation(restIntensities, calc.RestAverage);
                calc.WorkStandardDeviation = GetStandardDeviation(workIntensities, calc.WorkAverage);
                calc.RestStandardDeviation = GetStandardDeviation(restIntensities, calc.RestAverage);
                calc.StandardDeviation = GetStandardDeviation(intensities, calc.Average);
                calc.Mode = GetMode(intensities);
                calc.Median = GetMedian(intensities);
                calc.LowerQuartile = GetLowerQuartile(intensities);
                calc.UpperQuartile = GetUpperQuartile(intensities);

                calc.WorkMode = GetMode(workIntensities);
                calc.RestMode = GetMode(restIntensities);
                calc.WorkMedian = GetMedian(workIntensities);
                calc.RestMedian = GetMedian(restIntensities);
                calc.WorkLowerQuartile = GetLowerQuartile(workIntensities);
                calc.RestLowerQuartile = GetLowerQuartile(restIntensities);
                calc.WorkUpperQuartile = GetUpperQuartile(workIntensities);
                calc.RestUpperQuartile = GetUpperQuartile(restIntensities);

                //Deviation
                nonZeroAverage = 0;
                // When samples remain after the range, the area is extended from the last sample
                // in the range to the end time, using the first sample past the range for the
                // closing height.
                if (endIndex < samples.Count)
                {
                    Sample last = samples.ElementAt(endIndex);
                    var dif = last.Time - pt;
                    var pc = dif == 0 ? 0 : MathHelper.Lerp(ps, last.Value, (endSampleTime - pt) / dif);
                    calc.Power += ((endSampleTime - pt) * (ps + pc)) / 2;
                }
                // Mean absolute deviation from the overall average over the samples that are not
                // flagged, then divided by that average; samples 8 and 12 with average 10 give 2 /
                // 10 = 0.2.
                for (int index = startIndex; index < endIndex; index++)
                {
                    var value = samples.ElementAt(index).Value;
                    if ((samples.ElementAt(index).Type & SampleType.Flagged) == 0)
                        nonZeroAverage += Math.Abs(calc.Average - value);
                }
                if (count != 0 && calc.Average != 0)
                    calc.DeviationPercent = (nonZeroAverage / count) / calc.Average;
                    

                //Min/max
                calc.Minimum = minimum == double.MaxValue ? 0 : minimum;
                calc.WorkMinimum = workMinimum == double.MaxValue ? 0 : workMinimum;
                calc.RestMinimum = restMinimum == double.MaxValue ? 0 : restMinimum;
                calc.Peak = peak;
                calc.WorkPeak = workPeak;
                calc.RestPeak = restPeak;

                return calc;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Population standard deviation, dividing by the count rather than count minus one; {2, 4}
        /// with average 3 gives sqrt((1 + 1) / 2) = 1.
        /// </summary>
        private static double GetStandardDeviation(List<double> values, double average)
        {

            if (values.Count == 0)
                return 0;

            double cnt = 0;
            foreach (var value in values)
            {
                double variance = value - average;
                cnt += variance * variance;
            }
            return Math.Sqrt(cnt / values.Count);
        }

        /// <summary>
        /// Expects a sorted list. With an even count the two middle values are averaged: {1, 2, 3,
        /// 4} gives pos 2 and (3 + 2) / 2 = 2.5.
        /// </summary>
        private static double GetMedian(List<double> values)
        {
            if (values.Count == 0)
                return 0;

            int pos = values.Count / 2;

            if (values.Count % 2 == 0)
                return (double)(values[pos] + values[pos - 1]) / 2.0;

            return (double)values[pos];
        }

        /// <summary>
        /// Picks the element at index Count / 4 of a sorted list with no interpolation; {1, 2, 3,
        /// 4} gives index 1, value 2, and a single value is its own quartile.
        /// </summary>
        private static double GetLowerQuartile(List<double> values)
        {
            int pos = values.Count / 4;
            return values.Count == 0 ? 0 : values[pos];
        }

        /// <summary>
        /// Picks the element at index Count * 3 / 4; {1, 2, 3, 4} gives index 3, value 4, which is
        /// always in range because 3/4 of Count stays below Count.
        /// </summary>
        private static double GetUpperQuartile(List<double> values)
        {
            int pos = values.Count * 3 / 4;
            return values.Count == 0 ? 0 : values[pos];
        }

        /// <summary>
        /// Counts runs of equal values in a sorted list and keeps the longest. Because only a
        /// strictly longer run replaces the current one, ties go to the smallest value: {1, 1, 2,
        /// 2} gives 1.
        /// </summary>
        private static double GetMode(List<double> values)
        {
            if (values.Count == 0)
                return 0;

            double current = 0;
            int max = 0;

            double comparisonValue = 0;
            int count = 0;
            foreach (var value in values)
            {
                if (value == comparisonValue)
                {
                    count++;
                }
                else
                {
                    comparisonValue = value;
                    count = 1;
                }

                if (count > max)
                {
                    current = comparisonValue;
                    max = count;
                }
            }
            return current;
        }

        /// <summary>
        /// Mean absolute distance from the given average, 0 for an empty list.
        /// </summary>
        private static double GetAverageDeviation(List<double> values, double average)
        {
            return values.Count == 0 ? 0 : values.Average(v => Math.Abs(v - average));
        }
    }
}
