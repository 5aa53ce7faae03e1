/*
 * Holds the per-channel EMG results of a device session as plain settable values, with the unit
 * defaulting to microvolts. Only the two deviation percentages are derived, each giving a
 * deviation as a share of its own average.
 */
namespace ObnoTec.Models.Channels
{
	public class DeviceChannel : IPacketable
	{
		public DeviceChannel()
		{
			Unit = "µV";
		}

		public double WorkAverage { get; set; }

		public double WorkAverageDeviation { get; set; }

		public double WorkAverageDeviationPercent
		{
			get
			{
				// Returns 0 instead of dividing when the average is 0; e.g. average 50 and
				// deviation 5 give 10.
				return (WorkAverage == 0) ? 0 : 100 * WorkAverageDeviation / WorkAverage;
			}
		}

		public double Peak { get; set; }

		public double AverageOnset { get; set; }

		public double ValidOnsets { get; set; }

		public double RestAverage { get; set; }

		public double RestAverageDeviation { get; set; }

		public double RestAverageDeviationPercent
		{
			get
			{
				return (RestAverage == 0) ? 0 : 100 * RestAverageDeviation / RestAverage;
			}
		}

		public double Minimum { get; set; }

		public double AverageRelease { get; set; }

		public double ValidReleases { get; set; }

		public double AverageThreshold { get; set; }

		public string Unit { get; set; }
	}
}
