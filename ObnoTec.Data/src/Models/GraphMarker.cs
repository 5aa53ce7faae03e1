using System;

namespace ObnoTec.Models
{
  /// <summary>
  /// Represents a graph marker in db.
  /// </summary>
  /// <seealso cref="ObnoTec.IPacketable" />
  public class GraphMarker : IPacketable
  {
    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the graph id.
    /// </summary>
    public long GraphId { get; set; }


    /// <summary>
    /// Gets or sets the comments.
    /// </summary>
    public string Comments { get; set; }

    /// <summary>
    /// Gets or sets the start time.
    /// </summary>
    public TimeSpan StartTime { get; set; }

    /// <summary>
    /// Gets or sets the end time.
    /// </summary>
    public TimeSpan EndTime { get; set; }

    /// <summary>
    /// Gets or sets the type.
    /// </summary>
    public GraphMarkerType Type { get; set; }


    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      var sepIndex = Comments?.IndexOf('\r') ?? -1;
      if (sepIndex == -1) return Comments;
      return Comments.Substring(0, sepIndex);
    }
  }
}
