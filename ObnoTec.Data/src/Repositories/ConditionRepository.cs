/*
 * Checks and rewrites the condition id that session tables carry, so a condition can be tested for
 * use and deleted once its sessions point to another condition.
 */
using System.Linq;

using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class ConditionRepository : Repository<Condition>, IConditionRepository
    {
        public bool HasSessions(Condition condition)
        {
            // Any stops querying at the first session table with a matching row.
            return Database.GetSessionTables()
                .Any(t => db.QueryValue<int>($"SELECT COUNT(*) FROM {t} WHERE conditionid=?", condition.Id) > 0);
        }

        public void RemoveWithReplace(Condition delete, Condition replacement)
        {
            using (var transaction = db.BeginTransaction())
            {
                foreach (var table in Database.GetSessionTables())
                    db.Execute($"UPDATE {table} SET conditionid=? WHERE conditionid=?", replacement.Id, delete.Id);

                Remove(delete.Id);

                transaction.Commit();
            }
        }
    }
}
