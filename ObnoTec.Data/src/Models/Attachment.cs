namespace ObnoTec.Models
{
  /// <summary>
  /// Represents an attachment for a session.
  /// </summary>
  public class Attachment : IPacketable
  {
    /// <summary>
    /// Gets or sets the Id.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the session ID.
    /// </summary>
    public long SessionId { get; set; }

    /// <summary>
    /// Gets or sets the session type.
    /// </summary>
    public int SessionType { get; set; }

    /// <summary>
    /// Gets or sets the name of the file.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the contents of the file.
    /// </summary>
    public byte[] Contents { get; set; }
  }

}
