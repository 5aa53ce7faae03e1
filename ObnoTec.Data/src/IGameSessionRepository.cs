/*
 * Adds listing, removal and next session number lookup, each keyed by patient id, to the game
 * session repository.
 */
using System.Collections.Generic;
using ObnoTec.Models.Sessions;

namespace ObnoTec
{
    public interface IGameSessionRepository : IRepository<GameSession>
    {
        IEnumerable<GameSession> GetAllForPatient(long patientId);

        void RemoveAllForPatient(long patientId);

        int GetNextSessionNumber(long patientId);
    }
}
