/*
 * Adds to the Condition repository a HasSessions check and a removal that takes a replacement
 * condition.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IConditionRepository : IRepository<Condition>
    {
        bool HasSessions(Condition condition);

        void RemoveWithReplace(Condition delete, Condition replacement);
    }
}
