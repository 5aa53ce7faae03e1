/*
 * Specializes the report repository for device reports and sessions, adding a listing that also
 * loads patients.
 */
using System.Collections.Generic;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec
{
    public interface IDeviceReportRepository : IReportRepository<DeviceReport, DeviceSession>
    {
        IEnumerable<DeviceReport> GetAllWithPatients();
    }
}
