/*
 * User account record with login, contact and identity fields, and a password kept in two
 * properties, one mapped explicitly to the password_pbkdf2 column. EnteredPassword is marked
 * Ignore.
 */
using ObnoTec.Data;

namespace ObnoTec.Models
{
	public class User : IPacketable
	{
		public long Id { get; set; }

		public string Login { get; set; }

		public string Password { get; set; }

		[ColumnName("password_pbkdf2")]
		public string PasswordPbkdf2 { get; set; }

		public string Name { get; set; }

		public string IdNumber { get; set; }

		public string Address { get; set; }

		public string PostCode { get; set; }

		public string Country { get; set; }

		public string Phone { get; set; }

		public string SecretQuestion { get; set; }

		public string SecretAnswer { get; set; }

		public long LastTemplateId { get; set; }

		[Ignore]
		public string EnteredPassword { get; set; }
	}
}
