/*
 * Plugin entry point. Awake binds every config entry into the static fields the rest of the mod
 * reads. It then loads assets, builds sounds, applies all Harmony patches in the assembly and
 * creates a persistent hidden object carrying the Overlay and Runtime components. The menu hooks
 * are registered only when the menu plugin is loaded, matching its soft dependency.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Vault
{
    /// <summary>
    /// Soft dependencies are loaded first when they are present, but they are not required.
    /// </summary>
    [BepInPlugin("zenlebex.lethalcompany.vault", "Vault Puzzles", "0.3.2")]
    [BepInDependency("zenlebex.lethalcompany.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zenlebex.lethalcompany.persistentmoons", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Null until Awake assigns it first, so any logging before Awake would fail.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> DayChance;
        internal static ConfigEntry<bool> ForceVault, DebugOverlay;
        internal static ConfigEntry<float> LootShare, UnsealSeconds;
        internal static ConfigEntry<bool> CompanyBond, ApparatusCutsPower, RememberWithPersistentMoons;

        void Awake()
        {
            Log = Logger;
            // AcceptableValueRange keeps the entry within its bounds, so DayChance stays between 0
            // and 1.
            DayChance = Config.Bind("General", "DayChance", 0.25f,
                new ConfigDescription("Share of days with a vault (when the interior has a room that fits).",
                    new AcceptableValueRange<float>(0f, 1f)));
            LootShare = Config.Bind("General", "LootShare", 0.6f,
                new ConfigDescription("What the vault's loot is worth together, as a share of the day's normal scrap value (at least $300).",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            CompanyBond = Config.Bind("General", "CompanyBond", true, "One piece of the vault's loot is a Company Bond ($150-250, light, vault-only).");
            ApparatusCutsPower = Config.Bind("General", "ApparatusCutsPower", true, "Pulling the apparatus cuts the vault's power for the rest of the day (an open vault stays open).");
            UnsealSeconds = Config.Bind("General", "UnsealSeconds", 12f,
                new ConfigDescription("How long the door takes to unseal after the lever, with the klaxon going.",
                    new AcceptableValueRange<float>(2f, 60f)));
            RememberWithPersistentMoons = Config.Bind("General", "RememberWithPersistentMoons", true,
                "With Persistent Moons installed, a remembered moon keeps its vault: the same room, symbols, fuses in boxes, dials and door.");
            ForceVault = Config.Bind("Testing", "ForceVault", false, "Playtest switch: every day gets a vault if a room fits.");
            DebugOverlay = Config.Bind("Testing", "DebugOverlay", false,
                "Show the placement overlay: candidate rooms with each rule's pass or fail, the vault, the junction box and fuse spots, and the filtered AI nodes, vents and scrap spots. Show or hide it in game from the F6 Mod Menu.");

            Assets.Load();
            // A sound failure is logged and loading continues; Assets.Load above has no such
            // guard.
            try { Sfx.Build(); } catch (System.Exception e) { Log.LogError("building the sounds failed: " + e); }
            // Patches every class marked with HarmonyPatch in the assembly, including nested ones
            // such as the power switch patches.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            // DontDestroyOnLoad keeps the object across scene loads, and HideAndDontSave hides it
            // from the hierarchy and keeps it out of saved scenes.
            var go = new GameObject("Vault.Overlay");
            Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Overlay>();
            go.AddComponent<Runtime>();

            // Checked in Awake, after any soft-dependency plugin that is present has loaded.
            if (Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu"))
            {
                MenuHooks.Register();
            }

            Log.LogInfo("Vault Puzzles 0.3.2 loaded.");
        }

        /// <summary>
        /// Field initializers run before Awake, so the instance exists when PatchAll is called.
        /// </summary>
        readonly Harmony _harmony = new Harmony("zenlebex.lethalcompany.vault");
    }
}
