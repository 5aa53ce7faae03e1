/*
 * Holds fixed limits and defaults for times, trial counts, graph scaling and drawing, plus
 * pick-lists of timing and microvolt choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec
{
	public static class Constants
	{
		public const int MinRestTime = 2;
		public const int MaxRestTime = 99;
		public const int MinWorkTime = 2;
		public const int MaxWorkTime = 99;
		public const int MinTrainingTrials = 2;
		public const int MaxTrainingTrials = 99;
		public const int MinTemplateTrials = 1;
		public const int MaxTemplateTrials = 100;
		public const int MinAssessmentTrials = 2;
		public const int MaxAssessmentTrials = 10;

		public static int DefaultPortNumber = 56432;

		public static readonly double ChannelMax = 1999;
		
		/// <summary>
		/// Lower and upper bounds for horizontal and vertical graph scale and for template
		/// thickness; MaxOptionsScaleX caps the horizontal scale lower than MaxScaleX.
		/// </summary>
		public static readonly double MinScaleX = 5;
		public static readonly double MaxScaleX = 36000;
		public static readonly double MaxOptionsScaleX = 1800;
		public static readonly double MinScaleY = 5;
		public static readonly double MaxScaleY = 2000;
		public static readonly double MinTemplateThickness = 5;
		public static readonly double MaxTemplateThickness = 90;

		public static readonly double GraphsTopPadding = 16.5;
		public static readonly double GraphsMarkerHeight = 20;
		/// <summary>
		/// The stimulation axis top is 25 when FrameworkApplication.IsRalveTro is set and 100
		/// otherwise, fixed once when the type initializes.
		/// </summary>
		public static readonly double GraphsMaxStim = FrameworkApplication.IsRalveTro ? 25.0 : 100.0;
		public static readonly float GraphLineThickness = 2;
		
		/// <summary>
		/// Six entries from 100 ms to 600 ms, each labelled in seconds as text: i = 3 gives 300 ms
		/// paired with "0.3".
		/// </summary>
		public static readonly KeyValuePair<TimeSpan, string>[] MaxTimeOfRegaValues = Enumerable.Range(1, 6).Select(i => new KeyValuePair<TimeSpan, string>(TimeSpan.FromMilliseconds(100 * i), string.Format("0.{0}", i))).ToArray();
		public static readonly int[] MinMicroVoltLevelValues = new int[] { 1, 3, 5, 10, 15, 20, 30, 60, 90 };
	}

}
