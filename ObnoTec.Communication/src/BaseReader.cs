/*
 * Base connection whose members are defaults for subclasses to override: writes, pings, naming and
 * sync complete at once without doing anything, CanReadAsync reports true, SwitchBaudRateAsync
 * reports false, and ReadBytesAsync throws NotSupportedException. Dispose follows the standard
 * pattern, routing to the virtual Dispose(bool) and suppressing finalization.
 */
using System;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
	public abstract class BaseReader : IConnection, IDisposable
  {
		#region Interface: IConnection
		public virtual Task<bool> CanReadAsync()
		{
			return Task.FromResult(true);
		}

		public virtual Task WriteBytesAsync(byte[] buffer, int offset, int count)
		{
			return Task.CompletedTask;
		}

		public virtual Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public virtual Task<bool> SwitchBaudRateAsync()
		{
			return Task.FromResult(false);
		}
		#endregion

		#region Methods...
		public virtual Task PingAsync()
		{
			return Task.CompletedTask;
		}

		public virtual Task NameAsync()
		{
			return Task.CompletedTask;
		}

		public virtual Task SyncAsync()
		{
			return Task.CompletedTask;
		}
		#endregion

		#region Disposing...
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
		#endregion
	}
}
