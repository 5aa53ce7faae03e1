/*
 * Adds lookup by game name and patient id, and clearing by patient, to game storage.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IGameStorageRepository : IRepository<GameStorage>
    {
        GameStorage GetByGameAndPatient(string game, long patientId);

        void ClearAll(long patientId);
    }
}
