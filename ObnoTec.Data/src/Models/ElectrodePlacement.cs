namespace ObnoTec.Models
{
  /// <summary>
  /// Represents the electrode placement for a session.
  /// </summary>
  public class ElectrodePlacement : IPacketable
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
    /// Gets or sets the image.
    /// </summary>
    public int Image { get; set; }

    /// <summary>
    /// Gets or sets the position of the first channel minus electrode.
    /// </summary>
    public int Minus1X { get; set; }

    /// <summary>
    /// Gets or sets the position of the first channel minus electrode.
    /// </summary>
    public int Minus1Y { get; set; }

    /// <summary>
    /// Gets or sets the position of the second channel minus electrode.
    /// </summary>
    public int Minus2X { get; set; }

    /// <summary>
    /// Gets or sets the position of the second channel minus electrode.
    /// </summary>
    public int Minus2Y { get; set; }

    /// <summary>
    /// Gets or sets the position of the first channel plus electrode.
    /// </summary>
    public int Plus1X { get; set; }

    /// <summary>
    /// Gets or sets the position of the first channel plus electrode.
    /// </summary>
    public int Plus1Y { get; set; }

    /// <summary>
    /// Gets or sets the position of the second channel plus electrode.
    /// </summary>
    public int Plus2X { get; set; }

    /// <summary>
    /// Gets or sets the position of the second channel plus electrode.
    /// </summary>
    public int Plus2Y { get; set; }

    /// <summary>
    /// Aligns the electrodes to default positions.
    /// </summary>
    public void SetupDefaultPositions()
    {
      if (Image == 0) { // real picture
        Minus1X = 114;
        Minus1Y =  98;
        Plus1X = 91;
        Plus1Y = 118;
      } else if (Image == 1) { // other picture
        Minus1X = 112;
        Minus1Y =  67;
        Plus1X = 113;
        Plus1Y =  36;
        Minus2X = 155;
        Minus2Y =  99;
        Plus2X =  72;
        Plus2Y =  97;
      }
    }
  }
}
