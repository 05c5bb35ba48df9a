/*
 * Runs a Dijkstra search over the 8-connected grid with integer costs: 2 for a straight step and 3
 * for a diagonal, keeping the 1.5 ratio. The first overload wraps a per-tile passable test into a
 * canStep that ignores the source tile. The goal is tested when a node is dequeued, so the first
 * goal reached is a cheapest one. The method returns null when the queue empties or the node
 * budget is exceeded.
 */
using System.Collections.Generic;

namespace Zenratro.Shared.World;

/// <summary>Najkrótsza ścieżka (8 kierunków) po kratkach świata.</summary>
public static class Pathfinder
{
    /// <summary>
    /// passable(x,y)=true, jeśli można wejść na kratkę. isGoal(x,y)=true, gdy cel osiągnięty.
    /// Zwraca listę kratek (bez startu) lub null, gdy cel nieosiągalny / przekroczono budżet.
    /// </summary>
    public static List<(int x, int y)>? Find(int sx, int sy, Func<int, int, bool> passable,
        Func<int, int, bool> isGoal, int maxNodes = 8000) =>
        Find(sx, sy, (_, _, x, y) => passable(x, y), isGoal, maxNodes);

    /// <summary>
    /// canStep(fromX,fromY,toX,toY) – czy krok z kratki na sąsiednią jest dozwolony.
    /// </summary>
    public static List<(int x, int y)>? Find(int sx, int sy, Func<int, int, int, int, bool> canStep,
        Func<int, int, bool> isGoal, int maxNodes = 8000)
    {
        var start = (sx, sy);
        var g = new Dictionary<(int, int), int> { [start] = 0 };
        var came = new Dictionary<(int, int), (int, int)>();
        var open = new PriorityQueue<(int x, int y), int>();
        open.Enqueue(start, 0);
        while (open.TryDequeue(out var cur, out var curCost))
        {
            // A node can be queued several times as cheaper routes are found. Entries costing more
            // than the best known g are stale and skipped.
            if (curCost > g[cur]) continue; // przestarzały wpis kolejki
            // The start tile never counts as a goal, so a returned path always has at least one
            // step.
            if (cur != start && isGoal(cur.x, cur.y))
            {
                var path = new List<(int, int)>();
                var n = cur;
                // Walks the predecessors back to the start without adding it. After reversing, the
                // first element is the first step and the last is the goal.
                while (n != start) { path.Add(n); n = came[n]; }
                path.Reverse();
                return path;
            }
            // g counts every node ever reached, not just expanded ones, so the budget limits
            // discovered tiles. It is checked before each expansion.
            if (g.Count > maxNodes) break; // ochrona przed eksplozją kosztów
            foreach (var dir in DirectionExtensions.All)
            {
                var (dx, dy) = dir.Offset();
                var nb = (cur.x + dx, cur.y + dy);
                if (!canStep(cur.x, cur.y, nb.Item1, nb.Item2)) continue;
                var step = curCost + (dir.IsDiagonal() ? 3 : 2);
                // A tile is only updated on a strictly cheaper cost, so ties keep the first route
                // found, in the order of All.
                if (g.TryGetValue(nb, out var prev) && prev <= step) continue;
                g[nb] = step;
                came[nb] = cur;
                open.Enqueue(nb, step);
            }
        }
        return null;
    }
}
