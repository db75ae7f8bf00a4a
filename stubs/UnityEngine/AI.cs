// Stand-in for Unity's navmesh (UnityEngine.AI): flat rectangular floor areas and the links
// between them that the level adds; SamplePosition finds the nearest point on them and
// CalculatePath walks area to area through the links.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshObstacleShape { Box }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly List<Bounds> _floors = new();
        static readonly List<(int a, int b, Vector3 at)> _links = new();

        /// <summary>Not Unity's: the level adds a floor area (its bounds' bottom face) and gets its index.</summary>
        public static int AddFloor(Bounds floor) { _floors.Add(floor); return _floors.Count - 1; }
        /// <summary>Not Unity's: a way between two floor areas at a point, such as a doorway.</summary>
        public static void AddLink(int a, int b, Vector3 at) => _links.Add((a, b, at));
        public static void Clear() { _floors.Clear(); _links.Clear(); }

        static Vector3 OnFloor(int i, Vector3 p)
        {
            var f = _floors[i];
            return new Vector3(Mathf.Clamp(p.x, f.min.x, f.max.x), f.min.y, Mathf.Clamp(p.z, f.min.z, f.max.z));
        }

        static int Nearest(Vector3 p, out Vector3 at)
        {
            int best = -1; at = p; float d = float.MaxValue;
            for (int i = 0; i < _floors.Count; i++)
            {
                var q = OnFloor(i, p); float e = (q - p).sqrMagnitude;
                if (e < d) { d = e; best = i; at = q; }
            }
            return best;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (Nearest(sourcePosition, out var at) < 0 || Vector3.Distance(at, sourcePosition) > maxDistance) return false;
            hit = new NavMeshHit { position = at };
            return true;
        }

        // Shortest way through the links, each leg straight across one area.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;
            int sa = Nearest(sourcePosition, out var s), ta = Nearest(targetPosition, out var t);
            if (sa < 0 || ta < 0) return false;
            // Nodes: 0 the start, 1 the target, 2.. the links.
            var pos = new List<Vector3> { s, t }; var areas = new List<int[]> { new[] { sa }, new[] { ta } };
            foreach (var l in _links) { pos.Add(l.at); areas.Add(new[] { l.a, l.b }); }
            var dist = Enumerable.Repeat(float.MaxValue, pos.Count).ToArray(); var prev = new int[pos.Count]; var done = new bool[pos.Count];
            dist[0] = 0;
            for (int k = 0; k < pos.Count; k++)
            {
                int u = -1;
                for (int i = 0; i < pos.Count; i++) if (!done[i] && dist[i] < float.MaxValue && (u < 0 || dist[i] < dist[u])) u = i;
                if (u < 0) break;
                done[u] = true;
                for (int v = 0; v < pos.Count; v++)
                    if (!done[v] && areas[u].Intersect(areas[v]).Any() && dist[u] + Vector3.Distance(pos[u], pos[v]) < dist[v])
                    { dist[v] = dist[u] + Vector3.Distance(pos[u], pos[v]); prev[v] = u; }
            }
            if (!done[1]) { path.corners = new[] { s }; path.status = NavMeshPathStatus.PathPartial; return true; }
            var corners = new List<Vector3>();
            for (int v = 1; v != 0; v = prev[v]) corners.Add(pos[v]);
            corners.Add(s); corners.Reverse();
            path.corners = corners.ToArray();
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
