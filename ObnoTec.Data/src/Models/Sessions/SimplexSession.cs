/*
 * Session holding single-channel work and rest averages, deviations, onsets, releases and a
 * threshold as plain values. It overrides neither statistics method, so CalculateStatistics throws
 * from the base class.
 */
using ObnoTec.Data;

namespace ObnoTec.Models.Sessions
{
	public class SimplexSession : Session
	{
		public string Unit { get; set; } = "µV";

		public double WorkAverage { get; set; }

		public double WorkAverageDeviation { get; set; }

		public double Peak { get; set; }

		public double AverageOnset { get; set; }

		public double ValidOnsets { get; set; }

		public double RestAverage { get; set; }

		public double RestAverageDeviation { get; set; }

		public double Minimum { get; set; }

		public double AverageRelease { get; set; }

		public double ValidReleases { get; set; }

		public double AverageThreshold { get; set; }

		public int SessionCount { get; set; }
	}

}
