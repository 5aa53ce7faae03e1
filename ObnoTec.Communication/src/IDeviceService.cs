/*
 * Contract for services that sync a BaseBluetoothDevice.
 */
namespace ObnoTec.Communication
{
    public interface IDeviceService
    {
        void Sync(BaseBluetoothDevice device);
    }
}
