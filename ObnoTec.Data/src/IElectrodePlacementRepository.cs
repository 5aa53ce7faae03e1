/*
 * Adds lookup and removal of electrode placements by session to the generic repository.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IElectrodePlacementRepository : IRepository<ElectrodePlacement>
    {
        ElectrodePlacement GetForSession(Session session);

        void RemoveAllForSession(Session session);
    }
}
