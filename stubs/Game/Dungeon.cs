// Stand-in for DunGen, the game's level generator: a generated dungeon's tiles, their doorways
// and where each tile sits in the flow (main path depth or branch).
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public class DungeonFlow : ScriptableObject { }

    public class DoorwaySocket : ScriptableObject
    {
        public Vector2 Size = new(1.5f, 2.2f);
    }

    public class Doorway : MonoBehaviour
    {
        public DoorwaySocket Socket;
        public Doorway ConnectedDoorway;
        public GameObject UsedDoorPrefabInstance;
    }

    public class TilePlacementData
    {
        public bool IsOnMainPath;
        public float NormalizedPathDepth;
        public int BranchId = -1;
    }

    public class Tile : MonoBehaviour
    {
        public Bounds Bounds;
        public readonly List<Doorway> UsedDoorways = new();
        public TilePlacementData Placement = new();
    }

    public class Dungeon : MonoBehaviour
    {
        public readonly List<Tile> AllTiles = new();
        public readonly List<Tile> MainPathTiles = new();
    }

    public class DungeonGenerator
    {
        public Dungeon CurrentDungeon;
        public DungeonFlow DungeonFlow;
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new();
    }
}
