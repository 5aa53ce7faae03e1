/*
 * Links one session to one progress report by their ids.
 */
namespace ObnoTec.Models
{
	public class ProgressReportToSession : IPacketable
	{
		public long Id { get; set; }

		public long SessionId { get; set; }

		public long ProgressReportId { get; set; }
	}
}
