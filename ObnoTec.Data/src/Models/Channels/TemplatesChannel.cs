/*
 * Adds measures of how closely EMG samples follow a template curve to the channel's base
 * statistics. Both methods skip EMG samples before the template's first time, then walk the EMG
 * and template arrays together in time order. Each sample is compared with the template value
 * evaluated from the two template points around it. CalculateStatistics stores the mean absolute
 * deviation and flags a missing template. NewCalculateStatistics stores in Score the percent of
 * samples lying within half the template width.
 */
using System;
using System.Linq;
using ObnoTec;
using ObnoTec.Data;

namespace ObnoTec.Models.Channels
{
    public class TemplatesChannel : OpenDisplayChannel
    {
        public TemplatesChannel()
        {
            Unit = "µV";
        }

        public double AverageDeviation { get; set; }

        public bool HasNoTemplate { get; set; }

        [Ignore]
        public double Score { get; set; }

        public void CalculateStatistics(Sample[] emg, Sample[] template)
        {
            base.CalculateStatistics(emg);
            // The pairwise walk needs at least two template points; with fewer, the template is
            // flagged missing and the deviation is reset, after the base statistics have already
            // run.
            if (template == null || !(template.Length > 1))
            {
                HasNoTemplate = true;
                AverageDeviation = 0.0;
                return;
            }
            else
            {
                HasNoTemplate = false;
                if (emg == null || !(emg.Length > 1))
                {
                    AverageDeviation = 0.0;
                    return;
                }
                else
                {
                    double templateStart = template.First().Time;
                    double templateEnd = template.Last().Time;
                    int emgIndex = 0;
                    int templateIndex = 0;
                    double totalDeviation = 0.0;
                    int count = 0;
                    // Both arrays are walked forward only, so both must be sorted by time; samples
                    // at or after templateEnd are never compared.
                    while (emgIndex < emg.Length && emg[emgIndex].Time < templateStart)
                        emgIndex++;
                    while (emgIndex < emg.Length && emg[emgIndex].Time < templateEnd)
                    {
                        Sample sample = emg[emgIndex];
                        // The template cursor only moves forward, stopping where
                        // template[templateIndex + 1] is the first point not earlier than the
                        // sample.
                        while (templateIndex < template.Length - 1 && template[templateIndex + 1].Time < sample.Time)
                            templateIndex++;
                        // A cursor on the last template point has no right neighbour to pair with,
                        // so the walk ends.
                        if (!(templateIndex < template.Length - 1))
                        {
                            break;
                        }
                        double templateValue = GetTemplateValue(template, templateIndex, sample.Time);
                        totalDeviation += Math.Abs(templateValue - sample.Value);
                        count++;
                        emgIndex++;
                    }
                    // Gives the mean absolute difference over the compared samples, e.g.
                    // differences 2, 4 and 6 give 4.
                    AverageDeviation = count == 0 ? 0.0 : (totalDeviation / count);
                }
            }
        }

        // Score = 100% for EMG within threshold, 0% for EMG outside threshold
        public void NewCalculateStatistics(Sample[] emg, Sample[] template, double templateWidth)
        {
            // A null template leaves Score as it was; the base statistics run afterwards either
            // way.
            if (template != null)
            {
                double templateStart = template.First().Time;
                double templateEnd = template.Last().Time;
                double pointsInTemplate = 0.0;
                double pointsAboveThreshold = 0.0;
                int emgIndex = 0, templateIndex = 0;
                double threshold = templateWidth / 2;
                while (emgIndex < emg.Length && emg[emgIndex].Time < templateStart)
                    emgIndex++;
                while (emgIndex < emg.Length && emg[emgIndex].Time < templateEnd)
                {
                    Sample sample = emg[emgIndex];
                    while (templateIndex < template.Length - 1 && template[templateIndex + 1].Time < sample.Time)
                        templateIndex++;
                    if (!(templateIndex < template.Length - 1))
                        break;
                    double templateValue = GetTemplateValue(template, templateIndex, sample.Time);
                    // Counts samples closer to the template than half its width, e.g. width 10
                    // accepts differences under 5, so 3 of 4 samples inside gives a Score of 75.
                    pointsAboveThreshold += Math.Abs(templateValue - sample.Value) < threshold ? 1 : 0;
                    pointsInTemplate++;
                    emgIndex++;
                }
                Score = pointsInTemplate == 0 ? 0 : pointsAboveThreshold * 100 / pointsInTemplate;
            }
            base.NewCalculateStatistics(emg);
        }

        private double GetTemplateValue(Sample[] samples, int index, double time)
        {
            Sample a = samples[index];
            Sample b = samples[index + 1];
            // The fraction is 0 at a's time and 1 at b's time, e.g. 0.5 midway between them.
            return MathHelper.Lerp(a.Value, b.Value, (time - a.Time) / (b.Time - a.Time));
        }
    }
}
