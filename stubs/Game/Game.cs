// Stand-in for the co-op game itself (its global-namespace classes and
// GameNetcodeStuff.PlayerControllerB): the parts of the round, the items, the players, the HUD
// and the terminal that the plugin reads, patches or calls. Methods the plugin patches are kept
// out of line so Harmony can reach them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public class ItemGroup : ScriptableObject { }

public class Item : ScriptableObject
{
    public string itemName = "";
    public int itemId;
    public GameObject spawnPrefab;
    public bool isScrap, twoHanded, twoHandedAnimation;
    public float weight = 1f;
    public int minValue, maxValue, creditsWorth;
    public bool canBeGrabbedBeforeGameStart, itemSpawnsOnGround = true, isConductiveMetal, isDefensiveWeapon, saveItemVariable;
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    public List<ItemGroup> spawnPositionTypes = new();
    public Vector3 restingRotation, rotationOffset, positionOffset;
    public int floorYOffset;
    public float verticalOffset;
    public string[] toolTips = new string[0];
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public int levelID;
    public bool spawnEnemiesAndScrap = true;
    public List<Item> spawnableScrap = new();
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "", subText = "";
    public int nodeType, scrapValue, minRange, maxRange;
    public bool requiresLineOfSight;
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }
public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "", disabledHoverTip = "";
    public Sprite hoverIcon, disabledHoverIcon;
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, interactCooldown = true;
    public float cooldownTime = 1f;
    public InteractEvent onInteract = new(), onInteractEarly = new(), onInteractEarlyOtherClients = new(), onStopInteract = new(), onCancelAnimation = new();
    public InteractEventFloat holdingInteractEvent = new();

    // The player presses the trigger; a trigger that isn't interactable refuses.
    public void Interact(Transform playerTransform)
    {
        if (!interactable) { Engine.Print($"refused: {disabledHoverTip.Replace('\n', ' ')}"); return; }
        onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool grabbable = true, grabbableToEnemies = true, isInFactory, isInShipRoom, isInElevator;
    public float fallTime;
    public int scrapValue;
    public MeshRenderer mainObjectRenderer;

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var scan = GetComponentInChildren<ScanNodeProperties>(true);
        if (scan != null) scan.subText = $"Value: ${setValueTo}";
    }
}

public class PhysicsProp : GrabbableObject { }
public class LungProp : GrabbableObject
{
    // Pulled from its machine: the facility's power is gone for the day, on every peer.
    public void DisconnectFromMachinery()
    {
        if (IsServer) SendRpc(nameof(DisconnectFromMachinery), null);
        Engine.Print("the apparatus was pulled");
        RoundManager.Instance.powerOffPermanently = true;
        RoundManager.Instance.FlickerLights(true, true);
    }

    protected internal override void ReceiveRpc(string method, System.IO.BinaryReader r) => DisconnectFromMachinery();
}
public class BreakerBox : NetworkBehaviour { }
public class EnemyVent : NetworkBehaviour { }
public class DoorLock : NetworkBehaviour { }
public class RandomScrapSpawn : MonoBehaviour { }
public class RandomMapObject : MonoBehaviour { }

public class SpawnSyncedObject : MonoBehaviour
{
    public GameObject spawnPrefab;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public int timesFulfilledQuota;
    void Awake() { Instance = this; }

    // The quota was met: a new one begins, on every peer.
    public void SetNewProfitQuota()
    {
        if (IsServer) SendRpc(nameof(SetNewProfitQuota), null);
        timesFulfilledQuota++;
        Engine.Print($"quota met: {timesFulfilledQuota} fulfilled");
    }

    protected internal override void ReceiveRpc(string method, System.IO.BinaryReader r) => SetNewProfitQuota();
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Engine.Print($"tip{(isWarning ? " (warning)" : "")}: {headerText}: {bodyText}");

    /// <summary>
    /// Does nothing here, while the game clears the control tips shown on its HUD.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearControlTips() { }

