// Stand-in for the co-op game itself (its global-namespace classes and
// GameNetcodeStuff.PlayerControllerB): the parts of the round, the items, the players, the HUD
// and the terminal that the plugin reads, patches or calls. Methods the plugin patches are kept
// out of line so Harmony can reach them.
using System.Collections;
using System.Collections.Generic;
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
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool grabbable = true, grabbableToEnemies = true, isInFactory, isInShipRoom, isInElevator, isHeld;
    public float fallTime;
    public int scrapValue;
    public MeshRenderer mainObjectRenderer;
}

public class PhysicsProp : GrabbableObject { }
public class LungProp : GrabbableObject { }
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
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Engine.Print($"tip{(isWarning ? " (warning)" : "")}: {headerText}: {bodyText}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearControlTips() { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues() { }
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public DunGen.RuntimeDungeon dungeonGenerator;
    public bool dungeonCompletedGenerating, powerOffPermanently;
    public GameObject[] insideAINodes = new GameObject[0];
    public List<GameObject> spawnedSyncedObjects = new();
    public Transform spawnedScrapContainer;

    void Awake() { Instance = this; }

    public static EntranceTeleport FindMainEntranceScript(bool getOutsideEntrance = false)
    {
        foreach (var e in FindObjectsOfType<EntranceTeleport>())
            if (e.entranceId == 0 && e.isEntranceToBuilding == getOutsideEntrance) return e;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PowerSwitchOffClientRpc() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PowerSwitchOnClientRpc() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator waitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
    {
        yield return new WaitForSeconds(0.3f);
    }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) =>
        Engine.Print($"noise at {noisePosition}, range {noiseRange:F0} m, loudness {noiseLoudness:F2}");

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
        public ulong playerClientId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DespawnHeldObject() { }
    }
}
