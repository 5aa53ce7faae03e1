using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using InTheHand.Net.Sockets;
using ObnoTec.Common;

namespace ObnoTec.Communication
{
	/// <summary>
	/// Connection over a Bluetooth Classic serial link. It owns the client and reads and writes its
	/// stream; commands are ASCII text, as on the LE link.
	/// </summary>
	public sealed class BluetoothClassicReader : BaseReader
	{
		private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(1);

		private readonly BluetoothClient client;
		private readonly Stream stream;
		private readonly CancellationToken token;
		private DateTime lastPing;

		public BluetoothClassicReader(BluetoothClient client, CancellationToken token)
		{
			this.client = client;
			this.token = token;
			stream = client.GetStream();
		}

		/// <summary>
		/// Sends the PIN and reports whether the unit accepted it.
		/// </summary>
		public async Task<bool> InitializeWithPinAsync(string pin)
		{
			await WriteStringAsync("PIN" + pin).ConfigureAwait(false);
			return await IsPinAcceptedAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// The unit streams packets once it has accepted the PIN, so a reply within the receive
		/// timeout means it did.
		/// </summary>
		public async Task<bool> IsPinAcceptedAsync()
		{
			var buffer = new byte[1];
			try
			{
				return await ReadBytesAsync(buffer, 0, 1).ConfigureAwait(false) > 0;
			}
			catch (TimeoutException)
			{
				return false;
			}
		}

		public override Task<bool> CanReadAsync()
		{
			return Task.FromResult(client.Connected);
		}

		public override Task PingAsync()
		{
			var now = DateTime.Now;
			if (now - lastPing < PingInterval) return Task.CompletedTask;
			lastPing = now;
			return WriteStringAsync("PING");
		}

		public override Task NameAsync()
		{
			return WriteStringAsync("NAME");
		}

		public override Task SyncAsync()
		{
			return WriteStringAsync("SYNC");
		}

		public override Task WriteBytesAsync(byte[] buffer, int offset, int count)
		{
			return stream.WriteAsync(buffer, offset, count, token);
		}

		public override Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
		{
			return stream.ReadAsync(buffer, offset, count, token).WithTimeout(BluetoothClassicUtility.ReceiveTimeout, token);
		}

		private Task WriteStringAsync(string text)
		{
			var bytes = Encoding.ASCII.GetBytes(text);
			return WriteBytesAsync(bytes, 0, bytes.Length);
		}

		protected override void Dispose(bool disposing)
		{
			stream.Dispose();
			client.Dispose();
		}
	}
}
