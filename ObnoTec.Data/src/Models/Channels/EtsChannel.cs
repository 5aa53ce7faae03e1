/*
 * Adds to the open-display channel statistics a Stim value taken from the stimulation samples
 * through GetMaxValue.
 */
namespace ObnoTec.Models.Channels
{
	public class EtsChannel : OpenDisplayChannel
	{
		public EtsChannel() : base()
		{
			Unit = "µV";
		}

		public double Stim { get; set; }

		public void CalculateStatistics(Sample[] emg, Sample[] stim)
		{
			CalculateStatistics(emg);

			Stim = stim.GetMaxValue();
		}
	}
}
