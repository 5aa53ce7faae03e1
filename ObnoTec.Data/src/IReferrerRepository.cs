/*
 * Referrer storage plus a check for linked progress reports.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IReferrerRepository : IRepository<Referrer>
    {
        bool HasProgressReport(Referrer referrer);
    }
}
