/*
 * Holds a referrer's id, name, phone number and address.
 */
namespace ObnoTec.Models
{
	public class Referrer : IPacketable
	{
		public long Id { get; set; }

		public string Name { get; set; }

		public string Phone { get; set; }

		public string Address { get; set; }
	}
}
