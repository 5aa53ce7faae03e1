using ObnoTec.Models.Channels;

namespace ObnoTec.Models.Sessions
{
	/// <summary>
	/// A session whose two channels are shown as open display channels.
	/// </summary>
	public interface IOpenDisplaySession
	{
		OpenDisplayChannel Channel1 { get; }

		OpenDisplayChannel Channel2 { get; }
	}
}
