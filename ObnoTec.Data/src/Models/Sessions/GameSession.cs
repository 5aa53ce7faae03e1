using ObnoTec.Data;

using System;

namespace ObnoTec.Models.Sessions
{
	public class GameSession : IPacketable
	{
		public long Id { get; set; }

		public long PatientId { get; set; }

		public long TherapistId { get; set; }

		public int Number { get; set; }

		public DateTime Date { get; set; }

		public TimeSpan Duration { get; set; }

		public string Game { get; set; }

		public string Device { get; set; }

		/// <summary>
		/// String value of game score
		/// </summary>
		public string Score { get; set; }

		/// <summary>
		/// Integer value of game score
		/// </summary>
		public int ScoreValue { get; set; }

		public Difficulty Difficulty { get; set; }

		/// <summary>
		/// Lowermost EMG value as shown on the graph
		/// </summary>
		public double LowEmg { get; set; }

		/// <summary>
		/// Topmost EMG value as shown on the graph
		/// </summary>
		public double MaxEmg { get; set; }

		/// <summary>
		/// General comments
		/// </summary>
		public string Notes { get; set; }

		public string Unit { get; set; }

		public GameSession()
		{
			Unit = "µV";
		}
	}
}
