/*
 * Adds to the graph repository an update of one graph's settings, located by graph id.
 */
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IGraphRepository : IRepository<Graph>
    {
        void UpdateSettings(long graphId, GraphSettings settings);
    }
}
