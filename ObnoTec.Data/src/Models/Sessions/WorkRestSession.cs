/*
 * Work/rest session that computes per-channel statistics from the graph's EMG.
 * NewCalculateStatistics skips a null graph, fills each channel's general statistics, and then its
 * onsets and releases using the session's ReleaseThreshold, the same value for both channels.
 */
using ObnoTec.Data;
using ObnoTec.Models.Channels;

using System;

namespace ObnoTec.Models.Sessions
{
	public class WorkRestSession : Session
	{
		[Jagged]
		public WorkRestChannel Channel1 { get; set; }

		[Jagged]
		public WorkRestChannel Channel2 { get; set; }

		public TimeSpan WorkTime { get; set; }

		public TimeSpan RestTime { get; set; }

		public int Trials { get; set; }

		public int QualityOfLifeFactor { get; set; }

		public double Force { get; set; }

		public double Angle { get; set; }

		public double ReleaseThreshold { get; set; }

		public WorkRestSession() : base()
		{
			Channel1 = new WorkRestChannel();
			Channel2 = new WorkRestChannel();
		}

		/// <summary>
		/// The older path computes only general statistics, with no onsets or releases.
		/// </summary>
		public override void CalculateStatistics(Graph graph)
		{
			Channel1.CalculateStatistics(graph.Channel1Emg);
			Channel2.CalculateStatistics(graph.Channel2Emg);
		}

		public override void NewCalculateStatistics(Graph graph)
		{
			if (graph == null) return;
			Channel1.NewCalculateStatistics(graph.Channel1Emg);
			Channel2.NewCalculateStatistics(graph.Channel2Emg);
			Channel1.NewCalculateOnsetsAndReleases(graph.Channel1Emg, ReleaseThreshold);
			Channel2.NewCalculateOnsetsAndReleases(graph.Channel2Emg, ReleaseThreshold);
		}
	}
}
