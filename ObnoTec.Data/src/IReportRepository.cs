/*
 * Report storage contract that derives from the plain marker, not IRepository<T>, so it declares
 * its own operations.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IReportRepository<TReport, TSession> : IRepository
    {
        IEnumerable<TReport> GetAll();

        IEnumerable<TReport> GetAllForPatient(Patient patient);

        IEnumerable<TSession> GetSessions(TReport report);

        int GetNextReportNumber(Patient patient);

        /// <summary>
        /// Add and Update take the whole report, while Remove takes only its id.
        /// </summary>
        bool IsSessionInUse(TSession session);

        void Add(TReport item);

        void Update(TReport item);

        void Remove(long itemId);

        void RemoveAllForPatient(long patientId);
    }
}
