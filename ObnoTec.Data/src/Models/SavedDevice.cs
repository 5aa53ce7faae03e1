/*
 * Records a known device by its numeric address, with its pin, its name and the times it was last
 * seen and last connected.
 */
using System;

namespace ObnoTec.Models
{
	public class SavedDevice : IPacketable
	{
		public long Id { get; set; }
		public ulong Address { get; set; }
		public string Pin { get; set; }
		public string Name { get; set; }
		public DateTime LastSeen { get; set; }
		public DateTime LastConnected { get; set; }
	}
}
