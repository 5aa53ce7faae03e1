namespace ObnoTec.Models
{
    /// <summary>
    /// Difficulty of a game session; its values come from the application.
    /// </summary>
    public enum Difficulty
    {
    }
}
