/*
 * Reads, clears, copies and bulk-replaces one patient's home report entries.
 */
using System.Linq;
using System.Collections.Generic;

using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class HomeReportEntryRepository : Repository<HomeReportEntry>, IHomeReportEntryRepository
    {
        public IEnumerable<HomeReportEntry> GetAllForPatient(long patientId)
        {
            return db.Query<HomeReportEntry>($"SELECT * FROM {table} WHERE patientid=?", patientId);
        }

        public void ClearAll(long patientId)
        {
            db.Execute($"DELETE FROM {table} WHERE patientid=?", patientId);
        }

        public void CopyToOtherPatient(Patient patient, Patient target)
        {
            using (var transaction = db.BeginTransaction())
            {
                var entries = GetAllForPatient(patient.Id);
                foreach (var entry in entries)
                {
                    // Each loaded entry is given Id 0 and the target's patient id, then inserted;
                    // the source rows are left unchanged.
                    entry.Id = 0;
                    entry.PatientId = target.Id;
                    db.Insert(entry);
                }
                transaction.Commit();
            }
        }

        public void InsertAll(IEnumerable<HomeReportEntry> entries)
        {
            using (var transaction = db.BeginTransaction())
            {
                // Entries must not be empty, or First throws. Only the first entry's patient id
                // scopes the delete, so that patient's existing rows on any incoming date are
                // removed before the new entries are inserted, which replaces a day's entry
                // instead of adding a second one.
                var pid = entries.First().PatientId.ToString();
                var dates = entries.Select(e => e.Date as object).ToArray();
                db.Execute($"DELETE FROM {table} WHERE patientid={pid} AND date IN (???)", dates);

                foreach (var entry in entries)
                    db.Insert(entry);
                transaction.Commit();
            }
        }
    }
}
