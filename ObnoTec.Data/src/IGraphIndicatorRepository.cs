/*
 * Adds listing and removal of indicators by graph id to the generic repository.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IGraphIndicatorRepository : IRepository<GraphIndicator>
    {
        IEnumerable<GraphIndicator> GetAllForGraph(long graphId);

        void RemoveAllForGraph(long graphId);
    }
}
