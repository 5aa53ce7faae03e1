using System.ComponentModel.DataAnnotations;

namespace ObnoTec.Models
{
  /// <summary>
  /// Represents a database option (key-value tuple).
  /// </summary>
  public class Option : IPacketable
  {
    /// <summary>
    /// Gets or sets the key.
    /// </summary>
    [Key]
    public string Key { get; set; }

    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    public string Value { get; set; }
  }
}