    // The scanner: every scan node in range and in sight of the local player.
    public void PingScan_performed()
    {
        var me = GameNetworkManager.Instance.localPlayerController;
        var eye = me.transform.position + Vector3.up * 1.6f;
        int n = 0;
        foreach (var node in FindObjectsOfType<ScanNodeProperties>())
        {
            var to = node.transform.position - eye; float d = to.magnitude;
            if (d < node.minRange || d > node.maxRange) continue;
            if (node.requiresLineOfSight && Physics.Raycast(eye, to, out var hit, d - 0.05f, 1 << 8, QueryTriggerInteraction.Ignore)) continue;
            AssignNodeToUIElement(node);
            n++;
        }
        Engine.Print($"scan: {n} nodes");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignNodeToUIElement(ScanNodeProperties node) =>
        Engine.Print($"scanned: {node.headerText}: {node.subText}");
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText = true;
}

public class Terminal : MonoBehaviour
{
    public TMPro.TMP_InputField screenText = new();
    public int textAdded;

    // The words typed since the terminal last answered; the stand-in knows no word of its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        var typed = screenText.text.Substring(screenText.text.Length - textAdded);
        node.displayText = $"[There was no action supplied with the word \"{typed}\".]\n";
        return node;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    // Fired: the crew starts over from the first quota.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues()
    {
        TimeOfDay.Instance.timesFulfilledQuota = 0;
        Engine.Print("fired: the save starts over");
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public int randomMapSeed;
    public SelectableLevel currentLevel;
    public AllItemsList allItemsList;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Dictionary<ulong, int> ClientPlayerList = new();
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    public SelectableLevel[] levels = new SelectableLevel[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { Instance = this; }

    // The host lands on currentLevel with randomMapSeed; every peer builds the floor, then the
    // host spawns what the floor holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (IsServer) SendRpc(nameof(StartGame), w => { w.Write(currentLevel.levelID); w.Write(randomMapSeed); });
        var rm = RoundManager.Instance;
        rm.GenerateNewFloor();
        var entrance = RoundManager.FindMainEntranceScript(false);
        foreach (var p in allPlayerScripts)
        {
            p.transform.position = entrance != null ? entrance.entrancePoint.position : Vector3.zero;
            p.serverPlayerPosition = p.transform.position;
        }
        if (!IsServer) return;
        rm.SpawnSyncedProps();
        rm.SpawnScrapInLevel();
        rm.SpawnMapObjects();
    }

    // The day ends: the level and the scrap left in it go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        if (IsServer) SendRpc(nameof(ShipHasLeft), null);
        Engine.Print("the ship has left");
        RoundManager.Instance?.UnloadLevel();
    }

    protected internal override void ReceiveRpc(string method, System.IO.BinaryReader r)
    {
        if (method == nameof(StartGame))
        {
            currentLevel = levels[r.ReadInt32()];
            randomMapSeed = r.ReadInt32();
            StartGame();
        }
        else if (method == nameof(ShipHasLeft)) ShipHasLeft();
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public DunGen.RuntimeDungeon dungeonGenerator;
    public bool dungeonCompletedGenerating, powerOffPermanently;
    public GameObject[] insideAINodes = new GameObject[0];
    public List<GameObject> spawnedSyncedObjects = new();
    public Transform spawnedScrapContainer;

    /// <summary>Not the game's: the layout the level is built from (see Layout).</summary>
    public static string LayoutText = "";

    void Awake() { Instance = this; dungeonGenerator = gameObject.AddComponent<DunGen.RuntimeDungeon>(); }

    // Every peer builds the same floor from the map seed (here, from the layout).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        var level = StartOfRound.Instance.currentLevel;
        Engine.Print($"generating the floor of {level.PlanetName}, seed {StartOfRound.Instance.randomMapSeed}");
        dungeonGenerator.Generator.CurrentDungeon = Layout.Build(LayoutText, this);
        dungeonCompletedGenerating = true;
    }

    // The host spawns the networked doors the door props ask for.
    public void SpawnSyncedProps()
    {
        spawnedSyncedObjects.Clear();
        foreach (var s in FindObjectsOfType<SpawnSyncedObject>())
        {
            var go = Instantiate(s.spawnPrefab, s.transform.position, s.transform.rotation);
            go.GetComponent<NetworkObject>().Spawn(true);
            spawnedSyncedObjects.Add(go);
        }
    }

