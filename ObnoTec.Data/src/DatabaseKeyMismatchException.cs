using System;

namespace ObnoTec
{
	/// <summary>
	/// Thrown when a database could not be opened with any of the password candidates.
	/// </summary>
	public class DatabaseKeyMismatchException : Exception
	{
		public int AttemptCount { get; }

		/// <summary>
		/// True when every failure looked like a wrong password rather than another fault.
		/// </summary>
		public bool IsPasswordError { get; }

		public DatabaseKeyMismatchException(int attemptCount, bool isPasswordError, Exception inner)
			: base($"The database could not be opened after {attemptCount} attempts.", inner)
		{
			AttemptCount = attemptCount;
			IsPasswordError = isPasswordError;
		}
	}
}
