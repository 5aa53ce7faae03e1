namespace ObnoTec.Models
{
    /// <summary>
    /// Sex of a patient.
    /// </summary>
    public enum Sex
    {
        Male,
        Female,
    }
}
