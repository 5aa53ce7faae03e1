/*
 * Two thresholds, each with a flag saying whether it is enabled.
 */
namespace ObnoTec.Models
{
	public class SessionSettings
	{
		public bool IsThreshold1Enabled { get; set; }

		public bool IsThreshold2Enabled { get; set; }

		public double Threshold1 { get; set; }

		public double Threshold2 { get; set; }
	}
}
