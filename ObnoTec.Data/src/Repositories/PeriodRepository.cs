/*
 * Lists periods with their author users attached, and checks whether a period name is already
 * taken.
 */
using System.Collections.Generic;
using System.Linq;

using ObnoTec.Models;
namespace ObnoTec.Repositories
{
    public class PeriodRepository : Repository<Period>, IPeriodRepository
    {
        UserRepository repo = new UserRepository();

        public IEnumerable<Period> GetAllWithAuthors()
        {
            var periods = GetAll();
            // Users come from GetAllWithDeleted so that deleted authors still resolve; each lookup
            // goes through GetOrDefault by AuthorId.
            var users = repo.GetAllWithDeleted().ToDictionary(u => u.Id);
            foreach (var period in periods)
                period.Author = users.GetOrDefault(period.AuthorId);
            return periods;
        }

        public bool NameExists(string name)
        {
            return db.QueryValue<int>($"SELECT COUNT(*) FROM {table} WHERE name=?", name) != 0;
        }
    }
}
