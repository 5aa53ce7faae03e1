/*
 * Treats a sequence of Sample points as a step function over time, where each Value holds from its
 * Time until the next sample's Time. The methods rely on samples being in ascending time order and
 * never sort them.
 */
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Models;

namespace ObnoTec
{
    public static class SampleExtensions
    {
        /// <summary>
        /// Computes the time-weighted mean up to time. Samples (0,2),(4,6) with time 10 give (2×4 +
        /// 6×6)/10 = 4.4. Any span before the first sample adds nothing but still counts in the
        /// divisor.
        /// </summary>
        public static double GetAverageThreshold(this IEnumerable<Sample> samples, double time)
        {
            if (samples.Count() == 0)
                return 0;

            var sum = 0.0;
            var value = -1.0;
            var prev = 0.0;
            foreach (var sample in samples)
            {
                if (value == -1)
                {
                    value = sample.Value;
                    prev = sample.Time;
                }
                else
                {
                    sum += value * (sample.Time - prev);
                    value = sample.Value;
                    prev = sample.Time;
                }
            }

            sum += value * (time - prev);
            return sum / time;
        }

        /// <summary>
        /// The first sample's value is taken even if it lies after time. Later samples apply once
        /// their Time is at or before time, so with (0,2),(4,6), time 4 gives 6.
        /// </summary>
        public static double GetThresholdAt(this IEnumerable<Sample> samples, double time)
        {
            if (samples.Count() == 0)
                return 0;

            var value = -1.0;
            foreach (var sample in samples)
            {
                if (value == -1)
                    value = sample.Value;
                else if (sample.Time > time)
                {
                    break;
                }
                else
                    value = sample.Value;
            }
            return value;
        }

        public static double GetMaxTime(this IEnumerable<Sample> samples)
        {
            if (samples == null || samples.Count() == 0)
                return 0;

            return samples.Last().Time;
        }

        public static double GetMaxValue(this IEnumerable<Sample> samples)
        {
            if (samples == null || samples.Count() == 0)
                return 0;

            return samples.Max(s=> s.Value);
        }

        /// <summary>
        /// Appends only when the value changes: values 3, 3, 5 at times 0, 1, 2 store (0,3) and
        /// (2,5).
        /// </summary>
        public static void AddStim(this ICollection<Sample> samples, double time, double value)
        {
            if (samples.Count == 0 || samples.Last().Value != value)
                samples.Add(new Sample(time, value));
        }

        public static Sample[] Rescale(this IEnumerable<Sample> samples, double time, double value)
        {
            return samples.Select(s => new Sample(s.Time * time, s.Value * value, s.Type)).ToArray();
        }

        /// <summary>
        /// An empty sequence also counts as zero.
        /// </summary>
        public static bool IsNullOrZero(this IEnumerable<Sample> samples)
        {
            return samples == null || samples.All(s => s.Value == 0);
        }
    }
}
