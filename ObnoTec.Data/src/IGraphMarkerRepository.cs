/*
 * Adds listing and removal of markers by graph id, plus a query that returns comment strings for a
 * marker type.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IGraphMarkerRepository : IRepository<GraphMarker>
    {
        IEnumerable<string> GetCommonComments(GraphMarkerType type);

        IEnumerable<GraphMarker> GetAllForGraph(long graphId);

        void RemoveAllForGraph(long graphId);
    }
}
