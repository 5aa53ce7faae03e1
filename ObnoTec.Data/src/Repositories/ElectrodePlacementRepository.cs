/*
 * Reads and deletes electrode placements by session, matching both the session's id and the type
 * code from Database.GetSessionType, so a placement is tied to one session of one kind.
 */
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class ElectrodePlacementRepository : Repository<ElectrodePlacement>, IElectrodePlacementRepository
    {
        public ElectrodePlacement GetForSession(Session session)
        {
            return db.QueryRow<ElectrodePlacement>($"SELECT * FROM {table} WHERE sessionid=? AND sessiontype=?", session.Id, Database.GetSessionType(session));
        }

        public void RemoveAllForSession(Session session)
        {
            db.Execute($"DELETE FROM {table} WHERE sessionid=? AND sessiontype=?", session.Id, Database.GetSessionType(session));
        }
    }
}
