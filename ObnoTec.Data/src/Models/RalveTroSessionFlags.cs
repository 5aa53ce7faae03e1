namespace ObnoTec.Models
{
    /// <summary>
    /// Miscellaneous flags of a RalveTro session, as the device reports them.
    /// </summary>
    [System.Flags]
    public enum RalveTroSessionFlags
    {
        None = 0,
    }
}
