/*
 * Maps a time window onto indexes of a sample list sorted by time, comparing in Sample's 1e-4 s
 * units after ConvertTime. In each method, a binary search only narrows where a short linear scan
 * begins, and the scan decides the answer.
 */
using System;
using ObnoTec.Models;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec {

    public static class SampleHelper {

        public static int FindFirst(double scale, double offset, double thickness, IList<Sample> data)
        {
            // The left edge is offset minus thickness/scale seconds; for example, offset 2,
            // thickness 10 and scale 100 give 1.9 s, or 19000 units. The result is the index just
            // before the first sample later than that edge, or the last index (0 when the list is
            // empty).
            int time = Sample.ConvertTime(offset - thickness / scale);
            int lo = 0, hi = data.Count;
            while (lo < hi) {
                int mid = (lo + hi) / 2;
                if (data[mid].time > time) hi = mid - 1;
                else lo = mid + 1;
            }
            for (int i = Math.Max(1, lo - 1); i < data.Count; i++)
                if (data[i].time > time)    
                    return i - 1;
            return Math.Max(0, data.Count - 1);
        }

        public static int FindLast(double width, double scale, double offset, double thickness, IList<Sample> data)
        {
            // The right edge is offset plus (width + thickness)/scale. The scan returns the index
            // after the last sample earlier than that edge, so one sample past the edge is
            // included.
            int time = Sample.ConvertTime(offset + (width + thickness) / scale);
            int lo = 0, hi = data.Count;
            while (lo < hi) {
                int mid = (lo + hi) / 2;
                if (data[mid].time > time) hi = mid - 1;
                else lo = mid + 1;
            }
            hi = Math.Min(data.Count - 2, hi + 1);
            for (int i = hi; i > 0; i--)
                if (data[i].time < time)
                    return i + 1;
            return data.Count == 2 ? 1 : 0;
        }

        public static int SkipToTime(ICollection<Sample> samples, double time, int start=0)
        {
            int t = Sample.ConvertTime(time);
            // Returns samples.Count when every sample from start onward is earlier than the time.
            for (int i = start; i < samples.Count; i++)
                if (samples.ElementAt(i).time >= t)
                    return i;
            return samples.Count;
        }
    }
}
