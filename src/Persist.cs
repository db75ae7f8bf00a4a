using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Vault;

// Remembers each moon's vault in the savefile, so that a moon Persistent Moons ("PersistentMoons")
// replays gets its vault back: placement seed, tile, door, fuses and dials. Persistent Moons is
// read by name, nothing is linked against.
[HarmonyPatch]
internal static class Persist
{
    internal const string PmGuid = "zenlebex.lethalcompany.persistentmoons";
    const string Key = "zenlebex.vault.moons";

    // ---- references into Persistent Moons by name -

    static bool? _have;
    static FieldInfo _replaying;
    static PropertyInfo _active;

    static void L(string s) => Plugin.Log.LogInfo(s);

    static bool Have()
    {
        // The lookup runs at most once; _have is set to false first so a throw or an early return
        // leaves it cached as false.
        if (_have != null) return _have.Value;
        _have = false;
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue(PmGuid, out var info) || info.Instance == null)
                return false;
            var asm = info.Instance.GetType().Assembly;
            _replaying = asm.GetType("PersistentMoons.Layout")?
                .GetField("ReplayingToday", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            _active = asm.GetType("PersistentMoons.Plugin")?
                .GetProperty("Active", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Both members are needed: On reads _active and Replaying reads _replaying, and
            // neither is null-checked there.
            _have = _replaying != null && _active != null;
            L(_have.Value
                ? "Persistent Moons found: remembered moons keep their vault"
                : "Persistent Moons found, but not its replay flag: vaults aren't remembered");
        }
        catch (Exception e) { Plugin.Log.LogWarning("reading Persistent Moons failed: " + e.Message); }
        return _have.Value;
    }

    // Remembering vaults is a setting, and needs Persistent Moons to be present and active.
    internal static bool On => Plugin.RememberWithPersistentMoons.Value && Have() && (bool)_active.GetValue(null);
    /// <summary>
    /// On is checked first, so _replaying is only read once Have() has found it.
    /// </summary>
    static bool Replaying => On && (bool)_replaying.GetValue(null);

    // ---- the record ------------------------------

    static string File => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
    /// <summary>
    /// With no TimeOfDay instance the quota is taken as 0.
    /// </summary>
    static int Quota => TimeOfDay.Instance != null ? TimeOfDay.Instance.timesFulfilledQuota : 0;

    // One record per moon, "|"-separated fields; records are joined by ";" inside one savefile key.
    internal class Record
    {
        public int Level;             // SelectableLevel.levelID
        public int Quota;
        public int PlaceSeed;
        public int Tile = -1;
        public DoorState Door;
        public bool Scanned;
        /// <summary>
        /// Indexed by box, for exactly three boxes; Read and Write rely on this length.
        /// </summary>
        public bool[] Fuse = new bool[3];
        public byte[] Dial = new byte[3];

        /// <summary>
        /// A record reads like "5|2|1234|7|1|0|101|302": door as its int, fuses as 1/0, and each
        /// dial as one digit, masked to 0..3.
        /// </summary>
        public string Write() =>
            $"{Level}|{Quota}|{PlaceSeed}|{Tile}|{(int)Door}|{(Scanned ? 1 : 0)}|" +
            new string(Fuse.Select(f => f ? '1' : '0').ToArray()) + '|' +
            new string(Dial.Select(d => (char)('0' + (d & 3))).ToArray());

        public static Record Read(string s)
        {
            var p = s.Split('|');
            // Anything but 8 fields with 3-character fuse and dial fields is dropped as
            // unreadable.
            if (p.Length != 8 || p[6].Length != 3 || p[7].Length != 3) return null;
            if (!int.TryParse(p[0], out var lv) || !int.TryParse(p[1], out var q) ||
                !int.TryParse(p[2], out var ps) || !int.TryParse(p[3], out var t) ||
                !int.TryParse(p[4], out var dr) || dr is < 0 or > 2) return null;
            var r = new Record { Level = lv, Quota = q, PlaceSeed = ps, Tile = t,
                Door = (DoorState)dr, Scanned = p[5] == "1" };
            for (int i = 0; i < 3; i++)
            {
                // Any character other than '1' reads as no fuse.
                r.Fuse[i] = p[6][i] == '1';
                // The mask keeps any character in 0..3; '7' reads as 3.
                r.Dial[i] = (byte)((p[7][i] - '0') & 3);
            }
            return r;
        }
    }

    static List<Record> LoadAll()
    {
        var file = File;
        // Without a save file nothing is remembered.
        if (file == null) return new();
        try
        {
            if (!ES3.KeyExists(Key, file)) return new();
            // Empty and unreadable records are skipped, so one bad record doesn't lose the others.
            return ES3.Load<string>(Key, file)
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(Record.Read).Where(r => r != null).ToList();
        }
        catch (Exception e) { Plugin.Log.LogWarning("reading the remembered vaults failed: " + e.Message); return new(); }
    }

