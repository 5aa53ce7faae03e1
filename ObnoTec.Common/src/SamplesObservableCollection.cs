/*
 * Observable sample list that thins incoming data. AddSample buffers up to three samples of one
 * type and turns a matching fourth into a single averaged point. A type change flushes the buffer
 * early as one averaged point. ClearItems resets the buffer count, so the next AddSample starts a
 * fresh group.
 */
using System.Collections.ObjectModel;
using ObnoTec.Models;

namespace ObnoTec {

    public class SamplesObservableCollection : ObservableCollection<Sample> {

        private int count = 0;
        private Sample[] samples = new Sample[3];

        protected override void ClearItems()
        {
            count = 0;
            base.ClearItems();
        }

        /// <summary>
        /// Returns true when a point was added, and overwrites sample through the ref with that
        /// point. For example, four same-type samples with values 1, 2, 3 and 6: the first three
        /// only buffer and return false, and the fourth adds one sample of value 3 and returns true
        /// without being buffered itself.
        /// </summary>
        public bool AddSample(ref Sample sample)
        {
            // Will add a sample to this collection, but will downsample the incoming data.
            // [...count] [Sample] where count==3
            bool avg = false;
            var s = sample;
            if (count == 3 && samples[0].Type == s.Type) {
                sample = Average(samples[0], samples[1], samples[2], s);
                Add(sample);
                count = 0;
                return true;
            }
            // On a type change, the old group is emitted first and the new sample then starts the
            // next group; unlike the four-sample path, the call does not return early.
            if (count > 0 && samples[0].Type != s.Type) {
                if (count == 1) {
                    sample = samples[0];
                    Add(sample);
                } else if (count == 2) {
                    sample = Average(samples[0], samples[1]);
                    Add(sample);
                } else if (count == 3) {
                    sample = Average(samples[0], samples[1], samples[2]);
                    Add(sample);
                }
                avg = true;
                count = 0;
            } else if (count == 1 && samples[0].Type.HasFlag(SampleType.LineBreak)) {
                sample = samples[0];
                Add(sample);
                avg = true;
                count = 0;
            }
            samples[count] = s;
            count++;
            return avg;
        }

        private Sample Average(Sample a, Sample b)
        {
            // Averages keep the first sample's type and go back through Sample's constructor, so
            // the result is truncated to 0.01 below 20 and to 0.1 from 20 up.
            return new Sample((a.Time + b.Time) / 2d, (a.Value + b.Value) / 2d, a.Type);
        }

        private Sample Average(Sample a, Sample b, Sample c)
        {
            return new Sample((a.Time + b.Time + c.Time) / 3d, (a.Value + b.Value + c.Value) / 3d, a.Type);
        }

        private Sample Average(Sample a, Sample b, Sample c, Sample d)
        {
            return new Sample((a.Time + b.Time + c.Time + d.Time) / 4d, (a.Value + b.Value + c.Value + d.Value) / 4d, a.Type);
        }
    }
}
