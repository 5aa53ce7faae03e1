/*
 * Reports whether any session table has a row with the pain type's id, stopping at the first table
 * that does.
 */
using System.Linq;

using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class PainTypeRepository : Repository<PainType>, IPainTypeRepository
    {
        public bool HasSessions(PainType painType)
        {
            return Database.GetSessionTables()
                .Any(t => db.QueryValue<int>($"SELECT COUNT(*) FROM {t} WHERE paintypeid=?", painType.Id) > 0);
        }
    }
}
