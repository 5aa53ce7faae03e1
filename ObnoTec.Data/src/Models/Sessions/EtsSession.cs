/*
 * Session that computes ETS statistics from a graph. Each channel gets EMG and stimulation
 * statistics. A score is then built from how quickly channel 1 reaches the breaker flags after
 * each contraction start. StimTime sums the stretches of channel 1 stimulation samples that are
 * not flagged as rest.
 */
using ObnoTec.Data;
using ObnoTec.Models.Channels;

using System;

namespace ObnoTec.Models.Sessions
{
	public class EtsSession : Session
	{
		[Jagged]
		public EtsChannel Channel1 { get; set; }

		[Jagged]
		public EtsChannel Channel2 { get; set; }

		public TimeSpan WorkTime { get; set; }

		public TimeSpan RestTime { get; set; }

		/// <summary>
		/// Total stimulation time
		/// </summary>
		public TimeSpan StimTime { get; set; }

		public int Trials { get; set; }

		public int ElectrodeDischargeTime { get; set; }

		public double Rate { get; set; }

		public double Width { get; set; }

		public double RampUpDown { get; set; }

		public double AverageTargetThreshold { get; set; }

		public double AverageScore { get; set; }

		public EtsSession() : base()
		{
			Channel1 = new EtsChannel();
			Channel2 = new EtsChannel();
		}

		public override void CalculateStatistics(Graph graph)
		{
			Channel1.CalculateStatistics(graph.Channel1Emg, graph.Stim1);
			Channel2.CalculateStatistics(graph.Channel2Emg, graph.Stim2);

			AverageTargetThreshold = graph.Channel1Threshold.GetAverageThreshold(TotalTime.TotalSeconds);

			if (graph.Channel1Emg != null && graph.Channel1Emg.Length > 0)
			{
				double workRestTime = WorkTime.TotalSeconds;

				// Current contraction begining position
				double contrBeginning = 0.0;

				double thresholdAt = 0.0;
				double sumScore = 0.0;
				bool done = false;

				var breaker = SampleType.EmgAbove | SampleType.EtsLimit;
				foreach (var sample in graph.Channel1Emg)
				{
					// A sample carrying both EtsWork and EtsRest marks the start of a new
					// contraction; it resets the start time and re-arms scoring.
					if ((sample.Type & (SampleType.EtsWork | SampleType.EtsRest)) == (SampleType.EtsWork | SampleType.EtsRest))
					{
						contrBeginning = sample.Time;
						thresholdAt = graph.Channel1Threshold.GetThresholdAt(sample.Time);
						done = false;
					}

					// Only the first sample with both EmgAbove and EtsLimit after a start counts,
					// and only if it comes within the work time; e.g. a work time of 10 s reached
					// after 4 s adds 0.6.
					if (!done && (sample.Type & breaker) == breaker)
					{
						double time = sample.Time - contrBeginning;

						if (time < workRestTime)
						{
							sumScore += (workRestTime - time) / workRestTime;
							done = true;
						}
					}
				}

				// Mean per-trial score as a percentage, divided by Trials rather than by the
				// number of contractions found.
				AverageScore = 100 * sumScore / Trials;
			}

			if (graph.Stim1 != null && graph.Stim1.Length > 0)
			{
				double stimDuration = 0;
				// A value of -1 means no stimulation run is open; a run still open at the last
				// sample adds nothing.
				double stimStart = -1;

				foreach (var sample in graph.Stim1)
				{
					if ((sample.Type & SampleType.EtsRest) == SampleType.EtsRest)
					{
						if (stimStart != -1)
						{
							stimDuration += sample.Time - stimStart;
							stimStart = -1;
						}
					}
					else
					{
						if (stimStart == -1)
							stimStart = sample.Time;
					}
				}

				StimTime = TimeSpan.FromSeconds(stimDuration);
			}
		}
	}
}
