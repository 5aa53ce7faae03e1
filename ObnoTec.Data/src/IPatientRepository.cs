/*
 * Patient storage plus a default patient, the next patient id and an id-existence check.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IPatientRepository : IRepository<Patient>
    {
        Patient GetDefaultPatient();

        int GetNextPatientId();

        bool PatientIdExists(string patientId, long except);

        void SetDefaultPatient(Patient patient);
    }
}
