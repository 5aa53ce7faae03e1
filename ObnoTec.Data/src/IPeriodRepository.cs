/*
 * Period storage plus listing with authors and a name-existence check.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IPeriodRepository : IRepository<Period>
    {
        IEnumerable<Period> GetAllWithAuthors();

        bool NameExists(string name);
    }
}
