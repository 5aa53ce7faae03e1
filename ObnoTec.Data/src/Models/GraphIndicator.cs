namespace ObnoTec.Models
{
  /// <summary>
  /// Represent a graph indicator in db.
  /// </summary>
  /// <seealso cref="ObnoTec.IPacketable" />
  public class GraphIndicator : IPacketable
  {
    /// <summary>
    /// Gets or sets the Id.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the graph id.
    /// </summary>
    public long GraphId { get; set; }


    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    public double Value { get; set; }

    /// <summary>
    /// Gets or sets the comments.
    /// </summary>
    public string Comments { get; set; }
  }
}
