using ObnoTec.Data;
using ObnoTec.Models.Sessions;
using System;

namespace ObnoTec.Models
{
  /// <summary>
  /// Encapsulates information about a DataLink report.
  /// </summary>
  /// <seealso cref="ObnoTec.IPacketable" />
  public class DeviceReport : IPacketable
  {
    /// <summary>
    /// Gets or sets the Id.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the patient ID.
    /// </summary>
    public long PatientId { get; set; }

    /// <summary>
    /// Gets or sets the number.
    /// </summary>
    public int Number { get; set; }

    /// <summary>
    /// Gets or sets the date.
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// Gets or sets the comments.
    /// </summary>
    public string Comments { get; set; }


    /// <summary>
    /// Gets or sets the patient.
    /// </summary>
    [Ignore]
    public Patient Patient { get; set; }

    /// <summary>
    /// Gets or sets the sessions.
    /// </summary>
    [Ignore]
    public DeviceSession[] Sessions { get; set; }

    /// <summary>
    /// Gets or sets the session numbers.
    /// </summary>
    [Ignore]
    public int[] SessionNumbers { get; set; }

    /// <summary>
    /// Gets the session numbers as string.
    /// </summary>
    public string SessionNumbersText
    {
      get {
        return SessionNumbers == null ? "" : string.Join(", ", SessionNumbers);
      }
    }
  }
}
