/*
 * Loads and saves graphs together with their markers and indicators, which are kept in their own
 * tables keyed by graph id. Adding and removing run inside one transaction that is committed after
 * the graph row and all its child rows are handled. Loading also rewrites sample times that go
 * backwards, in place on the loaded graph.
 */
using System.Linq;

using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class GraphRepository : Repository<Graph>, IGraphRepository
    {
        IGraphMarkerRepository markerRepo = new GraphMarkerRepository();
        IGraphIndicatorRepository indicatorRepo = new GraphIndicatorRepository();

        public override Graph GetById(long id)
        {
            var graph = base.GetById(id);
            // Markers and indicators are attached only when the graph row was found.
            if (graph != null)
            {
                graph.Markers = markerRepo.GetAllForGraph(id).ToArray();
                graph.Indicators = indicatorRepo.GetAllForGraph(id).ToArray();

                bool needsFix = false;
                needsFix |= FixSampleTimes(graph.Channel1Emg);
                needsFix |= FixSampleTimes(graph.Channel2Emg);
                needsFix |= FixSampleTimes(graph.Channel1Threshold);
                needsFix |= FixSampleTimes(graph.Channel2Threshold);
                needsFix |= FixSampleTimes(graph.Stim1);
                needsFix |= FixSampleTimes(graph.Stim2);
                needsFix |= FixSampleTimes(graph.Stim3);
                needsFix |= FixSampleTimes(graph.Stim4);
            }
            return graph;
        }

        public override void Add(Graph item)
        {
            using (var transaction = db.BeginTransaction())
            {
                base.Add(item);

                if (item.Markers != null)
                {
                    foreach (var marker in item.Markers)
                    {
                        // Each marker takes the graph id as it stands after base.Add, before the
                        // marker is stored.
                        marker.GraphId = item.Id;
                        markerRepo.Add(marker);
                    }
                }

                if (item.Indicators != null)
                {
                    foreach (var indicator in item.Indicators)
                    {
                        indicator.GraphId = item.Id;
                        indicatorRepo.Add(indicator);
                    }
                }

                transaction.Commit();
            }
        }

        public override void Remove(long id)
        {
            using (var transaction = db.BeginTransaction())
            {
                base.Remove(id);
                markerRepo.RemoveAllForGraph(id);
                indicatorRepo.RemoveAllForGraph(id);
                transaction.Commit();
            }
        }

        public void UpdateSettings(long graphId, GraphSettings settings)
        {
            // Only Id and Settings are filled, and Graph.SettingsFields is passed to Update along
            // with it.
            var graph = new Graph()
            {
                Id = graphId,
                Settings = settings
            };
            db.Update(graph, Graph.SettingsFields);
        }

        /// <summary>
        /// Walks from the second-to-last sample back to the first and lowers any time greater than
        /// the next sample's, so a low time spreads backwards: times 5, 7, 3 become 3, 3, 3.
        /// Samples are replaced in the caller's array; the method returns whether any sample
        /// changed, and false for null.
        /// </summary>
        private static bool FixSampleTimes(Sample[] samples)
        {
            bool needsFix = false;
            if (samples != null)
            {
                for (int i = samples.Length - 2; i >= 0; i--)
                {
                    if (samples[i].Time > samples[i+1].Time)
                    {
                        samples[i] = new Sample(samples[i+1].Time, samples[i].Value, samples[i].Type);
                        needsFix = true;
                    }
                }
            }
            return needsFix;
        }
    }
}
