namespace ObnoTec
{
	/// <summary>
	/// Holds the application's database secrets. The code holds none: the application sets them at
	/// start-up, before it opens a database. A null password means an unencrypted database.
	/// </summary>
	public static class SecureConfigurationManager
	{
		/// <summary>
		/// Password of the current database encryption.
		/// </summary>
		public static string DatabasePassword { get; set; }

		/// <summary>
		/// Password given to the default admin account of a new database.
		/// </summary>
		public static string DefaultAdminPassword { get; set; }

		/// <summary>
		/// Password of databases encrypted by earlier versions, tried when the current one fails.
		/// </summary>
		public static string LEGACY_DATABASE_PASSWORD { get; set; }
	}
}
