/*
 * Classifies how a device connects; BtClassic and Mouse are aliases of Bluetooth and Other.
 */
namespace ObnoTec
{
    public enum DeviceKind
    {
        Comport,
        Bluetooth,
        Other,

        BtClassic = Bluetooth,
        Mouse = Other,
    }
}
