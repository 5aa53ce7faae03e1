/*
 * Session whose two channels compare EMG with template samples from the graph. The newer path also
 * passes the graph's template line width and skips a null graph. Explicit interface members expose
 * the channels as OpenDisplayChannel, which requires TemplatesChannel to convert to that type.
 */
using ObnoTec.Data;
using ObnoTec.Models.Channels;

namespace ObnoTec.Models.Sessions
{
	public class TemplatesSession : Session, IOpenDisplaySession
	{
		[Jagged]
		public TemplatesChannel Channel1 { get; set; }

		[Jagged]
		public TemplatesChannel Channel2 { get; set; }

		public TemplatesSession() : base()
		{
			Channel1 = new TemplatesChannel();
			Channel2 = new TemplatesChannel();
		}

		public override void CalculateStatistics(Graph graph)
		{
			Channel1.CalculateStatistics(graph.Channel1Emg, graph.Channel1Template);
			Channel2.CalculateStatistics(graph.Channel2Emg, graph.Channel2Template);
		}
		public override void NewCalculateStatistics(Graph graph)
		{
			if (graph == null) return;
			// Both channels use the same line width from the graph settings.
			Channel1.NewCalculateStatistics(graph.Channel1Emg, graph.Channel1Template, graph.Settings.TemplateLineWidth);
			Channel2.NewCalculateStatistics(graph.Channel2Emg, graph.Channel2Template, graph.Settings.TemplateLineWidth);
		}

		OpenDisplayChannel IOpenDisplaySession.Channel1 => Channel1;

		OpenDisplayChannel IOpenDisplaySession.Channel2 => Channel2;
	}
}
