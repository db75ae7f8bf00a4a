/*
 * Decides each round, from the map seed, whether the facility gets a vault, and gathers every
 * dead-end tile as a candidate with door, floor-size, exclusion and navmesh path-length checks.
 * One candidate is then chosen by a seeded weighted roll that favours the farthest eligible rooms.
 * After a pick, it strips that room's AI nodes, scrap spots and hazard spots, chooses wall spots
 * for three junction boxes, gets fuse spots through FuseRule, and rolls three symbols. Everything
 * is recorded in a fresh Result stored in Last before any early return. One System.Random is used,
 * in order, for the day roll, the room pick, the box shuffle, the fuses and the symbols, so
 * changing the order of these calls changes what a given seed produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using DunGen;

namespace Vault
{
    // Whether today has a vault, which room it is, what is taken out of it, and
    // where its junction boxes and fuses go.
    internal static class Placement
    {
        /// <summary>
        /// Replaced at the start of every Run, even when there is no dungeon, so InVault and other
        /// readers never see an earlier round's vault; null before the first Run.
        /// </summary>
        internal static Result Last;

        /// <summary>
        /// Both floor limits must hold for FloorOk: this one is the shorter horizontal side of the
        /// tile bounds in metres, and the next is a count of 1 m navmesh grid cells.
        /// </summary>
        private const float MinFloorSide = 5f;
        private const float MinFloorArea = 25f;
        /// <summary>
        /// Fraction of eligible rooms, taken from the long-path end, that are marked Far and given
        /// weights.
        /// </summary>
        private const float FarShare = 0.4f;
        /// <summary>
        /// Starting minimum spacing between junction boxes; PlaceBoxes relaxes it to 18, 12 and
        /// then 6 m.
        /// </summary>
        private const float BoxApart = 25f;
        /// <summary>
        /// Straight-line distance a box's AI node must keep from the vault's door.
        /// </summary>
        private const float BoxFromVault = 20f;

        /// <summary>
        /// Raised on the no-vault-day, no-room-fits and success paths, but not when the dungeon is
        /// missing.
        /// </summary>
        internal static event Action<Result> Placed;

        private static void L(string s) => Plugin.Log.LogInfo(s);

        internal static void Run()
        {
            var rm = RoundManager.Instance;
            var so = StartOfRound.Instance;
            // The null-conditional chain turns any missing generator link into a null dungeon,
            // which the check below handles.
            var dungeon = rm?.dungeonGenerator?.Generator?.CurrentDungeon;

            var r = new Result();
            Last = r;

            if (rm == null || so == null || dungeon == null)
            {
                r.Message = "no dungeon";
                Plugin.Log.LogWarning("no dungeon: no vault today");
                return;
            }

            // Every random choice below comes from this seed, so the same map seed always gives
            // the same vault, boxes and fuses.
            r.MapSeed = Persist.PlacementSeed(so.randomMapSeed);
            r.Flow = rm.dungeonGenerator.Generator.DungeonFlow ? rm.dungeonGenerator.Generator.DungeonFlow.name : "?";
            r.Moon = so.currentLevel ? so.currentLevel.PlanetName : "?";

            var rng = new System.Random(r.MapSeed + 9113);
            r.Roll = rng.NextDouble();
            // NextDouble is in [0, 1), so with DayChance 0.25 a roll of 0.2 gives a vault day and
            // 0.3 does not; ForceVault overrides the roll.
            r.VaultDay = r.Roll < Plugin.DayChance.Value || Plugin.ForceVault.Value;

            var entrance = RoundManager.FindMainEntranceScript(false);
            // Vector3.zero stands for "no entrance found"; FindCandidates then skips path lengths,
            // which leaves no candidate a usable distance.
            r.Entrance = entrance != null ? (entrance.entrancePoint ? entrance.entrancePoint.position : entrance.transform.position) : Vector3.zero;

            // Find every dead end even on a vault-less day, so the overlay can show
            // what would have been filtered.
            FindCandidates(dungeon, rm, r);

            var eligible = r.Candidates.Where(c => c.Eligible).OrderBy(c => c.PathLen).ToList();
            // Example: 7 eligible rooms gives ceil(2.8) = 3 far rooms; 1 eligible room still gives
            // 1, because of the Max.
            int far = eligible.Count == 0 ? 0 : Mathf.Max(1, Mathf.CeilToInt(eligible.Count * FarShare));
            for (int i = 0; i < far; i++)
            {
                // The list is sorted by ascending path length, so the farthest room ends up with
                // weight far; with far = 3 the weights run 1, 2, 3 from nearest to farthest.
                eligible[eligible.Count - far + i].Far = true;
                eligible[eligible.Count - far + i].Weight = i + 1;
            }

            // The log below calls these rooms "far"; pass keeps the candidates' tile order, not
            // the path-length order.
            var pass = r.Candidates.Where(c => c.Passes).ToList();
            L($"seed {r.MapSeed} {r.Flow} on {r.Moon}: roll {r.Roll:F2} ({(r.VaultDay ? "vault day" : "no vault day")}), " +
              $"{r.DeadEnds} dead ends, {r.Candidates.Count(c => c.HasDoor)} behind doors, {eligible.Count} eligible, {pass.Count} far");

            if (Plugin.DebugOverlay.Value)
            {
                foreach (var c in r.Candidates)
                {
                    L($"  tile {c.TileIndex} {Clean(c.Tile.name)}: {c.Rules()}{(c.Passes ? " => CANDIDATE w" + c.Weight : "")}");
                }
            }

            // Candidates are already filled in, so listeners can still show them on a day without
            // a vault.
            if (!r.VaultDay)
            {
                r.Message = "no vault day";
                Placed?.Invoke(r);
                return;
            }

            if (pass.Count == 0)
            {
                r.Message = "no room fits: no vault today";
                L(r.Message);
                Placed?.Invoke(r);
                return;
            }

            // Weighted pick among the rooms that pass. The seed decides which.
            int total = pass.Sum(c => c.Weight);
            // Cumulative walk: with weights 1, 2, 3 (total 6) and roll 4, it subtracts 1 (roll 3),
            // then 2 (roll 1), then stops at index 2 because 1 < 3.
            int roll = rng.Next(total), pick = 0;
            while (roll >= pass[pick].Weight) { roll -= pass[pick].Weight; pick++; }
            var chosen = pass[pick];
            r.Chosen = chosen;
            L($"vault: tile {chosen.TileIndex} {Clean(chosen.Tile.name)}, {chosen.PathLen:F0} m from the main entrance, door at {chosen.DoorPos}");

            r.Fit = DoorFit.Build(chosen);
            // Filter runs before boxes and fuses. It removes the vault's AI nodes from the round's
            // list and deactivates its scrap spots, and FindObjectsOfType skips inactive objects,
            // so both later searches work on what is left.
            Filter(chosen, rm, r);
            PlaceBoxes(dungeon, rm, r, rng);
            PlaceFuses(r, rng);
            // Three symbols, each in the range 0 to 3.
            for (int i = 0; i < 3; i++) r.Symbols[i] = (byte)rng.Next(4);

            r.Message = $"vault in {Clean(chosen.Tile.name)}, {r.Boxes.Count} boxes, {r.Fuses.Count} fuses";
            L(r.Message);
            Placed?.Invoke(r);
        }

        /// <summary>
        /// Strips Unity's "(Clone)" suffix from instantiated object names for logs and notes.
        /// </summary>
        internal static string Clean(string n) => n.Replace("(Clone)", "").Trim();

        // ------------------------------------------------------------------
        // Dead ends and whether each one has a door to point at.
        //
        // A dead end is a tile with one used doorway (the way you came in),
        // and that doorway is what the door fit looks at.
        // ------------------------------------------------------------------
        private static void FindCandidates(Dungeon dungeon, RoundManager rm, Result r)
        {
            // The first main-path tile is the start room and can never be the vault; it is null
            // when the main path is empty.
            Tile start = dungeon.MainPathTiles.Count > 0 ? dungeon.MainPathTiles[0] : null;
            // Positions of apparatus, breakers, fire exits and vents are collected once here, not
            // once per tile.
            var lungs = UnityEngine.Object.FindObjectsOfType<LungProp>().Select(x => x.transform.position).ToList();
            var boxes = UnityEngine.Object.FindObjectsOfType<BreakerBox>().Select(x => x.transform.position).ToList();
            var exits = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(e => !e.isEntranceToBuilding)
                         .Select(x => x.transform.position).ToList();
            var vents = UnityEngine.Object.FindObjectsOfType<EnemyVent>().Select(x => x.transform.position).ToList();

            // Counted before the null skip so TileIndex always equals the index in AllTiles, which
            // ForTile relies on.
            int ti = -1;
            foreach (var t in dungeon.AllTiles)
            {
                ti++;
                // A dead end has exactly one used doorway.
                if (t == null || t.UsedDoorways.Count != 1) continue;
                r.DeadEnds++;
                var c = Make(t, ti);
                r.Candidates.Add(c);
                FindDoor(c.Door, rm, c);
                Floor(c);

                // The first matching reason wins. Each test looks for the object as a child of the
                // tile or for any such object's position inside the candidate.
                if (t == start) c.Excluded = "start tile";
                else if (t.GetComponentInChildren<EntranceTeleport>(true) != null || exits.Any(c.Inside)) c.Excluded = "fire exit";
                else if (t.GetComponentInChildren<LungProp>(true) != null || lungs.Any(c.Inside)) c.Excluded = "apparatus";
                else if (t.GetComponentInChildren<BreakerBox>(true) != null || boxes.Any(c.Inside)) c.Excluded = "breaker";
                else
                {
                    // A room with vents in it must leave at least two vents elsewhere.
                    int inMe = vents.Count(c.Inside);
                    // Example: with 5 vents and 3 inside, 2 remain elsewhere and the room stays;
                    // with 4 inside only 1 remains and the room is excluded.
                    if (inMe > 0 && vents.Count - inMe < 2) c.Excluded = "needed vent";
                }

                // Only rooms that could still qualify get the navmesh path cost.
                if (c.HasDoor && c.FloorOk && c.Excluded == null && r.Entrance != Vector3.zero)
                {
                    // Walk to a point just out of the door; the door prop itself is
                    // not always on the navmesh.
                    foreach (float step in new[] { 1.2f, 2f, 0.6f, 3f })
                    {
                        // Offsets along Out are tried in this order and the first reachable one
                        // wins; if all four fail, PathLen keeps the -1 from the last try.
                        if ((c.PathLen = PathLen(r.Entrance, c.DoorPos + c.Out * step)) >= 0) break;
                    }
                }
            }
        }

        private static Candidate Make(Tile t, int ti)
        {
            // The single used doorway of a dead end.
            var dw = t.UsedDoorways[0];
            var c = new Candidate { TileIndex = ti, Tile = t, Door = dw, Bounds = t.Bounds };
            c.DoorPos = dw.transform.position;

            // The doorway's own orientation, flattened and turned to point out of the tile.
            Vector3 o = dw.transform.forward; o.y = 0;
            // If the doorway's forward is nearly vertical, the direction from the bounds centre to
            // the door is used instead.
            if (o.sqrMagnitude < 0.01f) o = c.DoorPos - c.Bounds.center;
            o.y = 0; o.Normalize();
            // Flips the vector when it points toward the tile centre, so Out always leads away
            // from the room into the connecting tile.
            if (Vector3.Dot(c.Bounds.center - c.DoorPos, o) > 0) o = -o;
            c.Out = o;
            return c;
        }

        // A tile found at runtime (the rehearsal names any tile), same shape.
        internal static Candidate ForTile(Dungeon dungeon, RoundManager rm, int ti)
        {
            // Returns null for an out-of-range index or a tile that is not a dead end; unlike
            // FindCandidates it runs no floor or exclusion checks.
            if (ti < 0 || ti >= dungeon.AllTiles.Count) return null;
            var t = dungeon.AllTiles[ti];
            if (t == null || t.UsedDoorways.Count != 1) return null;
            var c = Make(t, ti);
            FindDoor(c.Door, rm, c);
            return c;
        }

        // A door is a DoorLock in the doorway's door prop, either directly or
        // as an object the prop spawns over the network.
        private static void FindDoor(Doorway d, RoundManager rm, Candidate c)
        {
            // Search both doorways of the connection: either side may hold the door prop.
            foreach (var door in new[] { d, d.ConnectedDoorway })
            {
                // d is checked before its connected doorway, and the first side with a lock
                // decides.
                var prop = door != null ? door.UsedDoorPrefabInstance : null;
                if (prop == null) continue;
                var kind = Clean(prop.name);

                var lock_ = prop.GetComponentInChildren<DoorLock>(true);
                // A lock anywhere under the prop, inactive children included, counts as a door.
                if (lock_ != null) { c.HasDoor = true; c.DoorKind = "direct " + kind; c.DoorObject = lock_.gameObject; return; }

                // A door spawned over the network: find the spawned copy at the socket's
                // position, first among the round's synced objects, then among all
                // network objects that hold a DoorLock.
                foreach (var synced in prop.GetComponentsInChildren<SpawnSyncedObject>(true))
                {
                    if (synced.spawnPrefab == null || synced.spawnPrefab.GetComponentInChildren<DoorLock>(true) == null) continue;
                    c.HasDoor = true;
                    c.DoorKind = "synced " + synced.spawnPrefab.name;
                    var at = synced.transform.position;
                    // The spawned copy must sit within 0.1 m of the spawner (squared distance
                    // 0.01).
                    c.DoorObject = rm.spawnedSyncedObjects.FirstOrDefault(g => g != null && (g.transform.position - at).sqrMagnitude < 0.01f);
                    if (c.DoorObject == null)
                        c.DoorObject = UnityEngine.Object.FindObjectsOfType<Unity.Netcode.NetworkObject>()
                            .Where(n => (n.transform.position - at).sqrMagnitude < 0.01f && n.GetComponentInChildren<DoorLock>(true) != null)
                            .Select(n => n.gameObject).FirstOrDefault();
                    // HasDoor stays true even when the spawned object cannot be found; only the
                    // note records the miss.
                    if (c.DoorObject == null) c.DoorKind += " (spawned prop not found)";
                    return;
                }
                // Set only while DoorKind is still empty, so a note from the first side is not
                // overwritten.
                if (c.DoorKind == "") c.DoorKind = "no DoorLock in " + Clean(prop.name);
            }
            if (c.DoorKind == "") c.DoorKind = "open doorway";
        }

        // The floor patch: navmesh samples on a 1 m grid at the tile's floor plus 1,
        // 1.25 m range, kept if the hit is within 0.55 horizontally and inside the room.
        private static void Floor(Candidate c)
        {
            var b = c.Bounds;
            // MinSide comes from the tile bounds, not from the walkable area.
            c.MinSide = Mathf.Min(b.size.x, b.size.z);
            int area = 0;
            float y = b.min.y + 1f;
            // Samples cell centres; bounds of 6 × 8 m give 48 samples, and each one counts as one
            // cell of floor.
            for (float x = b.min.x + 0.5f; x < b.max.x; x += 1f)
            {
                for (float z = b.min.z + 0.5f; z < b.max.z; z += 1f)
                {
                    if (NavMesh.SamplePosition(new Vector3(x, y, z), out var h, 1.25f, NavMesh.AllAreas))
                    {
                        // A sample counts only if the snapped hit stays under its own cell and
                        // inside the room, so floor from a neighbouring tile is not counted.
                        if (Mathf.Abs(h.position.x - x) < 0.55f && Mathf.Abs(h.position.z - z) < 0.55f && c.Inside(h.position)) area++;
                    }
                }
            }
            c.FloorArea = area;
            // Example: a 6 × 8 room with 24 counted cells fails on area even though its sides
            // pass.
            c.FloorOk = c.MinSide >= MinFloorSide && c.FloorArea >= MinFloorArea;
        }

        internal static float PathLen(Vector3 from, Vector3 to)
        {
            // Returns -1 if either end cannot be snapped (within 3 m and 2.5 m) or the path is not
            // complete; otherwise it returns the sum of the corner-to-corner segment lengths.
            if (!NavMesh.SamplePosition(from, out var a, 3f, NavMesh.AllAreas)) return -1;
            if (!NavMesh.SamplePosition(to, out var b, 2.5f, NavMesh.AllAreas)) return -1;
            var p = new NavMeshPath();
            if (!NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, p)) return -1;
            if (p.status != NavMeshPathStatus.PathComplete) return -1;
            float len = 0;
            for (int i = 1; i < p.corners.Length; i++) len += Vector3.Distance(p.corners[i - 1], p.corners[i]);
            return len;
        }

        // ------------------------------------------------------------------
        // What the vault takes out of the level
        // ------------------------------------------------------------------
        private static void Filter(Candidate v, RoundManager rm, Result r)
        {
            // Null entries pass through into keep unchanged; only non-null nodes inside the vault
            // are removed.
            var all = rm.insideAINodes ?? Array.Empty<GameObject>();
            r.NodesBefore = all.Length;
            var keep = new List<GameObject>();
            foreach (var n in all)
            {
                if (n != null && v.Inside(n.transform.position)) { r.RemovedNodes.Add(n.transform.position); continue; }
                keep.Add(n);
            }
            // Replaces the round's node array, so later code reading insideAINodes, PlaceBoxes and
            // PlaceFuses included, never sees vault nodes.
            rm.insideAINodes = keep.ToArray();
            r.NodesAfter = keep.Count;

            var vents = UnityEngine.Object.FindObjectsOfType<EnemyVent>();
            r.VentsBefore = vents.Length;
            // Vents are only recorded here; unlike scrap and hazard spots they are not
            // deactivated.
            foreach (var ve in vents)
                if (v.Inside(ve.transform.position)) r.RemovedVents.Add(ve.transform.position);

            // Nothing spawns in the vault: its scrap spots and hazard spots are switched off.
            foreach (var s in UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>())
            {
                if (!v.Inside(s.transform.position)) continue;
                r.LootSpots.Add(s.transform.position);
                s.gameObject.SetActive(false);
            }
            foreach (var h in UnityEngine.Object.FindObjectsOfType<RandomMapObject>())
            {
                if (!v.Inside(h.transform.position)) continue;
                r.RemovedHazards.Add(h.transform.position);
                h.gameObject.SetActive(false);
            }
            // Counted after deactivation, so the vault's spots are not included in the total.
            r.ScrapSpots = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>().Length;

            L($"filtered: AI nodes {r.NodesBefore} -> {r.NodesAfter}, vents removed {r.RemovedVents.Count}/{r.VentsBefore}, " +
              $"loot spots {r.LootSpots.Count}, hazard spots skipped {r.RemovedHazards.Count}, scrap spots left {r.ScrapSpots}");
        }

        // Whether a point lies in today's vault.
        internal static bool InVault(Vector3 p) => Last?.Chosen != null && Last.Chosen.Inside(p);

        // ------------------------------------------------------------------
        // Three junction boxes on walls elsewhere in the facility
        //
        // Wall spots are AI nodes in other tiles with at least two doorways,
        // at least BoxFromVault from the vault's door, that have a flat wall
        // close by. The three picks are spaced at least BoxApart apart and in
        // different branches; if that cannot be met, the spacing is relaxed in
        // steps and branches may repeat.
        // ------------------------------------------------------------------
        private static void PlaceBoxes(Dungeon dungeon, RoundManager rm, Result r, System.Random rng)
        {
            var v = r.Chosen;
            var tiles = dungeon.AllTiles.ToList();
            // Used-doorway positions from every tile, for Wall's distance-from-doorway test.
            var doors = dungeon.AllTiles.SelectMany(t => t.UsedDoorways).Select(d => d.transform.position).ToList();
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

            var picks = new List<Spot>();
            foreach (var node in rm.insideAINodes ?? Array.Empty<GameObject>())
            {
                if (node == null) continue;
                var np = node.transform.position;
                // With overlapping bounds, the node belongs to the first tile in AllTiles that
                // contains it.
                int idx = tiles.FindIndex(t => t != null && t.Bounds.Contains(np));
                if (idx < 0) continue;
                var t = tiles[idx];
                // Skips the vault tile and every dead end, so boxes only sit in tiles with two or
                // more used doorways.
                if (t == v.Tile || t.UsedDoorways.Count < 2) continue;
                if (Vector3.Distance(np, v.DoorPos) < BoxFromVault) continue;
                if (!Wall(np, mask, t, doors, out var s)) continue;
                var m = t.Placement;
                s.Node = np;
                s.PathLen = PathLen(r.Entrance, np);
                if (s.PathLen < 0) continue;
                s.TileIndex = idx; s.TileName = Clean(t.name);
                // Main-path tiles are split into depth thirds: depth 0.5 gives (int)1.5 = main-1,
                // and depth 1.0 gives 3, clamped to main-2; branch tiles are keyed by branch id.
                s.Key = m.IsOnMainPath ? "main-" + Mathf.Min(2, (int)(m.NormalizedPathDepth * 3)) : "branch-" + m.BranchId;
                picks.Add(s);
            }
            // Sorting first makes the seeded shuffle independent of the order of the node array.
            picks = picks.OrderBy(s => s.TileIndex).ThenBy(s => s.Pos.x).ThenBy(s => s.Pos.z).ToList();
            for (int i = picks.Count - 1; i > 0; i--)
            {
                // Fisher–Yates shuffle that uses the shared rng.
                int j = rng.Next(i + 1); (picks[i], picks[j]) = (picks[j], picks[i]);
            }

            // Branch spots come first, each group keeping its shuffled order, so the greedy pass
            // below prefers them.
            var branchesFirst = picks.Where(s => s.Key.StartsWith("branch")).Concat(picks.Where(s => !s.Key.StartsWith("branch"))).ToList();
            // Tries 25 m with distinct keys, then 25 m with repeats allowed, then 18, 12 and 6 m
            // the same way; the first pass that fits three spots wins.
            foreach (float apart in new[] { BoxApart, 18f, 12f, 6f })
            {
                foreach (bool distinct in new[] { true, false })
                {
                    var chosen = new List<Spot>();
                    foreach (var s in branchesFirst)
                    {
                        if (chosen.Count == 3) break;
                        if (distinct && chosen.Any(p => p.Key == s.Key)) continue;
                        if (chosen.Any(p => Vector3.Distance(p.Pos, s.Pos) < apart)) continue;
                        chosen.Add(s);
                    }
                    if (chosen.Count == 3)
                    {
                        r.Boxes.AddRange(chosen);
                        r.BoxNote = $"{picks.Count} wall spots, {picks.Select(s => s.Key).Distinct().Count()} branches/thirds; apart >= {apart} m, " +
                                    (distinct ? "different branches" : "branches may repeat");
                        L("junction boxes: " + r.BoxNote + ": " + string.Join("; ", r.Boxes.Select(b => $"{b.Key} {b.TileName} {b.Pos}")));
                        return;
                    }
                }
            }
            // When every pass fails, no boxes are added to the result.
            r.BoxNote = $"only {picks.Count} wall spots: could not place 3 boxes";
            Plugin.Log.LogWarning("junction boxes: " + r.BoxNote);
        }

        private static bool Wall(Vector3 node, int mask, Tile t, List<Vector3> doorways, out Spot spot)
        {
            spot = null;
            // Rays start 1.3 m above the AI node.
            Vector3 org = node + Vector3.up * 1.3f;
            RaycastHit best = default; bool any = false;
            for (int i = 0; i < 8; i++)
            {
                // Eight directions 45° apart in the tile's own frame.
                var dir = t.transform.rotation * (Quaternion.Euler(0, i * 45, 0) * Vector3.forward);
                // A hit within 4 m whose normal is nearly horizontal (|y| < 0.15) counts as a
                // wall; the nearest such hit is kept.
                if (Physics.Raycast(org, dir, out var h, 4f, mask, QueryTriggerInteraction.Ignore) && Mathf.Abs(h.normal.y) < 0.15f)
                {
                    if (!any || h.distance < best.distance) { best = h; any = true; }
                }
            }
            if (!any) return false;
            var n = best.normal; n.y = 0; n.Normalize();
            var right = Vector3.Cross(Vector3.up, n);
            var p = best.point;
            const float Inset = 0.4f;
            for (int u = -1; u <= 1; u++)
            for (int v = -1; v <= 1; v++)
            {
                // A 3 × 3 grid over a patch about 1 m wide and 1.2 m tall; each ray starts 0.4 m
                // out from the wall and aims back at it.
                if (!Physics.Raycast(p + n * Inset + right * (0.5f * u) + Vector3.up * (0.6f * v), -n, out var h, 0.8f, mask, QueryTriggerInteraction.Ignore)) return false;
                // Each hit must land within 0.08 m of the expected 0.4 m, with a normal within
                // about 25° of the first, so the wall is flat across the patch.
                if (Mathf.Abs(h.distance - Inset) > 0.08f || Vector3.Dot(h.normal, n) < 0.9f) return false;
            }
            // The box spans from 0.08 to 0.52 m off the wall; any collider in it rejects the spot.
            if (Physics.CheckBox(p + n * 0.3f, new Vector3(0.5f, 0.6f, 0.22f), Quaternion.LookRotation(n), mask, QueryTriggerInteraction.Ignore)) return false;
            // A floor below within reach, and the spot at least 0.9 m above it.
            if (!Physics.Raycast(p + n * Inset, Vector3.down, out var f, 1.9f, mask, QueryTriggerInteraction.Ignore)) return false;
            // Floor must lie within 1.9 m below the spot and at least 0.9 m beneath it.
            if (p.y - f.point.y < 0.9f) return false;
            // Never at a doorway.
            if (doorways.Any(d => Vector3.Distance(d, p) < 1.8f)) return false;
            // The wall point must also be inside the node's own tile, not a neighbour seen through
            // an opening.
            if (!t.Bounds.Contains(p)) return false;
            spot = new Spot { Pos = p, Normal = n };
            return true;
        }

        // ------------------------------------------------------------------
        // Three fuses: scrap spawn points, then AI nodes (FuseRule), then the
        // entrance if nothing in the facility qualifies.
        // ------------------------------------------------------------------
        private static void PlaceFuses(Result r, System.Random rng)
        {
            // Counts how often each rejection reason occurs, for the log only.
            var reasons = new Dictionary<string, int>();
            List<FuseRule.Spot> Good(IEnumerable<Vector3> from)
            {
                var list = new List<FuseRule.Spot>();
                // Sorting makes the probe order, and so the list order, independent of the order
                // in which scene objects were found.
                foreach (var p in from.OrderBy(p => p.x).ThenBy(p => p.y).ThenBy(p => p.z))
                {
                    var why = ProbeFuse(r, p, out var floor, out var len);
                    if (why == null) list.Add(new FuseRule.Spot(ToNumerics(floor), len));
                    else reasons[why] = reasons.TryGetValue(why, out var n) ? n + 1 : 1;
                }
                return list;
            }

            var scrap = Good(UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>().Select(s => s.transform.position));
            // AI nodes are probed only when there are fewer than 6 good scrap spots.
            var ai = scrap.Count >= 6 ? new List<FuseRule.Spot>() :
                     Good((RoundManager.Instance?.insideAINodes ?? Array.Empty<GameObject>()).Where(n => n != null).Select(n => n.transform.position));
            var entrance = EntranceSpot(r);

            // Each returned pair is a spot and its pool; per the log, 0 is a scrap spot, 1 an AI
            // node, and any other value the entrance. Third is the pair's index.
            var fuses = FuseRule.Pick(scrap, ai, entrance, rng);
            for (int i = 0; i < fuses.Count; i++)
                r.Fuses.Add(new Fuse { Pos = ToUnity(fuses[i].Item1.Pos), Third = i, Pool = fuses[i].Item2, PathLen = fuses[i].Item1.PathLen });

            L($"fuses: {scrap.Count} good scrap spots, {ai.Count} good AI nodes; turned down: " +
              (reasons.Count == 0 ? "none" : string.Join(", ", reasons.Select(kv => $"{kv.Value} {kv.Key}"))) + "; " +
              string.Join("; ", r.Fuses.Select(f => $"{(f.Pool == 0 ? "scrap spot" : f.Pool == 1 ? "AI node" : "entrance")} {f.PathLen:F0} m")));
        }

        /// <summary>
        /// FuseRule works on System.Numerics vectors, so positions are converted at this boundary.
        /// </summary>
        private static System.Numerics.Vector3 ToNumerics(Vector3 v) => new System.Numerics.Vector3(v.x, v.y, v.z);
        private static Vector3 ToUnity(System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        // Why a fuse spot is turned down, or null; floor and length come back
        // from the same pass so they agree.
        internal static string ProbeFuse(Result r, Vector3 spot, out Vector3 floor, out float len)
        {
            floor = spot; len = -1;
            // Falls back to all layers when StartOfRound is missing.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            var pr = new FuseRule.Probe();
            // If navmesh snapping fails, only OnNav is left false and FuseRule.Reject gives the
            // verdict.
            if (NavMesh.SamplePosition(spot, out var h, FuseRule.NavSnap, NavMesh.AllAreas))
            {
                pr.OnNav = true;
                // Shift is the horizontal distance the navmesh snap moved the point.
                var flat = h.position; pr.Shift = new Vector2(flat.x - spot.x, flat.z - spot.z).magnitude;
                // Floor is taken from a ray that starts 0.5 m above the snapped point and reaches
                // 1.5 m down; with no hit, floor stays at the original spot.
                if (Physics.Raycast(flat + Vector3.up * 0.5f, Vector3.down, out var fh, 1.5f, mask, QueryTriggerInteraction.Ignore))
                { pr.FloorHit = true; pr.FloorGap = Mathf.Abs(fh.point.y - flat.y); floor = fh.point; }
                // A small sphere just above the floor detects a spot sunk into geometry.
                pr.Embedded = Physics.CheckSphere(floor + Vector3.up * 0.12f, 0.08f, mask, QueryTriggerInteraction.Ignore);
                // The capsule from 0.45 m up to Headroom checks clearance above the spot.
                pr.Blocked = Physics.CheckCapsule(floor + Vector3.up * 0.45f, floor + Vector3.up * FuseRule.Headroom, FuseRule.ClearRadius, mask, QueryTriggerInteraction.Ignore);
                pr.InVault = r.Chosen != null && r.Chosen.Inside(floor);
                // The path is measured to the same floor point that is returned, so floor and len
                // agree.
                len = PathLen(r.Entrance, floor); pr.Reachable = len >= 0;
            }
            return FuseRule.Reject(pr);
        }

        private static FuseRule.Spot EntranceSpot(Result r)
        {
            var at = r.Entrance;
            // The entrance is snapped to the navmesh within 3 m when possible; its path length is
            // 0 by definition.
            if (NavMesh.SamplePosition(r.Entrance, out var h, 3f, NavMesh.AllAreas)) at = h.position;
            return new FuseRule.Spot(ToNumerics(at), 0f);
        }
    }
}
