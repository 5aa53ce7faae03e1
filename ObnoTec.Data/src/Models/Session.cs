/*
 * Base record for a therapy session. It holds the ids of the session's graph, patient, therapist,
 * condition and pain type, plus protocol, timing and notes. Members marked Ignore hold the linked
 * objects and attachments. Subclasses override the two statistics hooks: the base
 * CalculateStatistics throws NotSupportedException, while the base NewCalculateStatistics does
 * nothing.
 */
using ObnoTec.Data;

using System;

namespace ObnoTec.Models
{
	public class Session : IPacketable
	{
		public long Id { get; set; }

		public long GraphId { get; set; }

		public long PatientId { get; set; }

		public long TherapistId { get; set; }

		public long ConditionId { get; set; }

		public long PainTypeId { get; set; }

		public int Number { get; set; }

		public DateTime Date { get; set; }

		public ProtocolType Protocol { get; set; }

		/// <summary>
		/// Device name
		/// </summary>
		public string Device { get; set; }

		public string Comments { get; set; }

		public TimeSpan TotalTime { get; set; }

		public bool HasTwoChannels { get; set; }
		public string Notes { get; set; }

		public int FOIS { get; set; }

		public int PatientWeight { get; set; }

		#region Calculated Properties

		[Ignore]
		public Patient Patient { get; set; }

		[Ignore]
		public User Therapist { get; set; }

		[Ignore]
		public Graph Graph { get; set; }

		[Ignore]
		public Condition Condition { get; set; }

		[Ignore]
		public PainType PainType { get; set; }

		[Ignore]
		public Attachment[] Attachments { get; set; }

		/// <summary>
		/// A null Attachments array counts as zero instead of throwing.
		/// </summary>
		[Ignore]
		public int AttachmentCount => Attachments == null ? 0 : Attachments.Length;

		public virtual void CalculateStatistics(Graph graph)
		{
			throw new NotSupportedException();
		}
		public virtual void NewCalculateStatistics(Graph graph)
		{
		}

		#endregion Calculated Properties
	}
}
