/*
 * Replays a text file of hex bytes as a simulated device connection. Each Connect builds a new
 * FileReader, which parses the whole file once and then serves its bytes in an endless loop,
 * pausing after every read.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Communication.Devices
{
    public class FileReader : BaseReader
    {
        private readonly CancellationToken token;

        public FileReader(string fileName, CancellationToken token = default(CancellationToken))
        {
            // Tokens are split on CR, LF and space. Blank tokens are dropped, and "00" trims to ""
            // and becomes "0", so "0A 00 ff" yields 10, 0, 255. Non-hex text or a value over FF
            // makes byte.Parse throw.
            var hex = File.ReadAllText(fileName);
            this.data = hex
                .Split(new char[] {'\r', '\n', ' '})
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(
                    x => x.TrimStart('0'))
                .Select(
                    x => x.Length == 0
                        ? "0"
                        : x)
                .Select(
                    x => byte.Parse(x, System.Globalization.NumberStyles.HexNumber))
                .ToArray();
            this.token = token;
        }

        private readonly byte[] data;

        private int position = 0;

        public override async Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Position wraps by modulo, so with 3 bytes a read of 5 gives bytes 0,1,2,0,1. An
                // empty file makes the modulo throw DivideByZeroException.
                buffer[offset + i] = this.data[this.position++ % this.data.Length];
            }

            // Integer division gives a 62 ms pause, and cancelling the token raises
            // TaskCanceledException.
            await Task.Delay(1000 / 16, this.token);

            return count;
        }
    }

    public class FileDevice : Device
    {
        private string fileName;

        private readonly CancellationToken token;

        public override string Description => $"[File]: {Path.GetFileName(fileName)}";

        public FileDevice(string fileName, CancellationToken token = default)
        {
            this.fileName = fileName;
            this.token = token;

            this.IsConnectable = true;
            this.IsPinRequired = false;
            this.Icon = "fileIcon";
        }

        /// <summary>
        /// Each call re-reads the file, and the new reader starts at position 0.
        /// </summary>
        public override IConnection Connect()
        {
            return new FileReader(this.fileName, this.token);
        }
    }
}
