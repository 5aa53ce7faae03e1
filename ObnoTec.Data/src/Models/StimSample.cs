/*
 * Value type describing stimulation settings at a point in time, with ranges for rate and width.
 * Rate and Width show a max-min range for the Mod and Han types and only the minimum otherwise.
 * ParamsEquals compares every setting except Time, so two samples at different times can count as
 * equal.
 */
using System;

namespace ObnoTec.Models
{
	public struct StimSample : IPacketable
	{
		/// <summary>
		/// Position in seconds
		/// </summary>
		public double Time;

		public StimType Type;

		public double MinRate;
		public double MaxRate;

		public double MinWidth;
		public double MaxWidth;

		public double RampUp;
		public double RampDown;

		#region Calculated Properties

		public string Rate
		{
			get
			{
				// E.g. Mod with MaxRate 80 and MinRate 2 gives "80-2"; any other type with MinRate
				// 35 gives "35" and ignores MaxRate.
				if (Type == StimType.Mod || Type == StimType.Han)
					return string.Format("{0:0.#}-{1:0.#}", MaxRate, MinRate);

				return MinRate.ToString("0.#");
			}
		}

		public string Width
		{
			get
			{
				if (Type == StimType.Mod || Type == StimType.Han)
					return string.Format("{0:0.#}-{1:0.#}", MaxWidth, MinWidth);

				return MinWidth.ToString("0.#");
			}
		}

		#endregion Calculated Properties

		public StimSample
		(
			double time,
			StimType type = StimType.Emg,
			double minRate = 0,
			double maxRate = 0,
			double minWidth = 0,
			double maxWidth = 0,
			double rampUp = 0,
			double rampDown = 0
		)
		{
			Time = time;
			Type = type;

			MinRate = minRate;
			MaxRate = maxRate;

			MinWidth = minWidth;
			MaxWidth = maxWidth;

			RampUp = rampUp;
			RampDown = rampDown;
		}

		public override string ToString()
		{
			// Rate and Width are already strings, so the 0.# format acts only on Time and the
			// ramps.
			return string.Format("({0:0.#}s; {1}; {2:0.#}Hz; {3:0.#}uS; {4:0.#}; {5:0.#})",
				Time,
				Type,
				Rate,
				Width,
				RampUp,
				RampDown
			);
		}

		public bool ParamsEquals(StimSample other)
		{
			return
				Type == other.Type &&
				MinRate == other.MinRate &&
				MaxRate == other.MaxRate &&
				MinWidth == other.MinWidth &&
				MaxWidth == other.MaxWidth &&
				RampUp == other.RampUp &&
				RampDown == other.RampDown;
		}
	}
}
