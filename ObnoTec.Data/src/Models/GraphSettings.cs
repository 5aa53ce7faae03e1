namespace ObnoTec.Models
{
  /// <summary>
  /// Represents the visual settings for graph.
  /// </summary>
  public class GraphSettings : IPacketable
  {
    /// <summary>
    /// Gets or sets the thickness of the template line.
    /// </summary>
    public double TemplateLineWidth { get; set; }


    /// <summary>
    /// Gets or sets the offset.
    /// </summary>
    public double Offset { get; set; }


    /// <summary>
    /// Gets or sets the horizontal scale.
    /// </summary>
    public double ScaleX { get; set; }


    /// <summary>
    /// Gets or sets the first channel's signal scale.
    /// </summary>
    public double ScaleY { get; set; }


    /// <summary>
    /// Gets or sets the second channel's signal scale.
    /// </summary>
    public double ScaleY2 { get; set; }


    /// <summary>
    /// Gets or sets the graph view mode.
    /// </summary>
    public ViewMode ViewMode { get; set; }


    /// <summary>
    /// Gets or sets the Threshold1Enabled flag.
    /// </summary>
    public bool Threshold1Enabled { get; set; }


    /// <summary>
    /// Gets or sets the Threshold2Enabled flag.
    /// </summary>
    public bool Threshold2Enabled { get; set; }


    /// <summary>
    /// Gets or sets a value indicating whether markers are visible.
    /// </summary>
    public bool MarkersVisible { get; set; }
  }
}
