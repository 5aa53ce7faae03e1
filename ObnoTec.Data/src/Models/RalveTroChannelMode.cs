namespace ObnoTec.Models
{
    /// <summary>
    /// Active channel mode of a RalveTro device, as the device reports it.
    /// </summary>
    public enum RalveTroChannelMode
    {
    }
}
