/*
 * Report repository contract for progress reports and work-rest sessions, adding nothing.
 */
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec
{
    public interface IProgressReportRepository : IReportRepository<ProgressReport, WorkRestSession>
    {
    }
}
