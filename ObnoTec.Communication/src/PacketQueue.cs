/*
 * Buffers bytes in a bounded channel for one consumer that takes them one at a time. When the
 * channel is full, the oldest bytes are dropped rather than making writers wait. Reads and writes
 * observe the token given at construction.
 */
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    public class PacketQueue
    {
        private Channel<byte> _channel;
        private SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private CancellationToken _cancellationToken;

        public PacketQueue(int capacity, CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            _channel = Channel.CreateBounded<byte>(new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true
            });
        }

        public async ValueTask EnqueueAsync(byte[] data)
        {
            // Serialises whole calls so the bytes of two concurrent arrays do not interleave and
            // the channel's single-writer setting holds.
            await _semaphore.WaitAsync();
            try
            {
                foreach (byte b in data)
                {
                    await _channel.Writer.WriteAsync(b, _cancellationToken);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public ValueTask<byte> DequeueAsync()
        {
            return _channel.Reader.ReadAsync(_cancellationToken);
        }

        public ValueTask<bool> WaitToReadAsync()
        {
            return _channel.Reader.WaitToReadAsync(_cancellationToken);
        }

        /// <summary>
        /// Counts buffered bytes, not packets.
        /// </summary>
        public int Count => _channel.Reader.Count;
    }
}
