/*
 * Session storage contract that derives from the plain marker, not IRepository<T>, so it declares
 * its own operations, mostly keyed by a patient or report id.
 */
using System.Collections.Generic;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec
{
    public interface ISessionRepository : IRepository
    {
        IEnumerable<Session> GetAllWithPatients();

        IEnumerable<Session> GetAllForPatient(long patientId);

        IEnumerable<DeviceSession> GetAllDeviceSessionsForPatient(long patientId);

        IEnumerable<DeviceSession> GetAllDeviceSessionsForReport(long reportId);

        int GetNextSessionNumber(long patientId);

        long GetDefaultConditionId(long patientId);

        void Add(Session session);

        void Update(Session session);

        /// <summary>
        /// Remove takes the whole session, unlike IRepository&lt;T&gt;.Remove, which takes an id.
        /// </summary>
        void Remove(Session session);

        void RemoveAllForPatient(long patientId);
    }
}
