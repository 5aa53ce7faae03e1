using ObnoTec.Data;
using ObnoTec.Models.Channels;

namespace ObnoTec.Models.Sessions
{
	public class RalveTroSession : Session
	{
		#region Properties
		#region Channels
		/// <summary>
		/// Data of the first channel
		/// </summary>
		[Jagged]
		public RalveTroChannel Channel1 { get; set; }

		/// <summary>
		/// Data of the second channel
		/// </summary>
		[Jagged]
		public RalveTroChannel Channel2 { get; set; }
		#endregion
		#region Session Settings
		/// <summary>
		/// Used protocol type
		/// </summary>
		public RalveTroMode Type { get; set; }

		/// <summary>
		/// Active channel mode of the device
		/// </summary>
		public RalveTroChannelMode ChannelMode { get; set; }

		/// <summary>
		/// Miscellaneous flags
		/// </summary>
		public RalveTroSessionFlags Flags { get; set; }

		/// <summary>
		/// Current stimulation pulse width (in microseconds)
		/// </summary>
		public ushort PulseWidth { get; set; }

		/// <summary>
		/// Stimulation pulse shape frequency (in Hertz)
		/// </summary>
		public byte Frequency { get; set; }

		/// <summary>
		/// Greater work time (also used by Simplex)
		/// </summary>
		public byte WorkTime { get; set; }

		/// <summary>
		/// Lesser work time
		/// </summary>
		public byte EvenWorkTime { get; set; }

		/// <summary>
		/// Rest time (also used by Simplex)
		/// </summary>
		public byte RestTime { get; set; }

		/// <summary>
		/// Rise time of the pulse (in microseconds)
		/// </summary>
		public double RampUp { get; set; }

		/// <summary>
		/// Fall time of the pulse (in microseconds)
		/// </summary>
		public double RampDown { get; set; }

		/// <summary>
		/// Delay time
		/// </summary>
		public double Delay { get; set; }

		/// <summary>
		/// Hold contraction time
		/// </summary>
		public double HoldTime { get; set; }

		/// <summary>
		/// Overall electric stimulation applying duration (in seconds)
		/// </summary>
		public byte StimTime { get; set; }

		/// <summary>
		/// Current channel 1 threshold value
		/// </summary>
		public double Thrs1 { get; set; }

		/// <summary>
		/// Current channel 2 threshold value
		/// </summary>
		public double Thrs2 { get; set; }
		/// <summary>
		/// How many trials did the player want to achieve
		/// </summary>
		public byte TrialsGoal { get; set; }

		/// <summary>
		/// How many trials did the player actually achieved
		/// </summary>
		public byte TrialsAchieved { get; set; }
		#endregion

		#region Statistics
		/// <summary>
		/// Average contraction time of the player's work during the session
		/// </summary>
		public double AverageTriggerTime { get; set; }

		/// <summary>
		/// Overall number of important work fulfilled by the player
		/// </summary>
		public ushort TriggeredTrials { get; set; }

		/// <summary>
		/// Previously averaged the first channel stimulation current value
		/// </summary>
		public double AvgStim1 { get; set; }

		/// <summary>
		/// Previously averaged the second channel stimulation current value
		/// </summary>
		public double AvgStim2 { get; set; }

		/// <summary>
		/// Previously averaged the third channel stimulation current value
		/// </summary>
		public double AvgStim3 { get; set; }

		/// <summary>
		/// Previously averaged the fourth channel stimulation current value
		/// </summary>
		public double AvgStim4 { get; set; }

		public double Stim1 => AvgStim1;
		public double Stim2 => AvgStim2;
		public double Stim3 => AvgStim3;
		public double Stim4 => AvgStim4;
		#endregion
		#endregion

		public RalveTroSession() : base()
		{
			Channel1 = new RalveTroChannel();
			Channel2 = new RalveTroChannel();
		}

		public override void CalculateStatistics(Graph graph)
		{
			// No implementation because data is read from device!
			throw new System.NotSupportedException();
		}
	}
}
