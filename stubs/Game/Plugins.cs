// Stand-ins for the two optional plugins the Vault plugin works with: the menu plugin
// (ModMenu.MenuApi, which records each tab's entries) and the moons plugin (PersistentMoons,
// which the Vault plugin reads by name only).
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ModMenu
{
    [BepInPlugin("zenlebex.lethalcompany.modmenu", "Mod Menu", "1.0.0")]
    public class MenuPlugin : BaseUnityPlugin { }

    public class Entry
    {
        public string Tab, Label, Note;
        public Func<bool> Get;
        public Func<bool, string> Set;
        public ConfigEntryBase Setting;
        public bool Tuning;
        public Func<string> Disabled;
    }

    public static class MenuApi
    {
        public static readonly List<Entry> Entries = new();
        static bool _tuning;

        public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set, bool saved, bool hostOnly, Func<string> disabled, string hint) =>
            Entries.Add(new Entry { Tab = tab, Label = label, Get = get, Set = set, Disabled = disabled, Note = hint, Tuning = _tuning });

        public static void Setting(string tab, ConfigEntryBase entry, string label, bool hostOnly, string note, Func<string> disabled) =>
            Entries.Add(new Entry { Tab = tab, Label = label, Setting = entry, Note = note, Disabled = disabled, Tuning = _tuning });

        // The entries added inside go under the tab's tuning section.
        public static void Tuning(Action add)
        {
            _tuning = true;
            try { add(); } finally { _tuning = false; }
        }
    }
}

namespace PersistentMoons
{
    // Remembers each moon's map seed for the current quota in the save file; landing on a
    // remembered moon again replays its seed, and ReplayingToday says so for the day.
    [BepInPlugin("zenlebex.lethalcompany.persistentmoons", "Persistent Moons", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        const string Key = "PersistentMoons.seeds";
        public static bool Active { get; private set; }

        void Awake()
        {
            Active = true;
            new Harmony("zenlebex.lethalcompany.persistentmoons").CreateClassProcessor(typeof(Plugin)).Patch();
        }

        static string File => GameNetworkManager.Instance.currentSaveFileName;

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
        [HarmonyPrefix]
        static void Landing(StartOfRound __instance)
        {
            if (!__instance.IsServer) return;
            // "level:quota" -> seed
            var seeds = ES3.KeyExists(Key, File) ? ES3.Load<Dictionary<string, int>>(Key, File) : new Dictionary<string, int>();
            var key = $"{__instance.currentLevel.levelID}:{TimeOfDay.Instance.timesFulfilledQuota}";
            Layout.ReplayingToday = seeds.TryGetValue(key, out var seed);
            if (Layout.ReplayingToday) __instance.randomMapSeed = seed;
            else { seeds[key] = __instance.randomMapSeed; ES3.Save(Key, seeds, File); }
            new BepInEx.Logging.ManualLogSource("Persistent Moons").LogInfo(Layout.ReplayingToday
                ? $"replaying {__instance.currentLevel.PlanetName} with seed {seed}" : $"remembering {__instance.currentLevel.PlanetName}'s seed {__instance.randomMapSeed}");
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
        [HarmonyPostfix]
        static void Fired()
        {
            if (ES3.KeyExists(Key, File)) ES3.DeleteKey(Key, File);
        }
    }

    public static class Layout
    {
        public static bool ReplayingToday;
    }
}
