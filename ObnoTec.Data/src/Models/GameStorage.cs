namespace ObnoTec.Models
{
  /// <summary>
  /// Represents persistent game settings.
  /// </summary>
  public class GameStorage : IPacketable
  {
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the patient id.
    /// </summary>
    public long PatientId { get; set; }

    /// <summary>
    /// Gets or sets the game.
    /// </summary>
    public string Game { get; set; }

    /// <summary>
    /// Gets or sets the storage.
    /// </summary>
    public string Storage { get; set; }
  }
}
