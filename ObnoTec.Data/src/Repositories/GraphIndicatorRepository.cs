/*
 * Lists and deletes graph indicators by the id of the graph they belong to; GraphRepository uses
 * both when it loads and removes graphs.
 */
using System.Collections.Generic;

using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class GraphIndicatorRepository : Repository<GraphIndicator>, IGraphIndicatorRepository
    {
        public IEnumerable<GraphIndicator> GetAllForGraph(long graphId)
        {
            return db.Query<GraphIndicator>($"SELECT * FROM {table} WHERE graphid=?", graphId);
        }

        public void RemoveAllForGraph(long graphId)
        {
            db.Execute($"DELETE FROM {table} WHERE graphid=?", graphId);
        }
    }
}
