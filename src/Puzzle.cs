/*
 * Runs a vault puzzle of three junction boxes and a lever-operated door. The host builds a
 * Snapshot from a placement result, checks each player act (scan, lever, fuse insert or pull, dial
 * turn) against reach and fuse ownership, and advances box power and the door from Sealed through
 * Unsealing to Open. Each change bumps Rev and is sent through Net. Clients accept newer snapshots
 * for the seed and build the vault objects once their own dungeon for that seed exists. Refresh
 * pushes the shared Current snapshot into boxes, panel and door pieces, and PlayFx plays the
 * matching sound on every machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Vault;

// All of the behaviour. The host owns the state and Net broadcasts it.

internal static class Puzzle
{
    /// <summary>
    /// Symbols has four entries and Sym masks its index to fit them; Names and Colours hold one
    /// entry per box, matching the three boxes HostSetup insists on.
    /// </summary>
    internal static readonly string[] Symbols = { "~", "#", "^", "*" };
    internal static readonly string[] Names = { "J-1 RED", "J-2 GREEN", "J-3 BLUE" };
    internal static readonly Color[] Colours = { new(0.9f, 0.12f, 0.10f), new(0.15f, 0.85f, 0.20f), new(0.20f, 0.40f, 1.00f) };

    /// <summary>
    /// Reach limits are distances in world units checked against Reach(); KlaxonEvery is seconds
    /// between klaxons while unsealing, and KlaxonRange is both the noise radius and the radius for
    /// HUD tips.
    /// </summary>
    internal const float ReachBox = 4f;
    internal const float ReachLever = 4.5f;
    internal const float KlaxonEvery = 2f;
    internal const float KlaxonRange = 40f;

    /// <summary>
    /// Current is the snapshot every host and client method reads; Remembered is true when
    /// Persist.Restore recovered the day's state.
    /// </summary>
    internal static Snapshot Current;
    internal static bool Remembered;
    private static Candidate _vault;
    private static DoorFit _fit;
    private static Panel _panel;

    /// <summary>
    /// int.MinValue means nothing is built yet; BuildWorld stores the seed here so each seed's
    /// world is built once.
    /// </summary>
    private static int _builtSeed = int.MinValue;
    private static Junction[] _boxes = Array.Empty<Junction>();
    /// <summary>
    /// A negative value means no fuse top-up is pending.
    /// </summary>
    private static float _topUpAt = -1f;
    private static float _nextTry;
    private static float _unsealAt;
    private static float _nextKlaxon;
    /// <summary>
    /// Counts TryApply attempts made while the old door object is still missing; Receive resets it.
    /// </summary>
    private static int _tries;
    private static List<Vector3> _fuseSpots = new();
    /// <summary>
    /// Despawns that arrived before their act (capped at 64), fuses owed back after a too-far
    /// insert (capped at 8), and every fuse id already handed in, so one fuse cannot be inserted
    /// twice.
    /// </summary>
    private static readonly HashSet<(int, ulong)> _despawned = new();
    private static readonly HashSet<(int, ulong)> _giveBack = new();
    private static readonly HashSet<ulong> _handedIn = new();

    internal static event Action<Snapshot> Changed;
    internal static event Action<Fx, int> FxPlayed;

    internal static Candidate Vault => _vault;
    internal static DoorFit Fit => _fit;
    internal static Junction[] Boxes => _boxes;
    internal static Panel PanelObj => _panel;

    /// <summary>
    /// Puts the per-day state back to its no-puzzle defaults; restoring the _builtSeed sentinel
    /// makes the next snapshot rebuild the world.
    /// </summary>
    internal static void Reset()
    {
        Current = null;
        Remembered = false;
        _builtSeed = int.MinValue;
        _vault = null;
        _fit = null;
        _boxes = Array.Empty<Junction>();
        _panel = null;
        _tries = 0;
        _topUpAt = -1f;
        _fuseSpots = new List<Vector3>();
        _despawned.Clear();
        _giveBack.Clear();
        _handedIn.Clear();
    }

    private static void L(string s) => Plugin.Log.LogInfo(s);

    /// <summary>
    /// The &amp; 3 keeps any int in range, e.g. 5 gives index 1, "#".
    /// </summary>
    internal static string Sym(int i) => Symbols[i & 3];

    // --- host ---

    internal static void HostSetup(Result r)
    {
        // Prefers the live map seed, then the result's MapSeed, then 0.
        var s = new Snapshot { Seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : r != null ? r.MapSeed : 0 };
        // A day with no vault, or a vault without three junction boxes, is a day
        // with no puzzle; say so in the log rather than inventing one.
        if (r?.Chosen == null || r.Boxes.Count != 3)
        {
            if (r?.Chosen != null) Plugin.Log.LogWarning("vault without three junction boxes: no puzzle today");
            Current = s;
            Net.SendState();
            return;
        }
        // Tile is only set when there is a real vault; elsewhere a Tile below zero is treated as a
        // day with no puzzle.
        s.Tile = (short)r.Chosen.TileIndex;
        s.Sym = r.Symbols.ToArray();
        s.Boxes = r.Boxes.Select(b => new BoxState { Pos = b.Pos, Normal = b.Normal, Tile = (short)b.TileIndex }).ToArray();
        Current = s;

        // Restore fills the snapshot from saved state and reports whether it did; a fresh day
        // instead spawns a fuse at each placement spot.
        Remembered = Persist.Restore(s);
        if (!Remembered)
        {
            foreach (var f in r.Fuses) Registry.SpawnFuse(f.Pos);
        }
        else
        {
            // A remembered box with a fuse and the right symbol comes back
            // already powered.
            for (int i = 0; i < s.Boxes.Length; i++)
                if (s.Boxes[i].HasFuse && s.Locked(i)) s.Boxes[i].Powered = true;
        }

        _fuseSpots = r.Fuses.Select(f => f.Pos).ToList();
        // Fuses may have gone missing since a remembered day was saved, so HostTick tops them up
        // eight seconds later.
        _topUpAt = Remembered ? Time.time + 8f : -1f;

        _vault = r.Chosen;
        _fit = r.Fit;
        // BuildWorld reads _fit to build the panel, so it must come after _fit is set.
        BuildWorld(s);
        L($"puzzle: screen {Sym(s.Sym[0])} {Sym(s.Sym[1])} {Sym(s.Sym[2])}, {(Remembered ? $"remembered, door {s.Door}" : $"{r.Fuses.Count} fuses spawned")}");
        Net.SendState();
    }

    // A held fuse was despawned by its holder. Called on the host.
    internal static void NoteDespawn(int player, ulong item)
    {
        if (_giveBack.Remove((player, item))) { GiveBack(PlayerAt(player)); return; } // a too-far insert promised this one back
        // Past the cap a despawn is not recorded, and a later act relying on it fails FuseFrom.
        if (_despawned.Count < 64) _despawned.Add((player, item));
    }

    private static void GiveBack(PlayerControllerB p)
    {
        if (p == null) return;
        // The fuse appears 0.4 units in front of the player and 0.3 units up.
        Registry.SpawnFuse(p.transform.position + p.transform.forward * 0.4f + Vector3.up * 0.3f);
    }

    // A fuse in somebody's hands: the object must still exist and still be
    // theirs, or its despawn must have arrived first.
    private static bool FuseFrom(int playerIdx, PlayerControllerB p, ulong item)
    {
        if (Unity.Netcode.NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(item, out var no) && no != null)
        {
            var g = no.GetComponent<GrabbableObject>();
            return Registry.IsFuse(g) && g.playerHeldBy == p;
        }
        // Removing the record means each despawn can vouch for only one act.
        return _despawned.Remove((playerIdx, item)); // the despawn arrived before the act
    }

    // A client tells us he's close; a client IS close to things the host can't
    // see, because the two don't agree on the past position. The real answer is
    // the nearest of the two.
    private static float Reach(PlayerControllerB p, Vector3 at)
    {
        float s = Vector3.Distance(p.transform.position, at);
        if (p.IsOwner) return s; // the host's own player
        // serverPlayerPosition is treated as local to the player's parent when there is one, so it
        // is moved into world space before measuring.
        var lp = p.transform.parent != null ? p.transform.parent.TransformPoint(p.serverPlayerPosition) : p.serverPlayerPosition;
        return Mathf.Min(s, Vector3.Distance(lp, at));
    }

    private static PlayerControllerB PlayerAt(int idx)
    {
        var arr = StartOfRound.Instance?.allPlayerScripts;
        // Returns null when there is no round or the index is outside the player array.
        return arr == null || idx < 0 || idx >= arr.Length ? null : arr[idx];
    }

    internal static void HostAct(int playerIdx, Act kind, int box, ulong item)
    {
        var s = Current;
        var p = PlayerAt(playerIdx);
        // Acts on a day without a puzzle, or from dead or uncontrolled players, are dropped
        // silently.
        if (s == null || s.Tile < 0 || p == null || !p.isPlayerControlled || p.isPlayerDead) return;
        string who = p.playerUsername;

        if (kind == Act.Scanned)
        {
            // A scan counts only once per day and has a looser 30-unit reach than the lever.
            if (s.Scanned || _fit == null || Reach(p, _fit.PanelPos) > 30f) return;
            s.Scanned = true;
            Announce(s, Fx.Scanned, -1, who + " scanned the vault panel: VAULT on the terminal shows the screen");
            return;
        }

        if (kind == Act.Lever)
        {
            if (_fit == null || Reach(p, _fit.PanelPos) > ReachLever) { L($"lever from {who}: too far ({(_fit == null ? "no panel" : $"{Reach(p, _fit.PanelPos):F1} m")})"); return; }
            // The lever works only from Sealed with all three boxes lit.
            if (s.Door != DoorState.Sealed || !s.AllLit) { L($"lever from {who}: not ready ({s.LitCount}/3 lit, {s.Door}{(s.PowerCut ? ", no power" : "")})"); return; }
            s.Door = DoorState.Unsealing;
            // HostTick opens the door once _unsealAt passes, and the first klaxon sounds
            // KlaxonEvery seconds after the pull.
            _unsealAt = Time.time + Plugin.UnsealSeconds.Value;
            _nextKlaxon = Time.time + KlaxonEvery;
            Announce(s, Fx.Unsealing, -1, who + " pulled the lever: unsealing");
            return;
        }

        if (box < 0 || box >= s.Boxes.Length) return;
        // _handedIn.Add both tests and records the id, so a repeated insert of the same fuse is
        // refused even after its first insert failed.
        if (kind == Act.Insert && (_giveBack.Contains((playerIdx, item)) || !_handedIn.Add(item))) { L($"insert on {Names[box]} from {who}: that fuse was already handed in, ignored"); return; }

        var b = s.Boxes[box];
        if (Reach(p, b.Pos) > ReachBox)
        {
            // A fuse handed in from too far goes back to its holder: now if its
            // despawn already arrived, otherwise once it does.
            string extra = "";
            if (kind == Act.Insert)
            {
                // If the despawn is already here the fuse is returned now; if the fuse still
                // exists in the player's hand, NoteDespawn returns it when its despawn arrives.
                if (_despawned.Remove((playerIdx, item))) { GiveBack(p); extra = ", fuse given back"; }
                else if (FuseFrom(playerIdx, p, item) && _giveBack.Count < 8) { _giveBack.Add((playerIdx, item)); extra = ", fuse given back once it's put away"; }
            }
            L($"{kind} on {Names[box]} from {who}: too far ({Reach(p, b.Pos):F1} m){extra}");
            return;
        }

        switch (kind)
        {
            case Act.Insert:
                if (!FuseFrom(playerIdx, p, item)) { L($"insert on {Names[box]} from {who}: no fuse in hand"); return; }
                // For an occupied box, a fuse object that still exists has its despawn pending, so
                // its return is queued; one already gone is replaced by a fuse spawned half a unit
                // out from the box.
                if (b.HasFuse) { if (Unity.Netcode.NetworkManager.Singleton.SpawnManager.SpawnedObjects.ContainsKey(item)) { if (_giveBack.Count < 8) _giveBack.Add((playerIdx, item)); } else Registry.SpawnFuse(b.Pos + b.Normal * 0.5f); L($"insert on {Names[box]} from {who}: already has a fuse, dropped theirs"); return; }
                b.HasFuse = true;
                // Passing announce false folds any power step into the single Announce below, so
                // one act produces one revision.
                PowerStep(s, box, false);
                Announce(s, Fx.Inserted, box, who + " put a fuse in " + Names[box]);
                break;

            case Act.Pull:
                // Pulling an empty box is ignored without a log line.
                if (!b.HasFuse) return;
                b.HasFuse = false;
                Registry.SpawnFuse(b.Pos + b.Normal * 0.5f);
                PowerStep(s, box, false);
                Announce(s, Fx.Pulled, box, who + " pulled the fuse from " + Names[box]);
                break;

            case Act.Dial:
            {
                // TryTurn updates Dial and CoolUntil by reference; AlreadyLocked and Cooling
                // change nothing and announce nothing.
                var res = DialRule.TryTurn(ref b.Dial, s.Sym[box], ref b.CoolUntil, Time.time);
                if (res is DialRule.Turn.AlreadyLocked or DialRule.Turn.Cooling) { L($"dial on {Names[box]} from {who}: {(res == DialRule.Turn.Cooling ? $"cooling down ({DialRule.CoolLeft(b.CoolUntil, Time.time):F1} s)" : "locked")}, not turned"); return; }
                bool locked = res == DialRule.Turn.Locked;
                PowerStep(s, box, false);
                Announce(s, locked ? Fx.Locked : Fx.Dialled, box, $"{who} turned {Names[box]} to {Sym(b.Dial)}{(locked ? ": locked" : "")}");
                break;
            }
        }
    }

    private static void PowerStep(Snapshot s, int i, bool announce)
    {
        // Tick takes whether the box is locked, fused and supplied with power, and updates Powered
        // and PowerAt in place.
        var step = DialRule.Tick(s.Locked(i), s.Boxes[i].HasFuse, !s.PowerCut, ref s.Boxes[i].Powered, ref s.Boxes[i].PowerAt, Time.time);
        // Acts call this with announce false; HostTick calls it every frame with announce true, so
        // later steps, such as a power-up finishing, still get announced.
        if (step == DialRule.Step.None || !announce) return;
        switch (step)
        {
            case DialRule.Step.Started:
                Announce(s, Fx.PowerUp, i, $"{Names[i]} powering up ({DialRule.PowerUp:F0} s)");
                break;
            case DialRule.Step.Finished:
                Announce(s, Fx.Powered, i, $"{Names[i]} powered: live");
                break;
            case DialRule.Step.Stopped:
                Announce(s, Fx.PowerDown, i, $"{Names[i]} lost power");
                break;
        }
    }

    // On a remembered day, spawn the fuses that are neither in boxes nor loose.
    private static void TopUpFuses(Snapshot s)
    {
        if (s.Door == DoorState.Open) return;
        int inBoxes = s.Boxes.Count(b => b.HasFuse);
        // Fuses in the ship room or elevator do not count as loose.
        int loose = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Count(g => Registry.IsFuse(g) && !g.isInShipRoom && !g.isInElevator);
        int missing = FuseRule.Missing(inBoxes, loose);
        for (int i = 0; i < missing; i++)
            Registry.SpawnFuse(_fuseSpots.Count > 0 ? _fuseSpots[i % _fuseSpots.Count] : _fit != null ? _fit.PanelPos : Vector3.zero);
        L($"fuses on a remembered day: {inBoxes} in boxes, {loose} loose{(missing > 0 ? $", {missing} spawned so there are {FuseRule.Count}" : "")}");
    }

    private static void Announce(Snapshot s, Fx fx, int box, string what)
    {
        // Rev is what lets Receive drop an older snapshot of the same seed.
        s.Rev++;
        L($"{what}; lit {s.LitCount}/3 [{string.Join(" ", Enumerable.Range(0, s.Boxes.Length).Select(i => (s.Live(i) ? "+" : "-") + Sym(s.Boxes[i].Dial) + (s.Boxes[i].HasFuse ? "F" : "")))}], door {s.Door}");
        Refresh();
        Net.SendState();
        Net.BroadcastFx(fx, box);
        // The host plays the effect itself as well as broadcasting it.
        PlayFx(fx, box);
    }

    // --- client ---

    internal static void Receive(Snapshot s)
    {
        // A snapshot for a different seed is always taken; for the same seed an equal Rev is
        // accepted and only a lower one dropped.
        if (Current != null && Current.Seed == s.Seed && s.Rev < Current.Rev) return;
        Current = s;
        _tries = 0;
        TryApply();
    }

    // A day without a vault, or one already built for this seed, only refreshes;
    // otherwise the client builds the vault once its dungeon exists.
    internal static void TryApply()
    {
        var s = Current;
        if (s == null) return;
        if (s.Tile < 0 || _builtSeed == s.Seed) { Refresh(); return; }
        // The host built its world in HostSetup, so only clients build here.
        if (Net.IsHost) return;

        // The map seed is the dungeon: wait until this client has finished
        // generating the one for the snapshot's seed.
        var start = StartOfRound.Instance; var round = RoundManager.Instance;
        var dungeon = round?.dungeonGenerator?.Generator?.CurrentDungeon;
        if (start == null || dungeon == null || !round.dungeonCompletedGenerating || start.randomMapSeed != s.Seed) return;

        var cand = Placement.ForTile(dungeon, round, s.Tile);
        // Marking the seed built stops further retries on a dungeon that does not match.
        if (cand == null) { Plugin.Log.LogError($"vault tile {s.Tile} isn't a dead end on this client: different dungeon?"); _builtSeed = s.Seed; return; }
        // With Tick retrying every quarter second, this waits about ten seconds for the old door
        // object before building without it.
        if (cand.DoorObject == null && ++_tries < 40) return;
        _vault = cand;
        _fit = DoorFit.Build(cand);

        BuildWorld(s);
        L($"client: vault built in tile {s.Tile} {Placement.Clean(_vault.Tile.name)}{(_vault.DoorObject == null ? " (old door not found)" : "")}");
    }

    // --- per-day ---

    private static void BuildWorld(Snapshot s)
    {
        // Recording the seed first is what stops Tick and TryApply from starting another build.
        _builtSeed = s.Seed;

        var tiles = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon?.AllTiles;
        var all = tiles != null ? tiles.ToList() : null;

        _boxes = new Junction[s.Boxes.Length];
        for (int i = 0; i < s.Boxes.Length; i++)
        {
            var b = s.Boxes[i];
            // A box's tile index is resolved to that dungeon tile's transform; a bad index or
            // missing tile gives null.
            var t = all != null && b.Tile >= 0 && b.Tile < all.Count && all[b.Tile] != null ? all[b.Tile].transform : null;
            _boxes[i] = Junction.Build(i, b.Pos, b.Normal, t);
        }
        _panel = _fit != null ? Panel.Build(_fit) : null;
        Refresh();
    }

    internal static void Refresh()
    {
        var s = Current;
        if (s == null || s.Tile < 0) return;
        // Bounded by both arrays, so a snapshot and a built world of different sizes cannot
        // overrun either.
        for (int i = 0; i < _boxes.Length && i < s.Boxes.Length; i++)
            if (_boxes[i] != null) _boxes[i].Show(s.Boxes[i], s.Live(i));
        if (_panel != null) _panel.Show(s);
        if (_fit?.Root != null)
        {
            bool open = s.Door == DoorState.Open;
            foreach (Transform c in _fit.Root.transform)
                if (c.name is "Plug" or "PlugFace" or "RoundDoor" or "Handwheel" or "Hatch" or "HatchBar" or "Sign" && c.gameObject.activeSelf == open && (c.name != "Sign" || !_fit.Hatch))
                    c.gameObject.SetActive(!open);
        }
        // Changed lets other code react to every refresh, on host and client alike.
        Changed?.Invoke(s);
    }

    // --- loop ---

    internal static void Tick()
    {
        var s = Current;
        if (s == null) return;

        // Only the host advances power and the door; clients just follow snapshots.
        if (Net.IsHost && s.Tile >= 0) HostTick(s);
        // Nudge the client's build every quarter second until the vault exists
        // here; the snapshot can arrive before the dungeon it lives in.
        if (!Net.IsHost && s.Tile >= 0 && _builtSeed != s.Seed && Time.time >= _nextTry) { _nextTry = Time.time + 0.25f; TryApply(); }

        // The handwheel turns 90 degrees a second on every machine while unsealing.
        if (s.Door == DoorState.Unsealing && _fit?.Root != null && _fit.Wheel != null)
            _fit.Wheel.Rotate(_fit.WheelAxis, 90f * Time.deltaTime, Space.Self);
    }

    private static void HostTick(Snapshot s)
    {
        // Each power transition is announced once; a cut during unsealing reseals the door, so the
        // lever must be pulled again.
        bool cut = Power.Cut;
        if (cut != s.PowerCut)
        {
            s.PowerCut = cut;
            if (cut && s.Door == DoorState.Unsealing)
            {
                s.Door = DoorState.Sealed;
                Announce(s, Fx.Stopped, -1, "the power went off (" + Power.Why + "): unsealing stopped");
            }
            else Announce(s, cut ? Fx.PowerOff : Fx.PowerOn, -1, cut ? "the power went off (" + Power.Why + ")" : "the power is back");
        }

        for (int i = 0; i < s.Boxes.Length; i++) PowerStep(s, i, true);

        // Fires the pending top-up once and clears the timer.
        if (_topUpAt >= 0f && Time.time >= _topUpAt) { _topUpAt = -1f; TopUpFuses(s); }

        if (s.Door != DoorState.Unsealing) return;

        if (Time.time >= _unsealAt)
        {
            s.Door = DoorState.Open;
            Announce(s, Fx.Opened, -1, "the vault door is open");
        }
        else if (Time.time >= _nextKlaxon)
        {
            // Adding to the previous time rather than now keeps klaxons on a steady beat.
            _nextKlaxon += KlaxonEvery;
            // The game is also told of an audible noise at the panel within KlaxonRange.
            if (_fit != null) RoundManager.Instance?.PlayAudibleNoise(_fit.PanelPos, KlaxonRange, 1f, 0, false, 0);
            Net.BroadcastFx(Fx.Klaxon, -1);
            PlayFx(Fx.Klaxon, -1);
        }
    }

    // What the client reports when the player presses E on the box he's looking at.
    internal static void LocalHolder(int box)
    {
        var p = GameNetworkManager.Instance?.localPlayerController;
        var s = Current;
        if (p == null || s == null || box >= s.Boxes.Length) return;
        // A box with a fuse always means a pull, and no item id is needed.
        if (s.Boxes[box].HasFuse) Net.SendAct(Act.Pull, box, 0);
        else
        {
            var held = p.currentlyHeldObjectServer;
            if (!Registry.IsFuse(held)) return; // only a fuse may be slotted
            Net.SendAct(Act.Insert, box, held.NetworkObjectId);
            // The held fuse is despawned after the act is sent; the host pairs the two in either
            // order through FuseFrom and _despawned.
            p.DespawnHeldObject();
            HUDManager.Instance?.ClearControlTips();
        }
    }

    // --- sound ---

    internal static void PlayFx(Fx fx, int box)
    {
        FxPlayed?.Invoke(fx, box);

        // Sounds play at the box, or at the panel for door effects, or at the origin when neither
        // exists.
        var at = box >= 0 && Current != null && box < Current.Boxes.Length ? Current.Boxes[box].Pos : _fit != null ? _fit.PanelPos : Vector3.zero;
        switch (fx)
        {
            case Fx.Inserted:
            case Fx.Pulled:     Sfx.At(Sfx.Clunk, at, 14f, fx == Fx.Inserted ? 1f : 0.8f); break;
            case Fx.Dialled:    Sfx.At(Sfx.Click, at, 8f, 1f); break;
            case Fx.Locked:     Sfx.At(Sfx.Click, at, 8f, 1f); Sfx.At(Sfx.Clunk, at, 10f, 0.6f); break;
            case Fx.Powered:    Sfx.At(Sfx.Chime, at, 12f, 0.7f); break;
            case Fx.PowerDown:  Sfx.At(Sfx.Clunk, at, 10f, 0.5f); break;
            case Fx.Unsealing:  Sfx.At(Sfx.Klaxon, at, 27f, 0.25f); _panel?.Rumble(true); RoundManager.Instance?.FlickerLights(false, false); break;
            case Fx.Klaxon:     Sfx.At(Sfx.Klaxon, at, 27f, 0.25f); break;
            case Fx.Opened:     _panel?.Rumble(false); Sfx.At(Sfx.Open, _fit != null ? _fit.Centre : at, 27f, 0.5f); RoundManager.Instance?.FlickerLights(false, false); break;
            case Fx.Stopped:    _panel?.Rumble(false); Sfx.At(Sfx.Clunk, at, 20f, 1f); break;
        }

        var local = GameNetworkManager.Instance?.localPlayerController;
        var hud = HUDManager.Instance;
        if (local == null || hud == null) return;
        // Door tips are shown only to players within KlaxonRange of where the effect played.
        float d = Vector3.Distance(local.transform.position, at);
        switch (fx)
        {
            case Fx.Unsealing: if (d < KlaxonRange) hud.DisplayTip("VAULT", "Unsealing...", false, false, "LC_Tip1"); break;
            case Fx.Opened:    if (d < KlaxonRange) hud.DisplayTip("VAULT", "The vault is open.", false, false, "LC_Tip1"); break;
            case Fx.Stopped:   if (d < KlaxonRange) hud.DisplayTip("VAULT", "Power lost. The vault stays sealed.", true, false, "LC_Tip1"); break;
        }
    }
}

/// <summary>
/// Calls Puzzle.Tick every frame; on the first exception it logs and disables itself, so the puzzle
/// stops ticking rather than failing every frame.
/// </summary>
internal class Runtime : MonoBehaviour
{
    private void Update()
    {
        try
        {
            Puzzle.Tick();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("puzzle tick: " + e);
            enabled = false;
        }
    }
}
