using ObnoTec.Data;
using ObnoTec.Models.Sessions;
using System.Collections.Generic;

namespace ObnoTec.Models
{
  /// <summary>
  /// Represents a patient.
  /// </summary>
  public class Patient : IPacketable
  {
    /// <summary>
    /// Gets the full name of the patient.
    /// </summary>
    public string FullName { get { return FirstName + " " + Surname; } }

    /// <summary>
    /// Gets or sets the Id.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the patient ID.
    /// </summary>
    public string PatientId { get; set; }

    /// <summary>
    /// Gets or sets the first name.
    /// </summary>
    public string FirstName { get; set; }

    /// <summary>
    /// Gets or sets the surname.
    /// </summary>
    public string Surname { get; set; }

    /// <summary>
    /// Gets or sets the sex.
    /// </summary>
    public Sex Sex { get; set; }

    /// <summary>
    /// Gets or sets the date of birth.
    /// </summary>
    public string DateOfBirth { get; set; }

    /// <summary>
    /// Gets or sets the hospital number.
    /// </summary>
    public string HospitalNumber { get; set; }

    /// <summary>
    /// Gets or sets the National Health Service number.
    /// </summary>
    public string NhsNumber { get; set; }

    /// <summary>
    /// Gets or sets the address.
    /// </summary>
    public string Address { get; set; }

    /// <summary>
    /// Gets or sets the post code.
    /// </summary>
    public string PostCode { get; set; }

    /// <summary>
    /// Gets or sets the country.
    /// </summary>
    public string Country { get; set; }

    /// <summary>
    /// Gets or sets the home phone.
    /// </summary>
    public string HomePhone { get; set; }

    /// <summary>
    /// Gets or sets the work phone.
    /// </summary>
    public string WorkPhone { get; set; }

    /// <summary>
    /// Gets or sets the notes.
    /// </summary>
    public string Notes { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this patient is the default patient.
    /// </summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// Gets or sets the collection of sessions.
    /// </summary>
    [Ignore]
    public ICollection<Session> Sessions { get; set; }

    /// <summary>
    /// Gets or sets the collection of game sessions.
    /// </summary>
    [Ignore]
    public ICollection<GameSession> GameSessions { get; set; }
  }
}
