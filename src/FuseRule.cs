using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Vault
{
    // The siting constraints and the spread of the fuses as pure functions,
    // free of Unity.
    internal static class FuseRule
    {
        internal const int Count = 3;
        internal const float NavSnap = 1.5f;
        internal const float MaxShift = 1.2f;
        internal const float FloorGap = 0.35f;
        internal const float Headroom = 1.6f;
        internal const float ClearRadius = 0.2f;
        internal const float Spacing = 8f;

        // The first reason a candidate fails, or null when it passes.
        // Booleans and distances only, so this runs off Unity; the callers do
        // the raycasts.
        internal static string Reject(Probe p)
        {
            // The checks run in a fixed order, and the first failing check is the reason returned.
            if (!p.OnNav) return "no navmesh near";
            if (p.Shift > MaxShift) return $"navmesh {p.Shift:F1} m away";
            if (!p.FloorHit) return "no floor under it";
            if (p.FloorGap > FloorGap) return $"floor {p.FloorGap:F2} m off the navmesh";
            if (p.Embedded) return "inside a prop";
            if (p.Blocked) return "no clear space above";
            if (p.InVault) return "inside the vault";
            return p.Reachable ? null : "not reachable from the main entrance";
        }

        internal static List<(Spot, int)> Pick(IList<Spot> scrap, IList<Spot> nodes, Spot entrance, Random rng)
        {
            var got = new List<(Spot, int)>();
            var taken = new List<Vector3>();

            // Spots sorted by path length are cut into Count bands, with one fuse taken per band,
            // so fuses spread from near to far. With 10 spots the bands are 0–2, 3–5 and 6–9.
            var pool = scrap.OrderBy(x => x.PathLen).ToList();
            for (int band = 0; band < Count && pool.Count > 0; band++)
            {
                var slice = pool.Skip(pool.Count * band / Count).Take(pool.Count * (band + 1) / Count - pool.Count * band / Count).ToList();
                // When a band has no spot clear of earlier picks, any spot from the whole pool is
                // used instead.
                if (!TakeOne(slice, taken, rng, out var pick))
                {
                    // When nothing is left, the remaining fuses go to scan nodes.
                    if (!TakeOne(pool, taken, rng, out pick))
                        break;
                }
                taken.Add(pick.Pos);
                // The tag shows where a fuse came from: 0 for a scrap spot, 1 for a scan node, 2
                // for the entrance.
                got.Add((pick, 0));
            }

            // Then scan nodes, nearest first, for any fuse still unplaced.
            var scan = nodes.OrderBy(x => x.PathLen).ToList();
            while (got.Count < Count && TakeOne(scan, taken, rng, out var pick))
            {
                taken.Add(pick.Pos);
                got.Add((pick, 1));
            }

            // Degenerate maps with fewer eligible spots than fuses: spawn them
            // at the entrance rather than lose the run, half a metre apart.
            for (int i = 0; got.Count < Count; i++)
            {
                // Entrance fallbacks are placed 0, 0.5 and 1.0 m along x, with no siting checks.
                var spot = new Spot(entrance.Pos + new Vector3(0.5f * i, 0, 0), entrance.PathLen);
                taken.Add(spot.Pos);
                got.Add((spot, 2));
            }
            return got;
        }

        private static bool TakeOne(List<Spot> list, List<Vector3> taken, Random rng, out Spot f)
        {
            // A spot counts as near only if it is more than 0.3 m from every pick, which keeps
            // fuses from stacking. A far spot must also be more than Spacing (8 m) from every
            // pick. Far spots win when any exist.
            var near = list.Where(x => taken.All(q => Vector3.Distance(q, x.Pos) > 0.3f)).ToList();
            var far = near.Where(x => taken.All(q => Vector3.Distance(q, x.Pos) > Spacing)).ToList();
            var pool = far.Count > 0 ? far : near;
            if (pool.Count == 0) { f = default; return false; }
            // The choice is random within the pool, so the same seeded rng gives the same picks.
            f = pool[rng.Next(pool.Count)];
            return true;
        }

        // How many fuses are neither in a box nor lying loose.
        internal static int Missing(int inBoxes, int loose) => Math.Max(0, Count - inBoxes - loose);

        internal struct Spot
        {
            public Vector3 Pos;
            public float PathLen;
            public Spot(Vector3 pos, float len) { Pos = pos; PathLen = len; }
        }

        // What a probe learned about a candidate spot.
        internal struct Probe
        {
            public bool OnNav, FloorHit, Blocked, Embedded, Reachable, InVault;
            public float Shift, FloorGap;
        }
    }
}
