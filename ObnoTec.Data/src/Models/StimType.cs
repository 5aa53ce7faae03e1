namespace ObnoTec.Models
{
    /// <summary>
    /// Stimulation kind of a stored stim sample; stored as one byte.
    /// </summary>
    public enum StimType
    {
        None = 0,
        /// <summary>No stimulation: EMG only.</summary>
        Emg = 1,
        Continuous = 2,
        Burst = 3,
        Mod = 4,
        Han = 5,
    }
}
