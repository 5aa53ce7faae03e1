/*
 * Pairs a report id with a session number.
 */
namespace ObnoTec.Models.Helpers
{
	public class SessionInfo
	{
		public long ReportId { get; set; }

		public int SessionNumber { get; set; }
	}
}
