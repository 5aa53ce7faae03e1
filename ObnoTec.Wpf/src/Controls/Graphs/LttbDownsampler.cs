using System;
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec.Controls.Graphs {
    /// <summary>
    /// Largest-Triangle-Three-Buckets (LTTB) downsampling algorithm implementation.
    /// Reduces the number of data points while preserving visual trends and important features.
    /// </summary>
    public static class LttbDownsampler {
        /// <summary>
        /// Downsamples a sample list using the LTTB algorithm.
        /// </summary>
        /// <param name="data">The original sample data</param>
        /// <param name="threshold">Target number of points (threshold)</param>
        /// <param name="preserveTypeTransitions">If true, preserves points at type transitions (e.g., work/rest boundaries)</param>
        /// <returns>Downsampled sample list</returns>
        public static IList<Sample> Downsample(IList<Sample> data, int threshold, bool preserveTypeTransitions = true) {
            if (data == null || data.Count == 0)
                return data;

            if (data.Count <= threshold)
                return data; // No downsampling needed

            if (threshold < 2)
                return new[] { data[0], data[data.Count - 1] }; // Minimum: first and last

            if (preserveTypeTransitions) {
                return DownsampleWithTypePreservation(data, threshold);
            }

            return DownsampleSegment(data, 0, data.Count - 1, threshold);
        }

        /// <summary>
        /// Downsamples while preserving all points where the sample type changes.
        /// </summary>
        private static IList<Sample> DownsampleWithTypePreservation(IList<Sample> data, int threshold) {
            // Find all type transition points
            var transitions = new List<Tuple<int, int>>(); // (startIndex, endIndex) pairs for type segments
            int currentSegmentStart = 0;

            for (int i = 1; i < data.Count; i++) {
                var prevType = data[i - 1].Type;
                var currType = data[i].Type;

                // Track significant transitions (work/rest changes, background padding)
                bool significantChange =
                    ((prevType & ~SampleType.RegaFlagsMask) !=
                     (currType & ~SampleType.RegaFlagsMask)) ||
                    currType.HasFlag(SampleType.IsBackgroundPadding);

                if (significantChange) {
                    if (i > currentSegmentStart) // a lone sample is a segment too
                    {
                        transitions.Add(Tuple.Create(currentSegmentStart, i - 1));
                    }
                    currentSegmentStart = i;
                }
            }

            // Add final segment
            if (currentSegmentStart <= data.Count - 1) {
                transitions.Add(Tuple.Create(currentSegmentStart, data.Count - 1));
            }

            // If no significant transitions, just downsample the whole thing
            if (transitions.Count <= 1) {
                return DownsampleSegment(data, 0, data.Count - 1, threshold);
            }

            // Allocate threshold budget evenly across segments
            int minPointsPerSegment = Math.Max(2, threshold / transitions.Count);
            var result = new List<Sample>();

            for (int i = 0; i < transitions.Count; ++i) {
                (int start, int end) = transitions[i];
                int segmentLength = end - start + 1;

                int allocatedPoints = minPointsPerSegment;
                if (i == transitions.Count - 1) // Last segment gets remaining threshold
                {
                    allocatedPoints = threshold - result.Count;
                }

                var downsampledSegment = DownsampleSegment(data, start, end,
                    Math.Min(allocatedPoints, segmentLength));

                // Segments share no points, so each keeps its first: the sample at the type transition
                result.AddRange(downsampledSegment);
            }

            return result;
        }

        /// <summary>
        /// Core LTTB downsampling algorithm for a contiguous segment.
        /// </summary>
        private static IList<Sample> DownsampleSegment(IList<Sample> data, int start, int end, int threshold) {
            int dataLength = end - start + 1;

            // If segment is small enough, return as-is
            if (dataLength <= threshold) {
                var result = new List<Sample>(dataLength);
                for (int i = start; i <= end; ++i) {
                    result.Add(data[i]);
                }
                return result;
            }

            // Minimum threshold check
            if (threshold < 2) {
                return new[] { data[start], data[end] };
            }

            var sampled = new List<Sample>(threshold);

            // Always keep the first point
            sampled.Add(data[start]);

            // Bucket size: (n - 2) / (threshold - 2)
            double bucketSize = (double)(dataLength - 2) / (threshold - 2);

            // Initial point is the first point (already added)
            Sample a = data[start];

            for (int i = 0; i < threshold - 2; ++i) {
                // Define bucket range
                int rangeStart = start + 1 + (int)(i * bucketSize);
                int rangeEnd = start + 1 + (int)((i + 1) * bucketSize);
                rangeEnd = Math.Min(rangeEnd, end);

                // Find next bucket's average (C point for current iteration)
                Sample c = ComputeAverage(data, rangeEnd + 1, Math.Min(rangeEnd + 1 + (int)bucketSize, end + 1));

                // Find point in current bucket that forms largest triangle
                double maxArea = -1.0;
                int maxAreaIndex = rangeStart;

                for (int j = rangeStart; j < rangeEnd; ++j) {
                    double area = ComputeTriangleArea(a, data[j], c);
                    if (area > maxArea) {
                        maxArea = area;
                        maxAreaIndex = j;
                    }
                }

                // Add the point with maximum triangle area
                sampled.Add(data[maxAreaIndex]);
                a = data[maxAreaIndex];
            }

            // Always keep the last point
            sampled.Add(data[end]);

            return sampled;
        }

        /// <summary>
        /// Computes the area of triangle formed by three sample points.
        /// Uses the shoelace formula (cross product).
        /// </summary>
        private static double ComputeTriangleArea(Sample p1, Sample p2, Sample p3) {
            double x1 = p1.Time;
            double y1 = p1.Value;
            double x2 = p2.Time;
            double y2 = p2.Value;
            double x3 = p3.Time;
            double y3 = p3.Value;

            // Shoelace formula: area = |x1(y2 - y3) + x2(y3 - y1) + x3(y1 - y2)| / 2
            var area = Math.Abs((x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2)) / 2.0);
            return area;
        }

        /// <summary>
        /// Computes the average point (centroid) of a range of samples.
        /// </summary>
        private static Sample ComputeAverage(IList<Sample> data, int start, int end) {
            if (start >= end || start >= data.Count)
                return data[Math.Min(start, data.Count) - 1]; // past the end: the last point

            double avgTime = 0;
            double avgValue = 0;
            int count = 0;

            for (int i = start; i < end && i < data.Count; ++i) {
                avgTime += data[i].Time;
                avgValue += data[i].Value;
                count++;
            }

            if (count == 0)
                return new Sample(0, 0, SampleType.None);

            avgTime /= count;
            avgValue /= count;

            // Return averaged point (type doesn't matter for C point in LTTB)
            return new Sample(avgTime, avgValue, SampleType.None);
        }

        /// <summary>
        /// Downsamples with statistics reporting (original count, downsampled count, etc.)
        /// </summary>
        public static IList<Sample> DownsampleWithStats(IList<Sample> data, int threshold,
            bool preserveTypeTransitions, out DownsamplingStats stats) {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = Downsample(data, threshold, preserveTypeTransitions);
            sw.Stop();

            stats = new DownsamplingStats {
                OriginalCount = data.Count,
                DownsampledCount = result.Count,
                ElapsedMilliseconds = sw.ElapsedMilliseconds
            };

            return result;
        }

        /// <summary>
        /// Statistics about the downsampling operation.
        /// </summary>
        public class DownsamplingStats {
            public int OriginalCount { get; set; }
            public int DownsampledCount { get; set; }
            public double ReductionPercent => OriginalCount == 0 ? 0 : 100.0 * (1.0 - (double)DownsampledCount / OriginalCount);
            public long ElapsedMilliseconds { get; set; }

            public override string ToString() {
                return $"{OriginalCount} → {DownsampledCount} ({ReductionPercent:F1}% reduction in {ElapsedMilliseconds}ms)";
            }
        }
    }
}
