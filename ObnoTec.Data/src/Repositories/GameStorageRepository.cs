/*
 * Looks up one patient's stored entry for a named game, and deletes every stored entry for a
 * patient.
 */
using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class GameStorageRepository : Repository<GameStorage>, IGameStorageRepository
    {
        public GameStorage GetByGameAndPatient(string game, long patientId)
        {
            return db.QueryRow<GameStorage>($"SELECT * FROM {table} WHERE game=? AND patientid=?", game, patientId);
        }

        public void ClearAll(long patientId)
        {
            db.Execute($"DELETE FROM {table} WHERE patientid=?", patientId);
        }
    }
}
