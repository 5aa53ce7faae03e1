/*
 * Describes a patient's progress report: ids of the linked patient, referrer, therapist and
 * condition, free-text assessment fields, and a view mode. Members marked Ignore hold the linked
 * objects and sessions and are filled from outside this class. SessionCount reads the Sessions
 * array and is 0 while that array is null.
 */
using ObnoTec.Data;
using ObnoTec.Models.Sessions;

using System;
using System.Linq;

namespace ObnoTec.Models
{
	public class ProgressReport : IPacketable
	{
		public long Id { get; set; }

		public int Number { get; set; }

		public DateTime Date { get; set; }

		public long PatientId { get; set; }

		public long ReferrerId { get; set; }

		public long TherapistId { get; set; }

		public long ConditionId { get; set; }

		/// <summary>
		/// These dates are kept as text rather than DateTime, so nothing here parses or checks
		/// them.
		/// </summary>
		public string ReferralDate { get; set; }
		public string InitialTreatmentDate { get; set; }
		public string InitialAssessmentDate { get; set; }
		public string FinalAssessmentDate { get; set; }
		public string ProblemsIdentifiedByTherapist { get; set; }
		public string InitialAssessmentComments { get; set; }
		public string FinalAssessmentComments { get; set; }
		public string PrincipalTreatments { get; set; }
		public string PrioritiesAndPatientGoals { get; set; }
		public string CommentsRe { get; set; }
		public ViewMode ViewMode { get; set; }

		public int SessionCount => Sessions == null ? 0 : Sessions.Count();

		#region Calculated Properties

		[Ignore]
		public Patient Patient { get; set; }

		[Ignore]
		public Referrer Referrer { get; set; }

		[Ignore]
		public User Therapist { get; set; }

		[Ignore]
		public Condition Condition { get; set; }

		[Ignore]
		public WorkRestSession[] Sessions { get; set; }

		/// <summary>
		/// Session numbers starting in report (e.g. 1-10,12-24)
		/// </summary>
		[Ignore]
		public string SessionNumbers { get; set; }

		#endregion Calculated Properties
	}
}
