/*
 * Reads all options and saves each one by updating it and inserting it when Update returns false,
 * with one transaction per call.
 */
using System.Collections.Generic;

using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class OptionRepository : IOptionRepository
    {
        protected Database db => Database.Instance;

        public IEnumerable<Option> GetAll()
        {
            return db.QueryAll<Option>();
        }

        public void SaveAll(IEnumerable<Option> options)
        {
            using (var transaction = db.BeginTransaction())
            {
                // SaveAll applies the whole sequence in a single transaction, committed after the
                // last option.
                foreach (var option in options)
                {
                    if (!db.Update(option))
                        db.Insert(option);
                }
                transaction.Commit();
            }
        }

        public void Save(Option option)
        {
            using (var transaction = db.BeginTransaction())
            {
                if (!db.Update(option))
                    db.Insert(option);
                transaction.Commit();
            }
        }
    }
}
