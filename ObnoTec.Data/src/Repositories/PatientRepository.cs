/*
 * Stores patients, tracks a default patient and hands out numeric patient ids. Removing a patient
 * also removes their sessions, progress and device reports, home report entries and game storage
 * through those repositories, all inside one outer transaction.
 */
using System.Collections.Generic;
using System.Linq;
using System;

using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class PatientRepository : Repository<Patient>, IPatientRepository
    {
        public override IEnumerable<Patient> GetAll()
        {
            return db.Query<Patient>($"SELECT * FROM {table}");
        }

        public Patient GetDefaultPatient()
        {
            return db.QueryRow<Patient>($"SELECT * FROM {table} WHERE isdefault=1");
        }

        public int GetNextPatientId()
        {
            // PatientId is a string column, and values that don't parse as int are ignored: "7",
            // "A12" and "3" give 8, and no numeric ids give 1.
            var patients = db.Query<Patient>($"SELECT patientid FROM {table}");
            int max = 0;

            foreach (var patient in patients)
            {
                int id;
                if (int.TryParse(patient.PatientId, out id))
                    max = Math.Max(max, id);
            }

            return max + 1;
        }

        public bool PatientIdExists(string patientId, long except)
        {
            // The row whose id equals except is left out, so checking a patient's own value while
            // editing it does not count as a clash.
            return db.QueryValue<int>($"SELECT COUNT(*) FROM {table} WHERE id!=? AND patientid=?", except, patientId) != 0;
        }

        public void SetDefaultPatient(Patient patient)
        {
            using (var transaction = db.BeginTransaction())
            {
                // Clears the flag on every row first, so only the given patient is default
                // afterwards; null leaves no default.
                db.Execute($"UPDATE {table} SET isdefault=?", false);
                if (patient != null)
                    db.Execute($"UPDATE {table} SET isdefault=? WHERE id=?", true, patient.Id);
                transaction.Commit();
            }
        }

        public override void Remove(long patientId)
        {
            var sessionRepo = new SessionRepository();
            var progressRepo = new ProgressReportRepository();
            var deviceRepo = new DeviceReportRepository();
            var homeRepo = new HomeReportEntryRepository();
            var gameStorageRepo = new GameStorageRepository();

            using (var transaction = db.BeginTransaction())
            {
                db.DeleteById<Patient>(patientId);
                sessionRepo.RemoveAllForPatient(patientId);
                progressRepo.RemoveAllForPatient(patientId);
                deviceRepo.RemoveAllForPatient(patientId);
                homeRepo.ClearAll(patientId);
                gameStorageRepo.ClearAll(patientId);
                transaction.Commit();
            }
        }
    }
}
