namespace ObnoTec
{
    public enum DeviceKind
    {
        Comport,
        Bluetooth,
        Other,
    }
}
