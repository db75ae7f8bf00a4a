// One peer of the game, host or client, in its own load context: boots the stand-in game with
// the plugins and runs a player's commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// All state is static and belongs to the single peer of this load context. Boot must come
    /// first, as Frame, Drain, Receive and Run use the NetworkManager and scene objects it creates.
    /// Peers meet only through byte frames: Drain hands over what this peer queued, and whoever
    /// drives both peers passes each frame to the other's Receive.
    /// </summary>
    public static class Peer
    {
        static NetworkManager _net;
        static GameObject _prefabs;
        /// <summary>
        /// A moon's index here becomes its levelID and is the number the land command takes: index
        /// 2 gives the level CedarLevel with PlanetName "2 Cedar".
        /// </summary>
        static readonly string[] Moons = { "Alder", "Birch", "Cedar", "Dogwood", "Elm" };

        // name, value range, weight, two-handed
        static readonly (string name, int min, int max, float weight, bool two)[] Scrap =
        {
            ("Gold bar", 102, 210, 1.28f, false), ("Cash register", 80, 160, 1.8f, true), ("Fancy lamp", 60, 128, 1.2f, true),
            ("Painting", 60, 124, 1.3f, true), ("Golden cup", 40, 80, 1.16f, false), ("Ring", 52, 80, 1.02f, false),
            ("Perfume bottle", 48, 90, 1.04f, false), ("Large axle", 36, 56, 1.16f, true), ("Tea kettle", 32, 64, 1.1f, false),
        };

        /// <summary>
        /// Order matters. Paths.ConfigPath is set before Chainloader.Start because each plugin's
        /// constructor builds its .cfg path from it. The prefabs are registered before any plugin
        /// or scene object exists, and the session is filled while inactive and switched on in one
        /// step. The data folder holds this peer's config and persistent data, so host and client
        /// read their own settings.
        /// </summary>
        public static void Boot(string role, string layout, string data, bool menu, bool moons, TextWriter output)
        {
            Engine.Peer = role;
            Engine.Output = output;
            Paths.ConfigPath = Path.Combine(data, "config");
            Application.persistentDataPath = data;
            RoundManager.LayoutText = layout;
            bool host = role == "host";

            _net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            // The client passes 1, the same number the host later passes to ClientConnected and
            // the key that ClientPlayerList maps to player 1.
            if (host) _net.StartHost(); else _net.StartClient(1);

            // Prefabs sit under an inactive object, as they are never in the scene themselves.
            _prefabs = new GameObject("Prefabs");
            // Must exist before the Select below runs, since MakeItem parents every item prefab to
            // it.
            _prefabs.SetActive(false);
            // ToList runs MakeItem for every Scrap row now, so all items are built and registered
            // before the plugins load. This one list later fills allItemsList and is shared as
            // spawnableScrap by every level.
            var items = Scrap.Select(s => MakeItem(s.name, s.min, s.max, s.weight, s.two)).ToList();
            foreach (var size in new[] { "big", "small" }) Register(Layout.DoorPrefab(size, _prefabs.transform));

            var plugins = new List<Type> { typeof(Vault.Plugin) };
            if (menu) plugins.Add(typeof(ModMenu.MenuPlugin));
            if (moons) plugins.Add(typeof(PersistentMoons.Plugin));
            Chainloader.Start(plugins);

            // The engine starts the game's network manager on its first frame.
            var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Engine.Frame(0f);

            // The session: its objects are in the scene on every peer, under the same ids.
            var session = new GameObject("Session");
            // Inactive while its children are built, so under Unity's rules their Awake methods,
            // which set the static Instance fields, run only at the SetActive(true) below, once
            // every field is filled.
            session.SetActive(false);
            var players = new PlayerControllerB[2];
            for (int i = 0; i < 2; i++)
            {
                var p = new GameObject("Player" + i);
                p.transform.SetParent(session.transform);
                var no = p.AddComponent<NetworkObject>();
                // Player ids 1000010 and 1000011 are the same on both peers, as each peer builds
                // the session itself.
                no.SpawnAsSceneObject(1000010UL + (ulong)i, (ulong)i);
                players[i] = p.AddComponent<PlayerControllerB>();
                players[i].playerUsername = i == 0 ? "Ana" : "Ben";
            }
            gnm.localPlayerController = players[host ? 0 : 1];
            // StartOfRound, RoundManager, TimeOfDay and HUDManager get the fixed scene ids 1000001
            // to 1000004, again identical on both peers.
            var sor = Scene<StartOfRound>(session, 1000001);
            sor.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            sor.allItemsList.itemsList.AddRange(items);
            sor.allPlayerScripts = players;
            sor.ClientPlayerList = new Dictionary<ulong, int> { [0] = 0, [1] = 1 };
            // Each level's levelID equals its index, which StartOfRound's RPC relies on when the
            // client looks the landed level up as levels[levelID].
            sor.levels = Moons.Select((n, i) => { var l = ScriptableObject.CreateInstance<SelectableLevel>(); l.name = n + "Level"; l.PlanetName = $"{i} {n}"; l.levelID = i; l.spawnableScrap = items; return l; }).ToArray();
            Scene<RoundManager>(session, 1000002);
            Scene<TimeOfDay>(session, 1000003);
            Scene<HUDManager>(session, 1000004);
            new GameObject("Terminal").AddComponent<Terminal>().transform.SetParent(session.transform);
            session.SetActive(true);
            if (host) _net.ClientConnected(1);
        }

        static T Scene<T>(GameObject session, ulong id) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(session.transform);
            go.AddComponent<NetworkObject>().SpawnAsSceneObject(id, 0);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Both peers register the same prefabs, so the hash must come out equal on each; nothing
        /// but the name goes into it.
        /// </summary>
        static void Register(GameObject prefab)
        {
            // The editor bakes each prefab's hash from its asset; here, from its name.
            uint hash = 2166136261;
            // FNV-1a style, one char per step rather than one byte; the uint product wraps modulo
            // 2^32, and equal names give equal hashes.
            foreach (char c in prefab.name) hash = (hash ^ c) * 16777619;
            // Writes NetworkObject's private GlobalObjectIdHash by reflection before the prefab is
            // added; GetField gives null if no such field exists, and SetValue then throws.
            typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(prefab.GetComponent<NetworkObject>(), hash);
            _net.AddNetworkPrefab(prefab);
        }

        /// <summary>
        /// Builds one scrap prefab under _prefabs together with its Item, linked both ways through
        /// item.spawnPrefab and prop.itemProperties, then registers it. The Item's asset name drops
        /// the spaces ("Gold bar" becomes GoldBar), while itemName keeps them, and itemName is what
        /// goto item matches.
        /// </summary>
        static Item MakeItem(string name, int min, int max, float weight, bool two)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs.transform, false);
            go.layer = 6;
            go.tag = "PhysicsProp";
            go.AddComponent<NetworkObject>();
            go.AddComponent<AudioSource>();
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.DestroyImmediate(body.GetComponent<Collider>());
            body.name = "Mesh";
            body.transform.SetParent(go.transform, false);
            body.transform.localScale = new Vector3(0.3f, 0.2f, 0.2f);
            body.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit"));
            go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.2f, 0.2f);
            var scan = new GameObject("ScanNode");
            scan.transform.SetParent(go.transform, false);
            var node = scan.AddComponent<ScanNodeProperties>();
            // subText stays "Value: " until SetScrapValue writes the value in. The scanner shows
            // the node from up to 13 m and, since requiresLineOfSight is set, casts a ray to it
            // first.
            node.headerText = name; node.subText = "Value: "; node.nodeType = 2; node.maxRange = 13; node.requiresLineOfSight = true;
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = name.Replace(" ", ""); item.itemName = name; item.isScrap = true; item.minValue = min; item.maxValue = max;
            item.weight = weight; item.twoHanded = two; item.spawnPrefab = go; item.verticalOffset = 0.1f;
            var prop = go.AddComponent<PhysicsProp>();
            prop.itemProperties = item;
            prop.mainObjectRenderer = body.GetComponent<MeshRenderer>();
            Register(go);
            return item;
        }

        public static void Frame(float dt) => Engine.Frame(dt);

        /// <summary>
        /// Copies the queued frames out in order and empties the queue, so a second call with
        /// nothing sent in between returns an empty array.
        /// </summary>
        public static byte[][] Drain()
        {
            var all = _net.Outbox.ToArray();
            _net.Outbox.Clear();
            return all;
        }

        public static void Receive(byte[] frame) => _net.Receive(frame);

        public static void Run(string line)
        {
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var sor = StartOfRound.Instance;
            switch (a[0])
            {
                case "land":
                    // "land 2 7" lands on levels[2], "2 Cedar", with seed 7; on the host,
                    // StartGame also sends the landing to the client.
                    sor.currentLevel = sor.levels[int.Parse(a[1])];
                    sor.randomMapSeed = int.Parse(a[2]);
                    Engine.Print($"landing on {sor.currentLevel.PlanetName}, seed {sor.randomMapSeed}");
                    sor.StartGame();
                    break;
                case "leave":
                    sor.ShipHasLeft();
                    break;
                case "goto":
                    var to = Where(a);
                    if (to == null) { Engine.Print("goto: no such place"); break; }
                    Me.UpdatePlayerPositionServerRpc(to.Value);
                    Engine.Print($"{Me.playerUsername} is at {to.Value}");
                    break;
                case "grab":
                    // Takes the nearest unheld, spawned grabbable to the local player, whatever
                    // its distance; the 3 m reach is checked afterwards.
                    var near = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g.playerHeldBy == null && g.NetworkObject != null && g.NetworkObject.IsSpawned)
                        .OrderBy(g => Vector3.Distance(g.transform.position, Me.transform.position)).FirstOrDefault();
                    if (near == null || Vector3.Distance(near.transform.position, Me.transform.position) > 3f) { Engine.Print("grab: nothing in reach"); break; }
                    Me.GrabObjectServerRpc(near.NetworkObject);
                    Engine.Print($"{Me.playerUsername} holds {near.itemProperties.itemName}");
                    break;
                case "use":
                    // "use lever" presses the panel's LeverTrigger. "use holder N" and "use dial
                    // N" press a trigger on junction box N, and any word other than holder picks
                    // the dial.
                    var trigger = a[1] == "lever" ? Named("Vault.Panel")?.Find("LeverTrigger") : Box(a[2])?.Find(a[1] == "holder" ? "HolderTrigger" : "DialTrigger");
                    if (trigger == null) { Engine.Print("use: nothing there"); break; }
                    trigger.GetComponent<InteractTrigger>().Interact(Me.transform);
                    break;
                case "scan":
                    HUDManager.Instance.PingScan_performed();
                    break;
                case "terminal":
                    var term = UnityEngine.Object.FindObjectsOfType<Terminal>()[0];
                    // Appends the single word after a newline and sets textAdded to its length, so
                    // ParsePlayerSentence reads back just that word: "terminal moons" gives
                    // textAdded 5. Only a[1] is typed; later words are dropped.
                    term.screenText.text += "\n" + a[1];
                    term.textAdded = a[1].Length;
                    foreach (var l in term.ParsePlayerSentence().displayText.TrimEnd().Split('\n')) Engine.Print("terminal: " + l);
                    break;
                case "breaker":
                    RoundManager.Instance.SwitchPower(a[1] == "on");
                    break;
                case "apparatus":
                    UnityEngine.Object.FindObjectsOfType<LungProp>()[0].DisconnectFromMachinery();
                    break;
                case "quota":
                    TimeOfDay.Instance.SetNewProfitQuota();
                    break;
                case "fired":
                    GameNetworkManager.Instance.ResetSavedGameValues();
                    break;
                case "menu":
                    Menu(line.Substring(4).Trim());
                    break;
                case "look":
                    // Takes everything after the first space. A bare "look" has no space, so
                    // IndexOf gives -1 and the name looked for is "look" itself.
                    Look(line.Substring(line.IndexOf(' ') + 1).Trim());
                    break;
                default:
                    Engine.Print("unknown command: " + line);
                    break;
            }
        }

        static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;

        static Transform Named(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);
        /// <summary>
        /// Finds junction N by name prefix; the trailing space keeps J-1 from matching J-12.
        /// </summary>
        static Transform Box(string n) => UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name.StartsWith($"Vault.Junction J-{n} "));

        // A point on the floor in front of t.
        static Vector3 Before(Transform t, float metres)
        {
            // Finds the floor by casting down from the point, up to 3 m, against the room mask;
            // with nothing below, the raised point itself is returned.
            var p = t.position + t.forward * metres;
            return Physics.Raycast(p, Vector3.down, out var hit, 3f, StartOfRound.Instance.collidersAndRoomMaskAndDefault) ? hit.point : p;
        }

        static Vector3? Where(string[] a)
        {
            switch (a[1])
            {
                case "box": return Box(a[2]) is Transform b ? Before(b, 1f) : null;
                case "panel": return Named("Vault.Panel") is Transform p ? Before(p, 1.5f) : null;
                case "item":
                    int n = 0;
                    // A trailing number counts only when more than three words are given. "goto
                    // item Gold bar 1" looks for the second unheld Gold bar, "goto item Ring" for
                    // the first, and "goto item 7" for an item named 7.
                    bool numbered = a.Length > 3 && int.TryParse(a[^1], out n);
                    var name = string.Join(" ", a[2..(numbered ? a.Length - 1 : a.Length)]);
                    var item = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                        .Where(g => g.itemProperties != null && g.itemProperties.itemName.Equals(name, StringComparison.OrdinalIgnoreCase) && g.playerHeldBy == null)
                        .OrderBy(g => g.NetworkObjectId).Skip(n).FirstOrDefault();
                    return item != null ? item.transform.position : null;
                default:
                    // Coordinates parse with the invariant culture, so "goto 1 0 -2.5" gives (1,
                    // 0, -2.5) on any locale.
                    var f = a.Skip(1).Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    return new Vector3(f[0], f[1], f[2]);
            }
        }

        // The menu: each entry, or one entry set to a value (on/off for a toggle).
        static void Menu(string args)
        {
            if (args == "")
            {
                if (ModMenu.MenuApi.Entries.Count == 0) Engine.Print("menu: no entries");
                foreach (var e in ModMenu.MenuApi.Entries)
                {
                    var why = e.Disabled?.Invoke();
                    var value = e.Setting != null ? e.Setting.GetSerializedValue() : e.Get() ? "on" : "off";
                    Engine.Print($"menu [{e.Tab}{(e.Tuning ? " › tuning" : "")}] {e.Label}: {value}{(why != null ? $" (disabled: {why})" : "")}{(e.Note != null ? " - " + e.Note : "")}");
                }
                return;
            }
            // A label in quotes may hold spaces, so "\"Power cut\" off" gives label Power cut and
            // value off. Without quotes, the label is the first word.
            var label = args.StartsWith("\"") ? args.Substring(1, args.IndexOf('"', 1) - 1) : args.Split(' ')[0];
            var to = args.Substring(args.LastIndexOf(label) + label.Length).Trim(' ', '"');
            var entry = ModMenu.MenuApi.Entries.FirstOrDefault(e => e.Label == label);
            if (entry == null) { Engine.Print($"menu: no entry \"{label}\""); return; }
            var off = entry.Disabled?.Invoke();
            if (off != null) { Engine.Print($"menu: {label} is disabled: {off}"); return; }
            // The setting is read back after the write, so a clamped or unparsable value shows
            // what was actually kept. A toggle is set on only by the word on, and the command
            // prints what Set returns.
            if (entry.Setting != null) { entry.Setting.SetSerializedValue(to); Engine.Print($"menu: {label} = {entry.Setting.GetSerializedValue()}"); }
            else Engine.Print($"menu: {label}: {entry.Set(to == "on")}");
        }

        // What a player would see of the objects of that name.
        static void Look(string name)
        {
            // FindObjectsOfTypeAll also finds inactive objects, so hidden parts are listed too.
            // The name matches as a prefix, and prefabs are left out by their root's name.
            var found = Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.name.StartsWith(name) && t.root.name != "Prefabs").ToList();
            if (found.Count == 0) { Engine.Print($"look {name}: nothing"); return; }
            foreach (var t in found)
            {
                var kids = string.Join(", ", t.Cast<Transform>().Select(c => c.name + (c.gameObject.activeSelf ? "" : " (off)")));
                Engine.Print($"look {t.name}: {(t.gameObject.activeInHierarchy ? "active" : "inactive")} at {t.position}{(kids == "" ? "" : "; children: " + kids)}");
                foreach (var tr in t.GetComponentsInChildren<InteractTrigger>())
                    Engine.Print($"  {tr.name}: {(tr.interactable ? tr.hoverTip : "(disabled) " + tr.disabledHoverTip).Replace('\n', ' ')}");
                foreach (var sn in t.GetComponentsInChildren<ScanNodeProperties>())
                    Engine.Print($"  scan: {sn.headerText}: {sn.subText}");
                foreach (var tm in t.GetComponentsInChildren<TextMesh>())
                    Engine.Print($"  text {tm.name}: {tm.text.Replace('\n', ' ')}");
                foreach (var r in t.GetComponentsInChildren<Renderer>().Where(r => r.name.StartsWith("Lamp")))
                    Engine.Print($"  {r.name}: {r.sharedMaterial.GetColor(r.sharedMaterial.HasProperty("_UnlitColor") ? "_UnlitColor" : "_BaseColor")}");
            }
        }
    }
}