    static void SaveAll(List<Record> all)
    {
        var file = File;
        if (file == null) return;
        try { ES3.Save(Key, string.Join(";", all.Select(r => r.Write())), file); }
        catch (Exception e) { Plugin.Log.LogWarning("saving the remembered vaults failed: " + e.Message); }
    }

    internal static Record Today;

    // ---- the placement seed ---------------------------

    // Returns the given seed unless the host is replaying a moon it has a record for this quota;
    // then that record becomes today's and its saved placement seed is returned instead.
    internal static int PlacementSeed(int daySeed)
    {
        // Cleared on every call, so an earlier day's record is never restored onto a fresh draw.
        Today = null;
        if (!Net.IsHost || !Replaying) return daySeed;
        var level = StartOfRound.Instance?.currentLevel;
        if (level == null) return daySeed;
        // Only a record from the same moon and the current quota counts; the first match is used.
        var rec = LoadAll().FirstOrDefault(r => r.Level == level.levelID && r.Quota == Quota);
        if (rec == null) { L($"{level.PlanetName} is replayed but has no remembered vault: a fresh draw"); return daySeed; }
        Today = rec;
        L($"{level.PlanetName}: remembered vault (tile {rec.Tile}, door {rec.Door}), placing from seed {rec.PlaceSeed}");
        return rec.PlaceSeed;
    }

    // Puts today's remembered state into the snapshot, if the placement chose the same tile;
    // a different tile drops the remembered state.
    internal static bool Restore(Snapshot s)
    {
        var rec = Today;
        if (rec == null) return false;
        if (rec.Tile != s.Tile)
        {
            Plugin.Log.LogWarning($"the remembered vault was in tile {rec.Tile}, today's placement chose {s.Tile}: starting fresh");
            // Clearing Today means the state stays dropped for the rest of the day.
            Today = null; return false;
        }
        // A door caught while unsealing comes back sealed.
        s.Door = rec.Door == DoorState.Unsealing ? DoorState.Sealed : rec.Door;
        s.Scanned = rec.Scanned;
        // Bounded by both the record's three boxes and the snapshot's box count.
        for (int j = 0; j < 3 && j < s.Boxes.Length; j++)
        {
            s.Boxes[j].HasFuse = rec.Fuse[j];
            s.Boxes[j].Dial = rec.Dial[j];
        }
        L($"remembered vault restored: door {s.Door}, fuses {new string(rec.Fuse.Select(f => f ? 'F' : '-').ToArray())}, dials {string.Join(" ", rec.Dial.Select(d => Puzzle.Sym(d)))}");
        return true;
    }

    // ---- saving ----------------------------------

    // Saved by the host when the ship leaves a moon that spawns scrap. Records of other quotas
    // and this moon's old record are dropped.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
    [HarmonyPrefix]
    static void ShipLeft(StartOfRound __instance)
    {
        try
        {
            // Only the host saves, and only after a placement has run.
            if (!Net.IsHost || !On || __instance.currentLevel == null ||
                !__instance.currentLevel.spawnEnemiesAndScrap || Placement.Last == null) return;
            var r = Placement.Last;
            var snap = Puzzle.Current;
            var rec = new Record
            {
                Level = __instance.currentLevel.levelID,
                Quota = Quota,
                PlaceSeed = r.MapSeed,
                Tile = snap?.Tile ?? -1
            };
            if (snap is { Tile: >= 0 })
            {
                rec.Door = snap.Door;
                rec.Scanned = snap.Scanned;
                for (int j = 0; j < 3 && j < snap.Boxes.Length; j++)
                {
                    rec.Fuse[j] = snap.Boxes[j].HasFuse;
                    rec.Dial[j] = snap.Boxes[j].Dial;
                }
            }
            // Keeps only other moons of the current quota; this moon's record is replaced by the
            // new one.
            var all = LoadAll().Where(x => x.Level != rec.Level && x.Quota == Quota).ToList();
            all.Add(rec);
            SaveAll(all);
            L($"remembered {__instance.currentLevel.PlanetName}'s vault for its next visit: {rec.Write()}");
        }
        catch (Exception e) { Plugin.Log.LogError("remembering the vault failed: " + e); }
    }

    // Resetting the save's game values forgets every remembered vault.
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
    [HarmonyPostfix]
    static void Fired()
    {
        try
        {
            var file = File;
            // An absent key leaves the save untouched.
            if (file != null && ES3.KeyExists(Key, file)) ES3.DeleteKey(Key, file);
        }
        catch (Exception e) { Plugin.Log.LogWarning("forgetting the remembered vaults failed: " + e.Message); }
    }
}
