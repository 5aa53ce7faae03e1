namespace ObnoTec.Models
{
  /// <summary>
  /// Represents the pain type for the patient.
  /// </summary>
  public class PainType : IPacketable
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
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      return Name;
    }

    /// <summary>
    /// Returns a value indicating object equality. We can compare either by the object itself or by the ID.
    /// </summary>
    /// <param name="obj">The other pain type.</param>
    /// <returns><c>true</c> if the other pain type is considered equal; otherwise, <c>false</c>.</returns>
    public override bool Equals(object obj)
    {
      var other = obj as PainType;
      if (other == null) return false;           // null or not pain type

      // NOTE: The `Id` property is supposed to be the decisive factor in equality.
      //   After all, there can only be one record in db with a matching Id.
      //   However, we need to handle the situation with a PainType class
      //   that is synthesized in the code only and does not have an Id.
      //   In those instances, the `Name` property must be the decisive factor.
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
