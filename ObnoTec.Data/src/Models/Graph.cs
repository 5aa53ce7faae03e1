using ObnoTec.Data;
using System.Linq;
using System.Reflection;

namespace ObnoTec.Models
{
  /// <summary>
  /// Represents the sample data for a session. Other properties are for utility use and are not written to the database.
  /// </summary>
  public class Graph : IPacketable
  {
    /// <summary>
    /// Gets or sets the Id.
    /// </summary>
    public long Id { get; set; }


    /// <summary>
    /// Gets or sets the EMG samples of the first channel.
    /// </summary>
    public Sample[] Channel1Emg { get; set; }


    /// <summary>
    /// Gets or sets the EMG samples of the second channel.
    /// </summary>
    public Sample[] Channel2Emg { get; set; }


    /// <summary>
    /// Gets or sets the threshold samples of the first channel.
    /// </summary>
    public Sample[] Channel1Threshold { get; set; }


    /// <summary>
    /// Gets or sets the threshold samples of the second channel.
    /// </summary>
    public Sample[] Channel2Threshold { get; set; }


    /// <summary>
    /// Gets or sets the template samples of the first channel.
    /// </summary>
    public Sample[] Channel1Template { get; set; }


    /// <summary>
    /// Gets or sets the template samples of the second channel.
    /// </summary>
    public Sample[] Channel2Template { get; set; }


    /// <summary>
    /// Gets or sets the stim1 samples.
    /// </summary>
    public Sample[] Stim1 { get; set; }


    /// <summary>
    /// Gets or sets the stim2 samples.
    /// </summary>
    public Sample[] Stim2 { get; set; }


    /// <summary>
    /// Gets or sets the stim3 samples.
    /// </summary>
    public Sample[] Stim3 { get; set; }


    /// <summary>
    /// Gets or sets the stim4 samples.
    /// </summary>
    public Sample[] Stim4 { get; set; }


    /// <summary>
    /// Gets or sets the stimulation parameters.
    /// </summary>
    public StimSample[] StimParams { get; set; }


    /// <summary>
    /// Gets or sets the settings.
    /// </summary>
    [Jagged]
    public GraphSettings Settings { get; set; }


    /// <summary>
    /// Gets or sets the collection of graph markers.
    /// </summary>
    [Ignore]
    public GraphMarker[] Markers { get; set; }


    /// <summary>
    /// Gets or sets the collection of graph indicators.
    /// </summary>
    [Ignore]
    public GraphIndicator[] Indicators { get; set; }


    /// <summary>
    /// The collection of all GraphSettings fields in the database. Useful for queries.
    /// </summary>
    public static readonly string[] SettingsFields = typeof(GraphSettings).GetProperties()
      .Select(p => $"Settings_{p.Name}").ToArray();

    /// <summary>
    /// Initializes a new instance of the <see cref="Graph"/> class.
    /// </summary>
    public Graph()
    {
      Settings = new GraphSettings();
    }


    public bool IsEmpty()
    {
      return
        (Channel1Emg       == null || Channel1Emg.Length       == 0 || Channel1Emg.All(x       => x.Value == 0)) &&
        (Channel2Emg       == null || Channel2Emg.Length       == 0 || Channel2Emg.All(x       => x.Value == 0)) &&
        (Stim1             == null || Stim1.Length             == 0 || Stim1.All(x             => x.Value == 0)) &&
        (Stim2             == null || Stim2.Length             == 0 || Stim2.All(x             => x.Value == 0)) &&
        (Stim3             == null || Stim3.Length             == 0 || Stim3.All(x             => x.Value == 0)) &&
        (Stim4             == null || Stim4.Length             == 0 || Stim4.All(x             => x.Value == 0));
    }
  }
}
