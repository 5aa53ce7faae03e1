/*
 * Makes a Bluetooth LE GATT link behave as a byte-stream reader: outgoing bytes go to the write
 * characteristic as write-without-response, and notifications from the receive characteristic are
 * copied into a packet queue that reads drain one byte at a time. Writes pass through three nested
 * semaphores, from level 3 (NameAsync, SyncAsync) through level 2 (WriteStringAsync) to level 1
 * (WriteBytesAsync), so each layer is serialized on its own. Separate semaphores let a command
 * that holds its lock call the next layer down without deadlocking. Reads share one semaphore.
 * InitializeBLENotificationsAsync must run after construction, or no notifications arrive and
 * reads find the queue empty.
 */
using ObnoTec.Common;
using ObnoTec.Communication.BluetoothLEExceptions;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace ObnoTec.Communication
{
    public sealed class BluetoothLEReader : BaseReader
    {
        #region * members *

        /// <summary>
        /// Milliseconds passed to WithTimeout for each characteristic write.
        /// </summary>
        private const int WriteTimeoutMs = 500;
        /// <summary>
        /// Milliseconds passed to WithTimeout for each wait on the queue and for each dequeued
        /// byte.
        /// </summary>
        private const int ReadTimeoutMs = 500;

        /// <summary>
        /// NameAsync sends NAME only when more than this interval has passed since the last send;
        /// calls that come sooner return without writing.
        /// </summary>
        static readonly TimeSpan NameInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Buffer between the notification handler, which enqueues, and the read methods, which
        /// dequeue.
        /// </summary>
        private readonly PacketQueue _packetQueue;
        private readonly GattCharacteristic _chaRcv;
        private readonly GattCharacteristic _chaWrt;
        private readonly GattCharacteristic _chaNam;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Makes notification handlers enqueue one at a time, so their byte arrays do not
        /// interleave in the queue.
        /// </summary>
        private readonly SemaphoreSlim _gattRcvSemaphore;
        private readonly SemaphoreSlim _readSemaphore;
        private readonly SemaphoreSlim _writeSemaphoreLv1;
        private readonly SemaphoreSlim _writeSemaphoreLv2;
        private readonly SemaphoreSlim _writeSemaphoreLv3;
        /// <summary>
        /// Stored delegate instance; detaching it from ValueChanged with -= needs this same
        /// instance.
        /// </summary>
        private readonly Windows.Foundation.TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> _chaRcv_OnValueChanged;
        private readonly Windows.Devices.Bluetooth.BluetoothLEDevice _bluetoothDevice;
        private readonly GattDeviceService _gattService;

        /// <summary>
        /// Starts at DateTime.MinValue, so the first NameAsync always sends.
        /// </summary>
        private DateTime _lastName;

        /// <summary>
        /// Static hook shared by all instances; reassign it to redirect the send and receive
        /// traces.
        /// </summary>
        public static Action<string> Log = DefaultLog;

        #endregion
        #region * constructor *

        /// <summary>
        /// Subscribes to ValueChanged at once, but the device sends nothing until
        /// InitializeBLENotificationsAsync has written the notify descriptor.
        /// </summary>
        public BluetoothLEReader(
            Windows.Devices.Bluetooth.BluetoothLEDevice device,
            GattDeviceService service,
            GattCharacteristic chaRcv,
            GattCharacteristic chaWrt,
            GattCharacteristic chaNam,
            CancellationToken cancellationToken)
        {
            this._gattRcvSemaphore = new SemaphoreSlim(1);
            this._readSemaphore = new SemaphoreSlim(1);
            this._writeSemaphoreLv1 = new SemaphoreSlim(1);
            this._writeSemaphoreLv2 = new SemaphoreSlim(1);
            this._writeSemaphoreLv3 = new SemaphoreSlim(1);
            this._chaRcv = chaRcv;
            this._chaWrt = chaWrt;
            this._chaNam = chaNam;
            this._cancellationToken = cancellationToken;

            this._packetQueue = new PacketQueue(102400, cancellationToken);
            this._bluetoothDevice = device;
            this._gattService = service;

            // The lambda drops the Task that HandleReceiveFromDevice returns, so the event source
            // never observes its completion or any exception.
            _chaRcv_OnValueChanged = (sender, args) =>
                     HandleReceiveFromDevice(sender, args);

            _chaRcv.ValueChanged += _chaRcv_OnValueChanged;
        }

        #endregion
        #region >>> InitializeBLENotificationsAsync

        /// <summary>
        /// Writes Notify to the receive characteristic's client configuration descriptor. A thrown
        /// error and a non-Success status both become BluetoothLENotificationException.
        /// </summary>
        public async Task InitializeBLENotificationsAsync()
        {
            GattCommunicationStatus status;
            try
            {
                status = await _chaRcv.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify);
            }
            catch (Exception ex)
            {
                throw new BluetoothLENotificationException($"Failed to enable notifications: {ex.Message}", ex);
            }

            if (status != GattCommunicationStatus.Success)
                throw new BluetoothLENotificationException(
                    $"Failed to enable notifications: {status}", null);
        }

        #endregion
        #region >>> PingAsync

        /// <summary>
        /// Does nothing and completes at once.
        /// </summary>
        public override Task PingAsync()
        {
            return Task.CompletedTask;
        }

        #endregion
        #region >>> NameAsync

        /// <summary>
        /// The time check and the update of _lastName happen under the level-3 lock, so two
        /// concurrent calls cannot both send. _lastName is set only after the write succeeds, so a
        /// failed send lets the next call try again.
        /// </summary>
        public override async Task NameAsync()
        {
            await _writeSemaphoreLv3.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                var now = DateTime.Now;
                // Example: if the last NAME went out at 10:00:00.0, a call at 10:00:00.8 sees 0.8
                // s, which is not more than 1 s, and is skipped; a call at 10:00:01.2 sends. The
                // comparison uses the local clock from DateTime.Now.
                if (now - _lastName > NameInterval)
                {
                    await WriteStringAsync("NAME").ConfigureAwait(false);
                    _lastName = now;
                }
            }
            finally
            {
                _writeSemaphoreLv3.Release();
            }
        }

        #endregion
        #region >>> SyncAsync

        /// <summary>
        /// Takes the same level-3 lock as NameAsync, so a SYNC and a NAME command never interleave
        /// on the wire.
        /// </summary>
        public override async Task SyncAsync()
        {
            await _writeSemaphoreLv3.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                await WriteStringAsync("SYNC").ConfigureAwait(false);
            }
            finally
            {
                _writeSemaphoreLv3.Release();
            }
        }

        #endregion
        #region >>> WriteStringAsync

        /// <summary>
        /// Characters outside ASCII are encoded as '?' by Encoding.ASCII. The log line is written
        /// only after the write completes without error.
        /// </summary>
        public async Task WriteStringAsync(string text)
        {
            await _writeSemaphoreLv2.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(text);
                await WriteBytesAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                Log(">>> sent: " + text);
            }
            finally
            {
                _writeSemaphoreLv2.Release();
            }
        }

        #endregion
        #region >>> ReadStringAsync

        /// <summary>
        /// Reads exactly length bytes, each under its own timeout. Holding the read lock keeps
        /// ReadBytesAsync from taking bytes in between. A length of 0 returns an empty string
        /// without touching the queue.
        /// </summary>
        public async Task<string> ReadStringAsync(int length)
        {
            await _readSemaphore.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                var bytes = new byte[length];
                await ReadBytesExactAsync(bytes, 0, length).ConfigureAwait(false);
                var text = System.Text.Encoding.ASCII.GetString(bytes);
                Log(">>> received: " + text);
                return text;
            }
            finally
            {
                _readSemaphore.Release();
            }
        }

        #endregion
        #region >>> WriteBytesAsync

        /// <summary>
        /// Innermost lock; every write path in this class ends here.
        /// </summary>
        public override async Task WriteBytesAsync(byte[] buffer, int offset, int count)
        {
            await _writeSemaphoreLv1.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                await WriteValueToChaAsync(buffer, offset, count).ConfigureAwait(false);
            }
            finally
            {
                _writeSemaphoreLv1.Release();
            }
        }

        #endregion
        #region >>> ReadBytesAsync

        /// <summary>
        /// Waits for data, then takes at most the queue's current Count, so it returns what is
        /// buffered instead of waiting for count bytes. Example: with 5 queued and count 3 it
        /// returns 3; with 2 queued and count 10 it returns 2. A false result from the wait becomes
        /// a TimeoutException.
        /// </summary>
        public override async Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            await _readSemaphore.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {

                var hasData = await WaitToReadPacketQueueAsync().ConfigureAwait(false);
                if (!hasData)
                    throw new TimeoutException();

                var toReadCount = Math.Min(_packetQueue.Count, count);
                var read = 0;

                while (toReadCount-- > 0)
                    buffer[offset + read++] = await GetByteFromPacketQueueAsync().ConfigureAwait(false);

                return read;
            }
            finally
            {
                _readSemaphore.Release();
            }
        }

        /// <summary>
        /// Takes no lock; ReadStringAsync holds _readSemaphore around it. Every byte waits
        /// separately, so a stall at any position fails the whole read.
        /// </summary>
        private async Task ReadBytesExactAsync(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
                buffer[i] = await GetByteFromPacketQueueAsync().ConfigureAwait(false);
        }

        #endregion
        #region >>> WriteValueToChaAsync

        /// <summary>
        /// With WriteWithoutResponse the peripheral sends no acknowledgment. AsBuffer wraps only
        /// the slice from offset of length count.
        /// </summary>
        private async Task WriteValueToChaAsync(byte[] buffer, int offset, int count)
        {
            var writeTask = _chaWrt.WriteValueAsync(buffer.AsBuffer(offset, count), GattWriteOption.WriteWithoutResponse).AsTask();
            await writeTask.WithTimeout(WriteTimeoutMs, _cancellationToken);
        }

        #endregion
        #region >>> GetByteFromPacketQueueAsync

        /// <summary>
        /// One dequeue yields one byte, bounded by ReadTimeoutMs and the reader's token.
        /// </summary>
        private Task<byte> GetByteFromPacketQueueAsync()
        {
            return _packetQueue.DequeueAsync().AsTask().WithTimeout(ReadTimeoutMs, _cancellationToken);
        }

        #endregion
        #region >>> WaitToReadPacketQueueAsync

        /// <summary>
        /// Waits until the queue reports readable data, bounded by ReadTimeoutMs and the reader's
        /// token.
        /// </summary>
        private Task<bool> WaitToReadPacketQueueAsync()
        {
            return _packetQueue.WaitToReadAsync().AsTask().WithTimeout(ReadTimeoutMs, _cancellationToken);
        }

        #endregion
        #region >>> HandleReceiveFromDevice

        /// <summary>
        /// Copies the notification payload into a new array of its full Length and enqueues it as
        /// one packet.
        /// </summary>
        private async Task HandleReceiveFromDevice(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            await _gattRcvSemaphore.WaitAsync(_cancellationToken).ConfigureAwait(false);
            try
            {
                var reader = DataReader.FromBuffer(args.CharacteristicValue);
                var bytes = new byte[args.CharacteristicValue.Length];
                reader.ReadBytes(bytes);
                await _packetQueue.EnqueueAsync(bytes).ConfigureAwait(false);
            }
            finally
            {
                _gattRcvSemaphore.Release();
            }
        }

        #endregion
        #region >>> DefaultLog

        private static void DefaultLog(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }

        #endregion
    }
}
