// Stand-in for the game's dungeon generation: instead of generating a random facility, the level
// is built from a layout text (tiles, doorways with their doors, and what stands in each tile):
// Room-layer floors, walls with gaps at the doorways and ceilings, and the navmesh's floor areas
// joined at the doorways.
//
//   flow NAME
//   tile NAME X Y Z SX SY SZ main DEPTH | branch ID     (X Y Z: the floor's centre)
//   door TILE_A TILE_B X Y Z big|small lock|synced|arch|open
//   node|scrap|vent|apparatus|breaker|hazard X Y Z
//   exit X Y Z ID                                        (ID 0: the main entrance)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Builds a level from a layout text, one line at a time: text after '#' is dropped, and the first
/// word picks what the line makes, with any word that is not a listed kind throwing a
/// FormatException. A tile must come before any door naming it, because doors look tiles up by
/// name, and an object goes under a tile already read whose bounds contain it, else under the root.
/// Each tile adds a navmesh floor inset 0.3 from each side, and each door adds a linked pair of
/// Doorways, a prop on the first tile's side unless it is open, and a navmesh link between the two
/// floors. Only after every line is read does Shell wall each tile, leaving gaps at its doors; the
/// main-path tiles are then ordered by depth and the AI nodes handed to the RoundManager.
/// </summary>
public static class Layout
{
    const int Room = 8;
    static readonly Dictionary<string, Vector2> Sockets = new() { ["big"] = new Vector2(1.6f, 2.4f), ["small"] = new Vector2(1.2f, 2.0f) };

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    internal static Dungeon Build(string text, RoundManager rm)
    {
        var root = new GameObject("Level");
        var dungeon = root.AddComponent<Dungeon>();
        var tiles = new Dictionary<string, Tile>();
        var floors = new Dictionary<Tile, int>();
        var doors = new List<(Tile a, Tile b, Vector3 at, Vector2 size)>();
        var nodes = new List<GameObject>();
        var main = new List<(float depth, Tile t)>();
        rm.dungeonGenerator.Generator.DungeonFlow = ScriptableObject.CreateInstance<DungeonFlow>();
        rm.spawnedScrapContainer = new GameObject("Scrap").transform;
        rm.spawnedScrapContainer.SetParent(root.transform);

        foreach (var raw in text.Split('\n'))
        {
            var p = raw.Split('#')[0].Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) continue;
            switch (p[0])
            {
                case "flow": rm.dungeonGenerator.Generator.DungeonFlow.name = p[1]; break;
                case "tile":
                {
                    var go = new GameObject(p[1]);
                    go.transform.SetParent(root.transform);
                    var t = go.AddComponent<Tile>();
                    var size = new Vector3(F(p[5]), F(p[6]), F(p[7]));
                    go.transform.position = new Vector3(F(p[2]), F(p[3]), F(p[4]));
                    t.Bounds = new Bounds(go.transform.position + Vector3.up * size.y / 2, size);
                    if (p[8] == "main") { t.Placement.IsOnMainPath = true; t.Placement.NormalizedPathDepth = F(p[9]); main.Add((F(p[9]), t)); }
                    else t.Placement.BranchId = int.Parse(p[9]);
                    tiles[p[1]] = t;
                    dungeon.AllTiles.Add(t);
                    floors[t] = NavMesh.AddFloor(new Bounds(go.transform.position, new Vector3(size.x - 0.6f, 0, size.z - 0.6f)));
                    break;
                }
                case "door":
                {
                    Tile a = tiles[p[1]], b = tiles[p[2]];
                    var at = new Vector3(F(p[3]), F(p[4]), F(p[5]));
                    var size = Sockets[p[6]];
                    var da = Doorway(a, at, size); var db = Doorway(b, at, size);
                    da.ConnectedDoorway = db; db.ConnectedDoorway = da;
                    if (p[7] != "open") da.UsedDoorPrefabInstance = DoorProp(da.transform, size, p[7], p[6]);
                    doors.Add((a, b, at, size));
                    NavMesh.AddLink(floors[a], floors[b], at);
                    break;
                }
                default:
                {
                    var at = new Vector3(F(p[1]), F(p[2]), F(p[3]));
                    var go = new GameObject(p[0] switch { "node" => "AINode", "scrap" => "ScrapSpot", "vent" => "Vent", "apparatus" => "Apparatus", "breaker" => "BreakerBox", "hazard" => "MapObjectSpot", _ => "EntranceTeleport" });
                    var inTile = tiles.Values.FirstOrDefault(t => t.Bounds.Contains(at));
                    go.transform.SetParent(inTile != null ? inTile.transform : root.transform);
                    go.transform.position = at;
                    switch (p[0])
                    {
                        case "node": go.tag = "AINode"; nodes.Add(go); break;
                        case "scrap": go.AddComponent<RandomScrapSpawn>(); break;
                        case "vent": go.AddComponent<EnemyVent>(); break;
                        case "apparatus": go.AddComponent<LungProp>(); break;
                        case "breaker": go.AddComponent<BreakerBox>(); break;
                        case "hazard": go.AddComponent<RandomMapObject>(); break;
                        case "exit":
                            var e = go.AddComponent<EntranceTeleport>();
                            e.entranceId = int.Parse(p[4]);
                            e.entrancePoint = new GameObject("EntrancePoint").transform;
                            e.entrancePoint.SetParent(go.transform, false);
                            break;
                        default: throw new FormatException("unknown layout line: " + raw);
                    }
                    break;
                }
            }
        }
        foreach (var t in dungeon.AllTiles) Shell(t, doors.Where(d => d.a == t || d.b == t).Select(d => (d.at, d.size)).ToList());
        dungeon.MainPathTiles.AddRange(main.OrderBy(m => m.depth).Select(m => m.t));
        rm.insideAINodes = nodes.ToArray();
        return dungeon;
    }

    static Doorway Doorway(Tile t, Vector3 at, Vector2 size)
    {
        var go = new GameObject("Doorway");
        go.transform.SetParent(t.transform);
        var o = at - t.Bounds.center; o.y = 0;
        // Out of the tile, along the axis of the wall's normal.
        var dir = Mathf.Abs(o.x) / t.Bounds.extents.x > Mathf.Abs(o.z) / t.Bounds.extents.z ? new Vector3(Mathf.Sign(o.x), 0, 0) : new Vector3(0, 0, Mathf.Sign(o.z));
        go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(dir, Vector3.up));
        var d = go.AddComponent<Doorway>();
        d.Socket = ScriptableObject.CreateInstance<DoorwaySocket>();
        d.Socket.Size = size;
        t.UsedDoorways.Add(d);
        return d;
    }

    // The door prop in a doorway: a frame, and a locking door in it or spawned into it.
    static GameObject DoorProp(Transform doorway, Vector2 size, string kind, string sizeName)
    {
        var prop = new GameObject(kind == "arch" ? "ArchProp" : kind == "synced" ? "SyncedDoorProp" : "SteelDoorProp");
        prop.transform.SetParent(doorway, false);
        var frame = Material(new Color(0.3f, 0.3f, 0.32f));
        Box(prop.transform, "PostL", new Vector3(-size.x / 2 - 0.05f, size.y / 2, 0), new Vector3(0.1f, size.y + 0.1f, 0.3f), frame, -1);
        Box(prop.transform, "PostR", new Vector3(size.x / 2 + 0.05f, size.y / 2, 0), new Vector3(0.1f, size.y + 0.1f, 0.3f), frame, -1);
        Box(prop.transform, "Lintel", new Vector3(0, size.y + 0.05f, 0), new Vector3(size.x + 0.2f, 0.1f, 0.3f), frame, -1);
        if (kind == "lock")
        {
            var door = Box(prop.transform, "SteelDoor", new Vector3(0, size.y / 2, 0), new Vector3(size.x, size.y, 0.1f), Material(new Color(0.45f, 0.45f, 0.5f)), 9);
            door.AddComponent<DoorLock>();
        }
        else if (kind == "synced")
        {
            var spot = new GameObject("DoorSpawn");
            spot.transform.SetParent(prop.transform, false);
            spot.AddComponent<SpawnSyncedObject>().spawnPrefab = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs
                .Select(x => x.Prefab).First(x => x != null && x.name == "SyncedDoor " + sizeName);
        }
        return prop;
    }

    /// <summary>The networked door that a synced door prop spawns, registered as a network prefab by the game.</summary>
    public static GameObject DoorPrefab(string sizeName, Transform under)
    {
        var size = Sockets[sizeName];
        var go = new GameObject("SyncedDoor " + sizeName);
        go.transform.SetParent(under, false);
        go.AddComponent<NetworkObject>();
        go.AddComponent<DoorLock>();
        go.AddComponent<BoxCollider>().size = new Vector3(size.x, size.y, 0.1f);
        Box(go.transform, "Leaf", new Vector3(0, size.y / 2, 0), new Vector3(size.x, size.y, 0.1f), Material(new Color(0.4f, 0.42f, 0.5f)), 9);
        return go;
    }

    // Floor, ceiling and four walls with gaps where the doorways are.
    static void Shell(Tile t, List<(Vector3 at, Vector2 size)> doors)
    {
        var b = t.Bounds; var wall = Material(new Color(0.5f, 0.5f, 0.48f));
        Box(t.transform, "Floor", new Vector3(b.center.x, b.min.y - 0.1f, b.center.z), new Vector3(b.size.x, 0.2f, b.size.z), wall, Room, true);
        Box(t.transform, "Ceiling", new Vector3(b.center.x, b.max.y + 0.1f, b.center.z), new Vector3(b.size.x, 0.2f, b.size.z), wall, Room, true);
        for (int side = 0; side < 4; side++)
        {
            bool alongZ = side < 2; // the walls at min and max x run along z
            float plane = side switch { 0 => b.min.x + 0.1f, 1 => b.max.x - 0.1f, 2 => b.min.z + 0.1f, _ => b.max.z - 0.1f };
            float lo = alongZ ? b.min.z : b.min.x, hi = alongZ ? b.max.z : b.max.x;
            var gaps = doors.Where(d => Mathf.Abs((alongZ ? d.at.x : d.at.z) - plane) < 0.4f)
                .Select(d => (from: (alongZ ? d.at.z : d.at.x) - d.size.x / 2, to: (alongZ ? d.at.z : d.at.x) + d.size.x / 2, h: d.size.y)).OrderBy(g => g.from).ToList();
            void Segment(float from, float to, float y0, float y1)
            {
                if (to - from < 0.01f || y1 - y0 < 0.01f) return;
                float mid = (from + to) / 2, len = to - from;
                var c = alongZ ? new Vector3(plane, (y0 + y1) / 2, mid) : new Vector3(mid, (y0 + y1) / 2, plane);
                var s = alongZ ? new Vector3(0.2f, y1 - y0, len) : new Vector3(len, y1 - y0, 0.2f);
                Box(t.transform, "Wall", c, s, wall, Room, true);
            }
            float at = lo;
            foreach (var g in gaps)
            {
                Segment(at, g.from, b.min.y, b.max.y);
                Segment(g.from, g.to, b.min.y + g.h, b.max.y);
                at = g.to;
            }
            Segment(at, hi, b.min.y, b.max.y);
        }
    }

    static Material Material(Color c)
    {
        var m = new Material(Shader.Find("HDRP/Lit"));
        m.SetColor("_BaseColor", c);
        return m;
    }

    static GameObject Box(Transform parent, string name, Vector3 at, Vector3 size, Material m, int layer, bool world = false)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        g.name = name;
        g.transform.SetParent(parent, false);
        if (world) g.transform.position = at; else g.transform.localPosition = at;
        g.transform.localScale = size;
        g.GetComponent<Renderer>().sharedMaterial = m;
        if (layer >= 0) g.layer = layer; else UnityEngine.Object.DestroyImmediate(g.GetComponent<Collider>());
        return g;
    }
}
