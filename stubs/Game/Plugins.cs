// Stand-ins for the two optional plugins the Vault plugin works with: the menu plugin
// (ModMenu.MenuApi, which records each tab's entries) and the moons plugin (PersistentMoons,
// which the Vault plugin reads by name only).
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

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
        public bool Saved, HostOnly, Tuning;
        public Func<string> Disabled;
    }

    public static class MenuApi
    {
        public static readonly List<Entry> Entries = new();
        static bool _tuning;

        public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set, bool saved, bool hostOnly, Func<string> disabled, string hint) =>
            Entries.Add(new Entry { Tab = tab, Label = label, Get = get, Set = set, Saved = saved, HostOnly = hostOnly, Disabled = disabled, Note = hint, Tuning = _tuning });

        public static void Setting(string tab, ConfigEntryBase entry, string label, bool hostOnly, string note, Func<string> disabled) =>
            Entries.Add(new Entry { Tab = tab, Label = label, Setting = entry, HostOnly = hostOnly, Note = note, Disabled = disabled, Tuning = _tuning });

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
    [BepInPlugin("zenlebex.lethalcompany.persistentmoons", "Persistent Moons", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static bool Active { get; private set; }
        void Awake() { Active = true; }
    }

    public static class Layout
    {
        public static bool ReplayingToday;
    }
}
