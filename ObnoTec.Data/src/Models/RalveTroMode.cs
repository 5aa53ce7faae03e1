namespace ObnoTec.Models
{
    /// <summary>
    /// Protocol type of a RalveTro session, as the device reports it.
    /// </summary>
    public enum RalveTroMode
    {
    }
}
