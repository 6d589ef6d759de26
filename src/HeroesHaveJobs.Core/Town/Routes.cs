using System.Collections.Generic;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Town
{
    /// <summary>Ways across the world map, along its roads (each road goes both ways).</summary>
    public static class Routes
    {
        /// <summary>The fewest roads from one node to another: the nodes after <paramref name="from"/>, ending at
        /// <paramref name="to"/>, in a new list; null when no road leads there.</summary>
        public static List<string> Find(GameData data, string from, string to)
        {
            if (data.Map == null || from == null || to == null || !data.Nodes.ContainsKey(from) || !data.Nodes.ContainsKey(to))
                return null;
            var cameFrom = new Dictionary<string, string> { [from] = null };
            var queue = new Queue<string>();
            queue.Enqueue(from);
            while (queue.Count > 0 && !cameFrom.ContainsKey(to))
            {
                string node = queue.Dequeue();
                foreach (var e in data.Map.Edges)
                {
                    string next = e.From == node ? e.To : e.To == node ? e.From : null;
                    if (next == null || cameFrom.ContainsKey(next)) continue;
                    cameFrom[next] = node;
                    queue.Enqueue(next);
                }
            }
            if (!cameFrom.ContainsKey(to)) return null;
            var path = new List<string>();
            for (string n = to; n != from; n = cameFrom[n]) path.Insert(0, n);
            return path;
        }
    }
}
