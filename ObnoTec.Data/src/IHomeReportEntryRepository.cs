/*
 * Adds listing and clearing of home report entries by patient, copying entries from one patient to
 * another, and inserting many entries in one call.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IHomeReportEntryRepository : IRepository<HomeReportEntry>
    {
        IEnumerable<HomeReportEntry> GetAllForPatient(long patientId);

        void ClearAll(long patientId);

        void CopyToOtherPatient(Patient patient, Patient target);

        void InsertAll(IEnumerable<HomeReportEntry> entries);
    }
}
