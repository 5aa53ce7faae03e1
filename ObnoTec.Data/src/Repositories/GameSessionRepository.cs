/*
 * Patient-scoped queries over game sessions, plus the number for a patient's next session.
 */
using System.Collections.Generic;
using System.Linq;

using ObnoTec.Models.Sessions;

namespace ObnoTec.Repositories
{
    public class GameSessionRepository : Repository<GameSession>, IGameSessionRepository
    {
        public IEnumerable<GameSession> GetAllForPatient(long patientId)
        {
            return db.Query<GameSession>($"SELECT * FROM {table} WHERE patientid=?", patientId);
        }

        public void RemoveAllForPatient(long patientId)
        {
            db.Execute($"DELETE FROM {table} WHERE patientid=?", patientId);
        }

        public int GetNextSessionNumber(long patientId)
        {
            var sessions = GetAllForPatient(patientId);
            // One past the highest session number: numbers 2 and 5 give 6, and a patient with no
            // sessions starts at 1.
            return sessions.Count() == 0 ? 1 : sessions.Max(s => s.Number) + 1;
        }
    }
}
