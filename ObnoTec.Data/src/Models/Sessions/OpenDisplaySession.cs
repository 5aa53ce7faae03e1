/*
 * Two-channel session whose statistics are computed per channel from the graph's EMG arrays. The
 * older path passes the graph straight on. NewCalculateStatistics returns at once for a null graph
 * and otherwise lets each channel compute its full set of statistics.
 */
using ObnoTec.Data;
using ObnoTec.Models.Channels;

namespace ObnoTec.Models.Sessions
{
	public class OpenDisplaySession : Session, IOpenDisplaySession
	{
		[Jagged]
		public OpenDisplayChannel Channel1 { get; set; }

		[Jagged]
		public OpenDisplayChannel Channel2 { get; set; }

		public OpenDisplaySession() : base()
		{
			Channel1 = new OpenDisplayChannel();
			Channel2 = new OpenDisplayChannel();
		}

		public override void CalculateStatistics(Graph graph)
		{
			Channel1.CalculateStatistics(graph.Channel1Emg);
			Channel2.CalculateStatistics(graph.Channel2Emg);
		}
		public override void NewCalculateStatistics(Graph graph)
		{
			if (graph == null) return;
			Channel1.NewCalculateStatistics(graph.Channel1Emg);
			Channel2.NewCalculateStatistics(graph.Channel2Emg);
		}
	}
}
