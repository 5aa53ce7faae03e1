/*
 * Lists and deletes graph markers by graph id, and suggests marker comments based on earlier
 * markers.
 */
using System.Collections.Generic;

using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class GraphMarkerRepository : Repository<GraphMarker>, IGraphMarkerRepository
    {
        public IEnumerable<string> GetCommonComments(GraphMarkerType type)
        {
            // Returns up to 15 distinct comment texts for the marker type, most used first.
            return db.QueryColumn<string>($"SELECT comments FROM {table} WHERE type=? GROUP BY comments ORDER BY COUNT(id) DESC LIMIT 15", type);
        }

        public IEnumerable<GraphMarker> GetAllForGraph(long graphId)
        {
            return db.Query<GraphMarker>($"SELECT * FROM {table} WHERE graphid=?", graphId);
        }

        public void RemoveAllForGraph(long graphId)
        {
            db.Execute($"DELETE FROM {table} WHERE graphid=?", graphId);
        }
    }
}
