using ObnoTec.Models;

namespace ObnoTec
{
    /// <summary>
    /// Adds to the pain type repository a HasSessions check for a given pain type.
    /// </summary>
    public interface IPainTypeRepository : IRepository<PainType>
    {
        bool HasSessions(PainType painType);
    }
}
