using System;

namespace ObnoTec.Models
{
	[Flags]
	public enum SampleType : ushort
	{
		/// <summary>
		/// Placeholder used in error states
		/// </summary>
		None = 0,

		/// <summary>
		/// Work period or read during the work period
		/// </summary>
		Work = 0x0001,

		/// <summary>
		/// Rest period or read during the rest period
		/// </summary>
		Rest = 0x0002,

		/// <summary>
		/// Read during the rega mode
		/// </summary>
		Rega = 0x0004,

		/// <summary>
		/// Line read during work period
		/// </summary>
		Line = 0x0008,

		/// <summary>
		/// Special type to indicate a line break, 
		/// can be used to delineate separate lines (periods)
		/// </summary>
		LineBreak = 0x0010,

		WorkLine = Line | Work,
		RestLine =
			Line | Rest,

		EndLine =
			Line | End,
		EndFinishLine =
			Line | Finish,
		StartLine =
			Line | Start,

		Artifact = 0x0100,
		Ignore =
			Rega | Artifact,

		// Names the other parts use for the flags above
		Normal = None,
		MVC = Work,
		EtsWork = 0x0800,
		EtsRest = 0x1000,
		Marker = Line,
		SetValue = Line,
		Gap = LineBreak,
		Outlier = LineBreak,
		IsBackgroundPadding = LineBreak,
		End = 0x0020,
		Finish = 0x0040,
		Start = 0x0080,
		MarkerStart = StartLine,
		MarkerEnd = EndLine,
		Flagged = Artifact,
		Trough = Rega,
		Peak = Rega,
		RegaFlagsMask = Rega,

		// Flags of their own
		Impedance = 0x0200,
		Disconnected = 0x0400,
		EmgAbove = 0x2000,
		EtsLimit = 0x4000,
	}
}
