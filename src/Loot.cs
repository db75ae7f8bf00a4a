/*
 * Adds the vault's loot to the day's scrap on the host. A Harmony prefix on the round's
 * scrap-value sync calls Spawn with the sum of the day's scrap values. Spawn appends its network
 * objects and values to the arrays that the sync then sends. It draws pieces from a weighted pool
 * of vanilla scrap, splits a target worth among them, places them at spots in the chosen room and
 * records the results in the static counters and lists. One seeded System.Random drives the picks,
 * the values and the spots in a fixed order, so reordering those calls changes the outcome for a
 * given seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Vault
{
    /// <summary>The vault's loot spawns with the day's scrap (host only, piggybacked on vanilla's scrap sync), worth a share of the day's scrap.</summary>
    [HarmonyPatch]
    internal static class Loot
    {
        /// <summary>
        /// Showpiece names matched against itemName in Pool. Their order sets the pool's order, and
        /// so which piece a given roll lands on.
        /// </summary>
        static readonly string[] Preferred =
        {
            "Gold bar", "Cash register", "Fancy lamp", "Painting", "Golden cup", "Ring", "Perfume bottle",
        };

        /// <summary>What was spawned for the day: the count, its worth, the day's scrap value and the target worth.</summary>
        internal static int Spawned, Value, DayValue, Target;
        /// <summary>
        /// One "name $value" entry per spawned piece, joined into the loot log line.
        /// </summary>
        internal static readonly List<string> Pieces = new List<string>();

        /// <summary>The pieces spawned for the day.</summary>
        internal static readonly List<GrabbableObject> Items = new List<GrabbableObject>();

        static void L(string s) => Plugin.Log.LogInfo(s);

        internal static void Reset()
        {
            Spawned = 0;
            Value = 0;
            DayValue = 0;
            Target = 0;
            Pieces.Clear();
            Items.Clear();
        }

        /// <summary>
        /// Reassigning the ref arrays makes the original send the vault's pieces and values along
        /// with vanilla's scrap. This runs only on the server. Exceptions are logged and swallowed,
        /// and since the prefix returns void the original still runs.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "waitForScrapToSpawnToSync")]
        [HarmonyPrefix]
        static void BeforeValueSync(RoundManager __instance, ref NetworkObjectReference[] spawnedScrap, ref int[] scrapValues)
        {
            if (!__instance.IsServer || spawnedScrap == null || scrapValues == null) return;
            try
            {
                var extra = Spawn(__instance, scrapValues.Sum());
                if (extra.Count == 0) return;
                spawnedScrap = spawnedScrap.Concat(extra.Select(p => (NetworkObjectReference)p.Item1)).ToArray();
                scrapValues = scrapValues.Concat(extra.Select(p => p.Item2)).ToArray();
            }
            catch (Exception e) { Plugin.Log.LogError("vault loot failed: " + e); }
        }

        static List<(NetworkObject, int)> Spawn(RoundManager rm, int dayValue)
        {
            var spawned = new List<(NetworkObject, int)>();
            // Resetting first means an early return below leaves zeroed counters rather than the
            // previous day's.
            Reset();
            var r = Placement.Last; var snap = Puzzle.Current;
            if (r?.Chosen == null || snap == null || snap.Tile < 0) return spawned;
            if (Puzzle.Remembered) { L("loot: a remembered vault; what was left in it comes back with Persistent Moons"); return spawned; }

            DayValue = dayValue;
            // Seeded from the placement's map seed, so the same seed reproduces the same sequence
            // of rolls.
            var rng = new System.Random(r.MapSeed + 9127);
            // Next's upper bound is exclusive, so this gives 4 to 6 pieces; a bond takes one of
            // those slots.
            int n = rng.Next(4, 7); // pieces, a bond included
            // Example: a $1000 day at 0.6 gives $600, while a $400 day gives 240, which is raised
            // to the $300 floor.
            int target = Mathf.Max(300, Mathf.RoundToInt(dayValue * Plugin.LootShare.Value));
            Target = target;

            var pool = Pool(rm);
            if (pool.Count == 0) Plugin.Log.LogWarning("no vanilla scrap to fill the vault with");

            var picks = new List<Item>();
            bool bond = Plugin.CompanyBond.Value && Registry.BondItem != null;
            if (bond) picks.Add(Registry.BondItem);
            // Weighted draw with replacement: the pool never shrinks, so a piece can be picked
            // twice. With weights 3, 2, 2 (sum 7), a roll of 4 passes the first (4-3=1) and stops
            // at the second because 1 < 2.
            while (picks.Count < n && pool.Count > 0)
            {
                int sum = pool.Sum(p => p.Item2);
                int roll = rng.Next(0, sum);
                int i = 0;
                while (roll >= pool[i].Item2) { roll -= pool[i].Item2; i++; }
                picks.Add(pool[i].Item1);
            }
            // Only reached with no bond and an empty pool.
            if (picks.Count == 0) return spawned;

            var values = new int[picks.Count];
            int budget = target;
            if (bond)
            {
                // The bond takes 150 to 250 inclusive out of the target, and the other pieces
                // share what is left, never below zero.
                values[0] = rng.Next(150, 251);
                budget = Mathf.Max(0, target - values[0]);
            }
            var rest = Enumerable.Range(bond ? 1 : 0, picks.Count - (bond ? 1 : 0)).ToList();
            // Each other piece gets budget times its Worth over the summed Worth, at least $40, so
            // the total can exceed the target. Example: a budget of 400 over Worths 100, 100 and
            // 200 gives 100, 100 and 200.
            float denom = rest.Sum(i => Worth(picks[i]));
            foreach (int i in rest)
                values[i] = Mathf.Max(40, Mathf.RoundToInt(budget * Worth(picks[i]) / Mathf.Max(1f, denom)));

            // Spots returns exactly picks.Count positions, matched to the picks by index.
            var spots = Spots(rm, r, picks.Count, rng);
            for (int i = 0; i < picks.Count; i++)
            {
                var item = picks[i];
                var go = UnityEngine.Object.Instantiate(item.spawnPrefab,
                    spots[i] + Vector3.up * item.verticalOffset, Quaternion.Euler(item.restingRotation));
                var g = go.GetComponent<GrabbableObject>();
                g.fallTime = 0f;
                g.isInFactory = true;
                g.scrapValue = values[i];
                var no = go.GetComponent<NetworkObject>();
                no.Spawn(false);
                // The counters and lists grow only here, so they describe what actually spawned.
                spawned.Add((no, values[i]));
                Items.Add(g);
                Spawned++;
                Value += values[i];
                Pieces.Add($"{item.itemName} ${values[i]}");
            }
            L($"loot: {Spawned} pieces worth ${Value} (target ${target}, {Plugin.LootShare.Value:P0} of the day's ${dayValue}): {string.Join(", ", Pieces)}");
            return spawned;
        }

        /// <summary>
        /// Midpoint of the item's value range, floored at 10 so no piece gets a zero share.
        /// </summary>
        static float Worth(Item i) => Mathf.Max(10f, (i.minValue + i.maxValue) * 0.5f);

        /// <summary>
        /// Accepts scrap whose prefab has a PhysicsProp grabbable and a NetworkObject, and excludes
        /// the mod's own fuse and bond items.
        /// </summary>
        internal static bool IsLootable(Item i) => i != null && i.isScrap && i.spawnPrefab != null && i != Registry.FuseItem
            && i != Registry.BondItem
            && i.spawnPrefab.GetComponent<GrabbableObject>() is PhysicsProp
            && i.spawnPrefab.GetComponent<NetworkObject>() != null;

        /// <summary>(item, weight) of vanilla scrap: the showpiece list, topped up with the six most valuable other pieces at weight 1 when fewer than three are found.</summary>
        static List<(Item, int)> Pool(RoundManager rm)
        {
            // A missing item list gives an empty pool, which Spawn warns about and handles.
            var all = StartOfRound.Instance?.allItemsList?.itemsList ?? new List<Item>();
            // Takes the first lootable item for each preferred name, in list order. Gold bar and
            // Painting weigh 3; the rest weigh 2.
            var pool = Preferred.Select(n => all.FirstOrDefault(i => IsLootable(i) && i.itemName == n))
                .Where(i => i != null).Select(i => (i, i.itemName == "Gold bar" || i.itemName == "Painting" ? 3 : 2)).ToList();
            if (pool.Count < 3)
                pool.AddRange(all.Where(i => IsLootable(i) && pool.All(p => p.Item1 != i)).OrderByDescending(Worth).Take(6).Select(i => (i, 1)));
            return pool;
        }

        /// <summary>The room's loot spots in random order, dropped to the floor, then nav-sampled random points inside the room, then a line back from the door.</summary>
        static List<Vector3> Spots(RoundManager rm, Result r, int n, System.Random rng)
        {
            var c = r.Chosen;
            // Shuffles by random keys, keeps at most n and drops each point to the floor below it.
            var list = r.LootSpots.OrderBy(_ => rng.Next()).Take(n).Select(p => Floor(p)).ToList();
            var hit = new NavMeshHit();
            // Up to 60 nav-mesh samples around the room centre, within the smaller horizontal
            // extent. A point is kept only if it is inside the room and more than 0.6 from every
            // spot kept so far.
            for (int t = 0; list.Count < n && t < 60; t++)
            {
                var p = rm.GetRandomNavMeshPositionInBoxPredictable(c.Bounds.center,
                    Mathf.Min(c.Bounds.extents.x, c.Bounds.extents.z), hit, rng);
                if (c.Inside(p) && list.All(q => Vector3.Distance(q, p) > 0.6f)) list.Add(p);
            }
            // Fallback points step back from DoorPos against Out by 1.2 plus 0.4 per spot already
            // placed; with four spots, the next is 2.8 back.
            while (list.Count < n)
                list.Add(c.DoorPos - c.Out * (1.2f + 0.4f * list.Count) + Vector3.up * 0.1f);
            return list;
        }

        static Vector3 Floor(Vector3 p)
        {
            // A mask of -1 hits every layer when StartOfRound is not available.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            // Casts 3 units down from half a unit above the point. On a hit it returns 0.05 above
            // the surface; otherwise it returns the point unchanged.
            return Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out var h, 3f, mask, QueryTriggerInteraction.Ignore)
                ? h.point + Vector3.up * 0.05f : p;
        }
    }
}
