namespace ObnoTec.Models
{
  /// <summary>
  /// Links a DataLink report with a DataLink session.
  /// </summary>
  /// <seealso cref="ObnoTec.IPacketable" />
  public class DeviceReportToSession : IPacketable
  {
    /// <summary>
    /// Gets or sets the Id.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the session id.
    /// </summary>
    public long SessionId { get; set; }

    /// <summary>
    /// Gets or sets the report id.
    /// </summary>
    public long ReportId { get; set; }
  }
}
