/*
 * Stores a patient's progress reports and links each one to work-rest sessions through a join
 * table, whose rows are written and deleted together with the report. Reads fill in each report's
 * patient and a text list of its session numbers. Multi-step writes run in one transaction that is
 * committed after every step.
 */
using System.Collections.Generic;
using System.Linq;

using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Models.Helpers;

namespace ObnoTec.Repositories
{
    public class ProgressReportRepository : IProgressReportRepository
    {
        string table;
        string joinTable;
        protected Database db => Database.Instance;

        IConditionRepository conditionRepo = new ConditionRepository();
        IPainTypeRepository painTypeRepo = new PainTypeRepository();

        public ProgressReportRepository()
        {
            table = db.TableName<ProgressReport>();
            joinTable = db.TableName<ProgressReportToSession>();
        }

        public IEnumerable<ProgressReport> GetAll()
        {
            return db.QueryAll<ProgressReport> ();
        }

        public IEnumerable<ProgressReport> GetAllForPatient(Patient patient)
        {
            var wrTable = db.TableName<WorkRestSession>();
            
            var reports = db.Query<ProgressReport>($"SELECT * FROM {table} WHERE patientid=?", patient.Id);
            // Ids are boxed to object so the array can be passed as the values of the IN list.
            var ids = reports.Select(r => r.Id as object).ToArray();
            var sessions = new Dictionary<long, int[]>();

            // With no reports there is no IN list, so the session query is skipped.
            if (ids.Length > 0)
            {
                var query = $"SELECT s.number AS sessionnumber, r.progressreportid AS reportid FROM {wrTable} s " +
                            $"INNER JOIN {joinTable} r ON s.id=r.sessionid " +
                            $"WHERE r.progressreportid IN (???)";
                var sessionInfo = db.Query<SessionInfo>(query, ids);
                // Session numbers per report, sorted ascending: sessions 3, 1 and 2 become the
                // text "1, 2, 3" below.
                sessions = sessionInfo.GroupBy(s => s.ReportId, s => s.SessionNumber)
                    .ToDictionary(s => s.Key, s => s.OrderBy(x => x).ToArray());
            }
            
            foreach (var report in reports)
            {
                report.Patient = patient;
                // A report without linked sessions keeps whatever SessionNumbers was loaded.
                if (sessions.ContainsKey(report.Id))
                    report.SessionNumbers = string.Join(", ", sessions[report.Id]);
            }
            return reports;
        }

        public IEnumerable<WorkRestSession> GetSessions(ProgressReport report)
        {
            // Joins the workrestsessions table by its literal name; results are sorted by date,
            // oldest first.
            var query = $"SELECT s.* FROM workrestsessions s INNER JOIN {joinTable} p ON s.id=p.sessionid WHERE p.progressreportid=?";
            var sessions = db.Query<WorkRestSession>(query, report.Id).OrderBy(s => s.Date).ToList();
            return sessions;
        }

        public int GetNextReportNumber(Patient patient)
        {
            var reports = db.Query<ProgressReport>($"SELECT number FROM {table} WHERE patientid=?", patient.Id);
            // The next number is one past the patient's highest: 2 and 3 give 4, and no reports
            // give 1. Only the number column is selected.
            return reports.Count() == 0 ? 1 : reports.Max(s => s.Number) + 1;
        }

        public bool IsSessionInUse(WorkRestSession session)
        {
            return db.QueryValue<int>($"SELECT COUNT(*) FROM {joinTable} WHERE sessionid=?", session.Id) > 0;
        }

        public void Add(ProgressReport item)
        {
            using (var transaction = db.BeginTransaction())
            {
                db.Insert(item);

                // Each session gets one link row, keyed by item.Id as it stands after the insert.
                foreach(var session in item.Sessions)
                {
                    db.Insert(new ProgressReportToSession()
                    {
                        ProgressReportId = item.Id,
                        SessionId = session.Id
                    });
                }
                transaction.Commit();
            }
        }

        public void Update(ProgressReport item)
        {
            db.Update(item);
        }

        public void Remove(long itemId)
        {
            using (var transaction = db.BeginTransaction())
            {
                db.DeleteById<ProgressReport>(itemId);
                // The report's link rows are deleted in the same transaction.
                db.Execute($"DELETE FROM {joinTable} WHERE progressreportid=?", itemId);
                transaction.Commit();
            }
        }

        public void RemoveAllForPatient(long patientId)
        {
            using (var transaction = db.BeginTransaction())
            {
                // GetAllForPatient reads only patient.Id, so a Patient with just the id is enough;
                // the report ids are gathered before the report rows are deleted below.
                var reports = GetAllForPatient(new Patient { Id = patientId });
                // With no reports the IN list would be empty, so the link delete is skipped.
                if (reports.Count() > 0)
                {
                    var ids = reports.Select(r => r.Id as object).ToArray();
                    db.Execute($"DELETE FROM {joinTable} WHERE progressreportid IN (???)", ids);
                }

                db.Execute($"DELETE FROM {table} WHERE patientid=?", patientId);
                transaction.Commit();
            }
        }
    }
}
