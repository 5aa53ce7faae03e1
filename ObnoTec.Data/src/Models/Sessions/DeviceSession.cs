/*
 * Session whose channel and stimulation values are set from outside rather than computed from a
 * graph. CalculateStatistics throws, and the inherited NewCalculateStatistics does nothing. The
 * constructor creates both channels, so they are not null after construction.
 */
using ObnoTec.Data;
using ObnoTec.Models.Channels;

using System;

namespace ObnoTec.Models.Sessions
{
	public class DeviceSession : Session
	{
		#region Properties

		[Jagged]
		public DeviceChannel Channel1 { get; set; }

		[Jagged]
		public DeviceChannel Channel2 { get; set; }

		public int ClinicalMode { get; set; }

		public int Program { get; set; }

		public double AverageScore { get; set; }

		public double AveragemA1 { get; set; }
		public double AveragemA2 { get; set; }

		public double AveragemA3 { get; set; }
		public double AveragemA4 { get; set; }

		/// <summary>
		/// Plain mean of all four currents, zeros included; e.g. 10, 20, 0 and 0 give 7.5.
		/// </summary>
		public double AveragemA => (AveragemA1 + AveragemA2 + AveragemA3 + AveragemA4) / 4;

		public double Stim1 { get; set; }
		public double Stim2 { get; set; }

		public double Stim3 { get; set; }
		public double Stim4 { get; set; }

		public double Stim => (Stim1 + Stim2 + Stim3 + Stim4) / 4;

		public TimeSpan EtsTime { get; set; }

		public TimeSpan EmgTime { get; set; }

		public TimeSpan StimTime { get; set; }

		public TimeSpan EtsStimTime { get; set; }

		#endregion Properties

		/// <summary>
		/// True only when two channels are set and at least one of the third or fourth current or
		/// stim values is positive.
		/// </summary>
		public bool HasFourChannels => HasTwoChannels && (AveragemA3 > 0 || AveragemA4 > 0 || Stim3 > 0 || Stim4 > 0);

		public DeviceSession() : base()
		{
			Channel1 = new DeviceChannel();
			Channel2 = new DeviceChannel();
		}

		public override void CalculateStatistics(Graph graph)
		{
			// No implementation because data is read from device!
			throw new NotSupportedException();
		}
	}
}
