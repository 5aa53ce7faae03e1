/*
 * Adds a check for whether any progress report refers to the referrer, counting rows by referrerid
 * in the progress report table.
 */
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class ReferrerRepository : Repository<Referrer>, IReferrerRepository
    {
        public bool HasProgressReport(Referrer referrer)
        {
            var progressTable = db.TableName<ProgressReport>();
            return db.QueryValue<int>($"SELECT COUNT(*) FROM {progressTable} WHERE referrerid=?", referrer.Id) > 0;
        }
    }
}
