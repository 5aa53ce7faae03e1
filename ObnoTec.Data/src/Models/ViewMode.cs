namespace ObnoTec.Models
{
    /// <summary>
    /// How a stored graph is shown; its values come from the application.
    /// </summary>
    public enum ViewMode
    {
    }
}
