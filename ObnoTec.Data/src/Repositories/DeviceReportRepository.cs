/*
 * Stores device reports and links each one to device sessions through a join table, whose rows are
 * written and deleted together with the report. Table names for reports, sessions and links are
 * resolved once in the constructor and reused in the SQL. Reads attach derived data to the
 * reports: session numbers in GetAll, and the patient in the patient-based queries. Multi-step
 * writes run inside one transaction that is committed after every step.
 */
using System.Collections.Generic;
using System.Linq;

using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Models.Helpers;

namespace ObnoTec.Repositories
{
    public class DeviceReportRepository : IDeviceReportRepository
    {
        /// <summary>
        /// Table names cached by the constructor for use in the interpolated SQL.
        /// </summary>
        string table;
        string sessionTable;
        string joinTable;
        protected Database db => Database.Instance;

        IConditionRepository conditionRepo = new ConditionRepository();
        IPainTypeRepository painTypeRepo = new PainTypeRepository();

        public DeviceReportRepository()
        {
            table = db.TableName<DeviceReport>();
            sessionTable = db.TableName<DeviceSession>();
            joinTable = db.TableName<DeviceReportToSession>();
        }

        public IEnumerable<DeviceReport> GetAll()
        {
            var reports = db.QueryAll<DeviceReport>();
            var sessions = db.Query<SessionInfo>($"SELECT s.number AS sessionnumber, r.reportid AS reportid FROM {sessionTable} s INNER JOIN {joinTable} r ON s.id=r.sessionid");
            // Groups the (session number, report id) pairs by report so each report's numbers can
            // be found by id; the numbers keep the order the query returned.
            var sessionReports = sessions.GroupBy(s => s.ReportId).ToDictionary(s => s.Key);
            foreach (var report in reports)
            {
                // A report with no linked session gets an empty array rather than null.
                if (sessionReports.ContainsKey(report.Id))
                    report.SessionNumbers = sessionReports[report.Id].Select(x => x.SessionNumber).ToArray();
                else
                    report.SessionNumbers = new int[] { };
            }
            return reports;
        }

        public IEnumerable<DeviceReport> GetAllWithPatients()
        {
            var reports = GetAll();
            var patients = db.QueryAll<Patient>().ToDictionary(p => p.Id);
            // Every report's PatientId must match a loaded patient, or the dictionary indexer
            // throws KeyNotFoundException.
            foreach (var report in reports)
                report.Patient = patients[report.PatientId];
            return reports;
        }

        public IEnumerable<DeviceReport> GetAllForPatient(Patient patient)
        {
            var reports = db.Query<DeviceReport>($"SELECT * FROM {table} WHERE patientid=?", patient.Id);
            foreach (var report in reports)
                report.Patient = patient;
            return reports;
        }

        public IEnumerable<DeviceSession> GetSessions(DeviceReport report)
        {
            var query = $"SELECT s.* FROM {sessionTable} s INNER JOIN {joinTable}  r ON s.id=r.sessionid WHERE r.reportid=?";
            // Sessions come back sorted by date, oldest first.
            var sessions = db.Query<DeviceSession>(query, report.Id).OrderBy(s => s.Date).ToList();
            return sessions;
        }

        public int GetNextReportNumber(Patient patient)
        {
            var reports = db.Query<DeviceReport>($"SELECT number FROM {table} WHERE patientid=?", patient.Id);
            // The next number is one past the patient's highest: numbers 1 and 4 give 5, and no
            // reports give 1.
            return reports.Count() == 0 ? 1 : reports.Max(s => s.Number) + 1;
        }

        public bool IsSessionInUse(DeviceSession session)
        {
            return db.QueryValue<int>($"SELECT COUNT(*) FROM {joinTable}  WHERE sessionid=?", session.Id) > 0;
        }

        public void Add(DeviceReport item)
        {
            using (var transaction = db.BeginTransaction())
            {
                db.Insert(item);

                // Each session is linked by item.Id as it stands after the insert above.
                foreach (var session in item.Sessions)
                {
                    db.Insert(new DeviceReportToSession()
                    {
                        ReportId = item.Id,
                        SessionId = session.Id
                    });
                }
                transaction.Commit();
            }
        }

        public void Update(DeviceReport item)
        {
            db.Update(item);
        }

        public void Remove(long itemId)
        {
            using (var transaction = db.BeginTransaction())
            {
                db.DeleteById<DeviceReport>(itemId);
                db.Execute($"DELETE FROM {joinTable}  WHERE reportid=?", itemId);
                transaction.Commit();
            }
        }

        public void RemoveAllForPatient(long patientId)
        {
            using (var transaction = db.BeginTransaction())
            {
                // GetAllForPatient reads only patient.Id, so a Patient with just the id is enough;
                // the report ids are collected before the report rows are deleted below.
                var reports = GetAllForPatient(new Patient { Id = patientId });
                // With no reports the IN list would be empty, so the link delete is skipped.
                if (reports.Count() > 0)
                {
                    var ids = reports.Select(r => r.Id as object).ToArray();
                    db.Execute($"DELETE FROM {joinTable}  WHERE reportid IN (???)", ids);
                }

                db.Execute($"DELETE FROM {table} WHERE patientid=?", patientId);
                transaction.Commit();
            }
        }
    }
}
