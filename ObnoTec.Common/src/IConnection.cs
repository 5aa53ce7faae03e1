using System;
using System.Threading.Tasks;

namespace ObnoTec
{
    public interface IConnection : IDisposable
    {
        Task<bool> CanReadAsync();
        Task WriteBytesAsync(byte[] buffer, int offset, int count);
        Task<int> ReadBytesAsync(byte[] buffer, int offset, int count);

        /// <summary>
        /// Communicates with the connected device on the desired baud rate.
        /// If a reply is not received, the system will toggle between 
        /// 9600 and 57600 until a reply is received.
        /// </summary>
        Task<bool> SwitchBaudRateAsync();

        Task PingAsync();
        Task NameAsync();
        Task SyncAsync();
    }
}
