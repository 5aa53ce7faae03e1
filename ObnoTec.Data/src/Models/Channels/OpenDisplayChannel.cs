/*
 * Holds summary statistics for one EMG channel. CalculateStatistics fills only Average, Peak and
 * Minimum with LINQ over the sample values and zeroes them for null or empty input.
 * NewCalculateStatistics copies a full set from StatisticsCalculator and leaves every value
 * untouched on null or empty input. The ratio properties return 0 rather than divide by zero.
 */
using System.Linq;

namespace ObnoTec.Models.Channels
{
	public class OpenDisplayChannel : IPacketable
	{
		public OpenDisplayChannel()
		{
			Unit = "µV";
		}

		public double Minimum { get; set; }

		public double Peak { get; set; }

		/// <summary>
		/// Arithmetic mean
		/// </summary>
		public double Average { get; set; }

		public string Unit { get; set; }

		#region Calculated Properties

		[Data.Ignore]
		public double Range => Peak - Minimum;

		[Data.Ignore]
		public double Median { get; set; }

		[Data.Ignore]
		public double DeviationPercent { get; set; }

		[Data.Ignore]
		public double LowerQuartile { get; set; }

		[Data.Ignore]
		public double UpperQuartile { get; set; }

		[Data.Ignore]
		public double InterQuartileRange => UpperQuartile - LowerQuartile;

		/// <summary>
		/// Standard deviation
		/// </summary>
		[Data.Ignore]
		public double StandardDeviation { get; set; }

		/// <summary>
		/// Dispersion (coefficient of variation)
		/// </summary>
		[Data.Ignore]
		public double SDByAverage => (Average == 0) ? 0 : StandardDeviation / Average;

		[Data.Ignore]
		public double IQRByAverage => (Average == 0) ? 0 : InterQuartileRange / Average;

		[Data.Ignore]
		public double IQRByMedian => (Median == 0) ? 0 : InterQuartileRange / Median;

		[Data.Ignore]
		public double Power { get; set; }

		[Data.Ignore]
		public double Mode { get; set; }

		/// <summary>
		/// Ratio of mean to peak, e.g. Average 30 and Peak 120 give 0.25; 0 when Peak is 0.
		/// </summary>
		[Data.Ignore]
		public double Mvc => (Peak == 0) ? 0 : Average / Peak;

		#endregion Calculated Properties

		public virtual void CalculateStatistics(Sample[] emg)
		{
			// Resets the three values so a reused channel keeps no results from an earlier
			// calculation.
			if (emg == null || emg.Length == 0)
			{
				Average = 0;
				Peak = 0;
				Minimum = 0;
				return;
			}

			Average = emg.Average(s => s.Value);
			Peak = emg.Max(s => s.Value);
			Minimum = emg.Min(s => s.Value);
		}
		public virtual void NewCalculateStatistics(Sample[] emg)
		{
			// Unlike CalculateStatistics, empty input leaves all earlier values in place.
			if (emg == null || emg.Length == 0) return;
			var statistics = StatisticsCalculator.Calculate(emg);

			Minimum = statistics.Minimum;
			Peak = statistics.Peak;
			Average = statistics.Average;
			Median = statistics.Median;
			DeviationPercent = statistics.DeviationPercent;
			LowerQuartile = statistics.LowerQuartile;
			UpperQuartile = statistics.UpperQuartile;
			StandardDeviation = statistics.StandardDeviation;
			Power = statistics.Power;
			Mode = statistics.Mode;
		}
	}
}
