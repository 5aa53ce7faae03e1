/*
 * Routes protocol calls to a MouseDevice: Initialize reports the connected device to it, and
 * ReadPacketAsync delegates reading, never touching the passed connection.
 */
using System.Threading.Tasks;

namespace ObnoTec.Communication.Protocols
{
    public class SimulatorProtocol : Protocol
    {
        private MouseDevice device;

        public SimulatorProtocol(MouseDevice device)
        {
            this.device = device;
        }

        public override void Initialize(Device device, IConnection reader)
        {
            this.device.Connected(device);
        }

        public override Task ReadPacketAsync(Device device, IConnection reader)
        {
            return this.device.ReadPacketAsync(device);
        }
    }
}
