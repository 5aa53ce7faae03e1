/*
 * Wraps a SerialPort as a BaseReader. Reads and writes run synchronously on the port and are
 * handed back as already completed tasks. Disposal closes the port.
 */
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
    public class ComportReader : BaseReader
    {
        private readonly SerialPort port;
        private readonly CancellationToken token;

        public ComportReader(SerialPort port, CancellationToken token = default(CancellationToken))
        {
            this.port = port;
            this.token = token;
        }

        public async override Task<bool> CanReadAsync()
        {
            // Each call first waits 100 ms before checking for buffered input, so a caller that
            // polls in a loop is throttled.
            await Task.Delay(100);
            return port.BytesToRead > 0;
        }

        public override Task WriteBytesAsync(byte[] buffer, int offset, int count)
        {
            port.Write(buffer, offset, count);
            return Task.CompletedTask;
        }

        public override Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            return Task.FromResult(port.Read(buffer, offset, count));
        }

        public override Task<bool> SwitchBaudRateAsync()
        {
            // Toggles the rate: 9600 becomes 115200, and any other rate, including 115200, becomes
            // 9600.
            port.BaudRate = port.BaudRate == 9600 ? 115200 : 9600;
            return Task.FromResult(true);
        }

        protected override void Dispose(bool disposing)
        {
            // Any exception from closing or disposing the port is swallowed, so disposal does not
            // throw.
            try
            {
                port.Close();
                port.Dispose();
            }
            catch { }
        }
    }
}
