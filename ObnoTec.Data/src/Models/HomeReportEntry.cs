using ObnoTec.Data;
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;
using System;

namespace ObnoTec.Models
{
  /// <summary>
  /// Represents a home report entry.
  /// </summary>
  public class HomeReportEntry : IPacketable
  {
    /// <summary>
    /// An empty instance of a <see cref="HomeReportEntry"/>.
    /// </summary>
    public static readonly HomeReportEntry Empty = new HomeReportEntry();

    /// <summary>
    /// Initializes a new instance of the <see cref="HomeReportEntry"/> class.
    /// </summary>
    public HomeReportEntry()
    {
      Channel1 = new WorkRestChannel();
      Channel2 = new WorkRestChannel();
    }

    /// <summary>
    /// Gets or sets the Id.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the patient ID.
    /// </summary>
    public long PatientId { get; set; }

    /// <summary>
    /// Gets or sets the date.
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// Gets or sets the first channel.
    /// </summary>
    [Jagged]
    public WorkRestChannel Channel1 { get; set; }

    /// <summary>
    /// Gets or sets the second channel.
    /// </summary>
    [Jagged]
    public WorkRestChannel Channel2 { get; set; }

    /// <summary>
    /// Gets or sets the average threshold.
    /// </summary>
    public double AverageThreshold { get; set; }

    /// <summary>
    /// Gets or sets the average score.
    /// </summary>
    public double AverageScore { get; set; }

    /// <summary>
    /// Gets or sets the time to user in ETS.
    /// </summary>
    public TimeSpan EtsStimTime { get; set; }


    /// <summary>
    /// Gets or sets the average current in first stim.
    /// </summary>
    public double AveragemA1 { get; set; }

    /// <summary>
    /// Gets or sets the average current in second stim.
    /// </summary>
    public double AveragemA2 { get; set; }

    /// <summary>
    /// Gets or sets the average current in third stim.
    /// </summary>
    public double AveragemA3 { get; set; }

    /// <summary>
    /// Gets or sets the average current in fourth stim.
    /// </summary>
    public double AveragemA4 { get; set; }


    /// <summary>
    /// Gets or sets first stim charge.
    /// </summary>
    public double Stim1 { get; set; }

    /// <summary>
    /// Gets or sets second stim charge.
    /// </summary>
    public double Stim2 { get; set; }

    /// <summary>
    /// Gets or sets third stim charge.
    /// </summary>
    public double Stim3 { get; set; }

    /// <summary>
    /// Gets or sets fourth stim charge.
    /// </summary>
    public double Stim4 { get; set; }


    /// <summary>
    /// Gets or sets the ETS time.
    /// </summary>
    public TimeSpan EtsTime { get; set; }

    /// <summary>
    /// Gets or sets the EMG time.
    /// </summary>
    public TimeSpan EmgTime { get; set; }

    /// <summary>
    /// Gets or sets the stim time.
    /// </summary>
    public TimeSpan StimTime { get; set; }

    /// <summary>
    /// Gets the overall session time (ETS + EMG + Stim).
    /// </summary>
    public TimeSpan SessionTime
    {
      get { return EtsTime + EmgTime + StimTime; }
      set { }
    }

    /// <summary>
    /// Gets the overall stim charge.
    /// </summary>
    public double Stim
    {
      get { return Math.Max(Math.Max(Stim1, Stim2), Math.Max(Stim3, Stim4)); }
    }


    /// <summary>
    /// Gets the overall current.
    /// </summary>
    public double AveragemA
    {
      get { return Math.Max(Math.Max(AveragemA1, AveragemA2), Math.Max(AveragemA3, AveragemA4)); }
    }


    /// <summary>
    /// Gets or sets the sessions that were used for the report.
    /// </summary>
    [Ignore]
    public DeviceSession[] Sessions { get; set; }
  }
}
