namespace ObnoTec.Models
{
    /// <summary>
    /// Protocol a session was run with; its values come from the application.
    /// </summary>
    public enum ProtocolType
    {
    }
}