    // Vanilla scrap at the active scrap spots, from the map seed; the values follow in one sync.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var rng = new System.Random(StartOfRound.Instance.randomMapSeed + 2);
        var pool = StartOfRound.Instance.currentLevel.spawnableScrap;
        var refs = new List<NetworkObjectReference>(); var values = new List<int>();
        foreach (var spot in FindObjectsOfType<RandomScrapSpawn>())
        {
            if (pool.Count == 0) break;
            // Each spot draws uniformly from the level's list here; the game weights this draw by
            // each item's rarity.
            var item = pool[rng.Next(pool.Count)];
            var go = Instantiate(item.spawnPrefab, spot.transform.position + Vector3.up * item.verticalOffset, Quaternion.identity, spawnedScrapContainer);
            var g = go.GetComponent<GrabbableObject>();
            g.fallTime = 0f;
            g.isInFactory = true;
            go.GetComponent<NetworkObject>().Spawn();
            refs.Add(go.GetComponent<NetworkObject>());
            values.Add(rng.Next(item.minValue, item.maxValue + 1));
        }
        Engine.Print($"scrap: {values.Count} pieces worth ${values.Sum()}");
        StartCoroutine(waitForScrapToSpawnToSync(refs.ToArray(), values.ToArray()));
    }

    public void SpawnMapObjects()
    {
        int n = 0;
        foreach (var spot in FindObjectsOfType<RandomMapObject>())
        {
            var mine = new GameObject("Landmine");
            mine.transform.SetParent(spot.transform, false);
            n++;
        }
        Engine.Print($"map objects: {n} spawned");
    }

    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        if (IsServer) SendRpc(nameof(SyncScrapValuesClientRpc), w =>
        {
            w.Write(spawnedScrap.Length);
            for (int i = 0; i < spawnedScrap.Length; i++) { w.Write(spawnedScrap[i].NetworkObjectId); w.Write(allScrapValue[i]); }
        });
        int total = 0;
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
            if (spawnedScrap[i].TryGet(out var no) && no.GetComponent<GrabbableObject>() is GrabbableObject g) { g.SetScrapValue(allScrapValue[i]); total += allScrapValue[i]; }
        Engine.Print($"scrap values synced: {spawnedScrap.Length} pieces, ${total}");
    }

    protected internal override void ReceiveRpc(string method, System.IO.BinaryReader r)
    {
        if (method == nameof(SyncScrapValuesClientRpc))
        {
            int n = r.ReadInt32(); var refs = new NetworkObjectReference[n]; var values = new int[n];
            for (int i = 0; i < n; i++) { refs[i] = new NetworkObjectReference(r.ReadUInt64()); values[i] = r.ReadInt32(); }
            SyncScrapValuesClientRpc(refs, values);
        }
        else if (method == nameof(PowerSwitchOffClientRpc)) PowerSwitchOffClientRpc();
        else if (method == nameof(PowerSwitchOnClientRpc)) PowerSwitchOnClientRpc();
    }

    /// <summary>Not the game's: the moon's scene unloading when the ship has left.</summary>
    public void UnloadLevel()
    {
        if (IsServer)
            foreach (var g in FindObjectsOfType<GrabbableObject>())
                if (!g.isInShipRoom && g.playerHeldBy == null && g.NetworkObject != null && g.NetworkObject.IsSpawned) g.NetworkObject.Despawn();
        foreach (var s in spawnedSyncedObjects) if (s != null && IsServer) s.GetComponent<NetworkObject>().Despawn();
        var root = dungeonGenerator.Generator.CurrentDungeon;
        if (root != null) DestroyImmediate(root.gameObject);
        dungeonGenerator.Generator.CurrentDungeon = null;
        dungeonCompletedGenerating = false;
        insideAINodes = new GameObject[0];
        NavMesh.Clear();
    }

    public static EntranceTeleport FindMainEntranceScript(bool getOutsideEntrance = false)
    {
        foreach (var e in FindObjectsOfType<EntranceTeleport>())
            if (e.entranceId == 0 && e.isEntranceToBuilding == getOutsideEntrance) return e;
        return null;
    }

    // The breaker: the host switches the power for every peer.
    public void SwitchPower(bool on)
    {
        if (on) PowerSwitchOnClientRpc(); else PowerSwitchOffClientRpc();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PowerSwitchOffClientRpc()
    {
        if (IsServer) SendRpc(nameof(PowerSwitchOffClientRpc), null);
        Engine.Print("the breaker is off: the lights go out");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PowerSwitchOnClientRpc()
    {
        if (IsServer) SendRpc(nameof(PowerSwitchOnClientRpc), null);
        Engine.Print("the breaker is on: the lights come back");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator waitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
    {
        yield return new WaitForSeconds(0.5f);
        SyncScrapValuesClientRpc(spawnedScrap, scrapValues);
    }

    /// <summary>
    /// Only prints here; in the game, a noise also reaches the enemies within its range.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) =>
        Engine.Print($"noise at {noisePosition}, range {noiseRange:F0} m, loudness {noiseLoudness:F2}");

    /// <summary>
    /// Only prints here; the game flickers the facility's lights.
    /// </summary>
    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false) => Engine.Print("lights flicker");

    // A point in the box around pos, drawn from the given random, then sampled onto the navmesh.
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius = 10f, NavMeshHit navHit = default, System.Random randomSeed = null, int layerMask = -1)
    {
        var rng = randomSeed ?? new System.Random();
        var p = pos + new Vector3((float)(rng.NextDouble() * 2 - 1) * radius, (float)(rng.NextDouble() * 2 - 1) * 2f, (float)(rng.NextDouble() * 2 - 1) * radius);
        return NavMesh.SamplePosition(p, out navHit, radius, NavMesh.AllAreas) ? navHit.position : pos;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public bool isPlayerControlled = true, isPlayerDead;
        public Vector3 serverPlayerPosition;
        public GrabbableObject currentlyHeldObjectServer;

        // The player moved; the server learns where it is now.
        public void UpdatePlayerPositionServerRpc(Vector3 newPos)
        {
            transform.position = newPos;
            if (IsServer) serverPlayerPosition = newPos;
            SendRpc(nameof(UpdatePlayerPositionServerRpc), w => { w.Write(newPos.x); w.Write(newPos.y); w.Write(newPos.z); });
        }

        // The item goes into this player's hands on every peer.
        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            if (!grabbedObject.TryGet(out var no)) return;
            Hold(no.GetComponent<GrabbableObject>());
            SendRpc(nameof(GrabObjectServerRpc), w => w.Write(grabbedObject.NetworkObjectId));
        }

        void Hold(GrabbableObject g)
        {
            currentlyHeldObjectServer = g;
            g.playerHeldBy = this;
            g.transform.SetParent(transform, false);
            g.transform.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
        }

        // The held item is put away for good: the server despawns it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DespawnHeldObject()
        {
            if (currentlyHeldObjectServer == null) return;
            if (IsServer) { DespawnHeldObjectServerRpc(); return; }
            currentlyHeldObjectServer.playerHeldBy = null;
            currentlyHeldObjectServer = null;
            SendRpc(nameof(DespawnHeldObjectServerRpc), null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DespawnHeldObjectServerRpc()
        {
            var g = currentlyHeldObjectServer;
            currentlyHeldObjectServer = null;
            if (g == null) return;
            g.playerHeldBy = null;
            g.NetworkObject.Despawn();
        }

        protected internal override void ReceiveRpc(string method, System.IO.BinaryReader r)
        {
            switch (method)
            {
                case nameof(UpdatePlayerPositionServerRpc):
                    var p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    transform.position = p;
                    if (IsServer) serverPlayerPosition = p;
                    break;
                case nameof(GrabObjectServerRpc):
                    if (new NetworkObjectReference(r.ReadUInt64()).TryGet(out var no)) Hold(no.GetComponent<GrabbableObject>());
                    break;
                case nameof(DespawnHeldObjectServerRpc):
                    if (IsServer) DespawnHeldObjectServerRpc();
                    break;
            }
        }
    }
}
