namespace ObnoTec.Models
{
  /// <summary>
  /// Represents a patient's condition. This is either optional or required, depending on the current session.
  /// </summary>
  public class Condition : IPacketable
  {
    /// <summary>
    /// Gets or sets the Id.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Flags this condition as special, if found in progress report.
    /// </summary>
    public bool IsNone
    {
      get { return Name == "None"; }
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>The string representation.</returns>
    public override string ToString()
    {
      return Name;
    }

    /// <summary>
    /// Returns a value indicating object equality. We can compare either by the object itself or by the ID.
    /// </summary>
    /// <param name="obj">The other condition.</param>
    /// <returns><c>true</c> if the other condition is considered equal; otherwise, <c>false</c>.</returns>
    public override bool Equals(object obj)
    {
      var other = obj as Condition;
      if (other == null) return false;           // null or not condition
      if (Id != 0 && Id == other.Id) return true; // equal ids
      if (Id == 0 && Id == other.Id && Name == other.Name) return true; // lookup equality
      return false;
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>Hash code.</returns>
    public override int GetHashCode()
    {
      return Id != 0 ? Id.GetHashCode() : (Name?.GetHashCode() ?? 0);
    }
  }
}
