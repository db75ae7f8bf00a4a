using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Vault
{
    /// <summary>Where the game starts each part of the vault: the items, the messages, the day's reset and the host's placement.</summary>
    [HarmonyPatch]
    internal static class Hooks
    {
        // NetworkManager.Singleton exists here and the prefabs must be registered before any
        // session starts.
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Start))]
        [HarmonyPostfix]
        static void GameStarted() { Registry.Build(); }

        // StartOfRound wakes once per session, on every peer.
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        static void RoundWoke(StartOfRound __instance)
        {
            Registry.AddToItemList(__instance);
            Net.Register();
        }

        // Every peer generates the floor, so every peer forgets yesterday's vault first.
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
        [HarmonyPrefix]
        static void LevelStarting()
        {
            Puzzle.Reset();
            Power.Reset();
        }

        // The host places the vault once the floor and its synced doors exist, and before the
        // scrap spawns, so the vault's scrap spots are already switched off.
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPrefix]
        static void BeforeScrap(RoundManager __instance)
        {
            if (!__instance.IsServer) return;
            try
            {
                Placement.Run();
                Puzzle.HostSetup(Placement.Last);
            }
            catch (Exception e) { Plugin.Log.LogError("placing the vault failed: " + e); }
        }

        // Meeting the panel's scan node in a scan is what lets the terminal read the screen.
        [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.AssignNodeToUIElement))]
        [HarmonyPostfix]
        static void Scanned(ScanNodeProperties node)
        {
            if (node != null && Puzzle.PanelObj != null && node == Puzzle.PanelObj.Scan) Net.SendAct(Act.Scanned, -1, 0ul);
        }

        // Runs before the held object is cleared, so the fuse and its id are still known.
        [HarmonyPatch(typeof(PlayerControllerB), "DespawnHeldObjectServerRpc")]
        [HarmonyPrefix]
        static void Despawning(PlayerControllerB __instance)
        {
            var held = __instance.currentlyHeldObjectServer;
            if (!Net.IsHost || !Registry.IsFuse(held)) return;
            var all = StartOfRound.Instance?.allPlayerScripts;
            if (all != null) Puzzle.NoteDespawn(Array.IndexOf(all, __instance), held.NetworkObjectId);
        }

        // The terminal's VAULT entry.
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
        [HarmonyPostfix]
        static void Typed(Terminal __instance, ref TerminalNode __result)
        {
            var text = __instance.screenText.text;
            var word = text.Substring(Math.Max(0, text.Length - __instance.textAdded)).Trim().ToLowerInvariant();
            if (word != "vault") return;
            __result = ScriptableObject.CreateInstance<TerminalNode>();
            __result.clearPreviousText = true;
            __result.displayText = VaultEntry(Puzzle.Current) + "\n\n";
        }

        static string VaultEntry(Snapshot s)
        {
            if (s == null || s.Tile < 0) return "VAULT\nNo vault in this facility today.";
            if (!s.Scanned) return "VAULT\nThe vault's panel hasn't been scanned. Scan it to read its screen here.";
            return $"VAULT\nScreen: {Puzzle.Sym(s.Sym[0])} {Puzzle.Sym(s.Sym[1])} {Puzzle.Sym(s.Sym[2])}\n" +
                   $"Junction boxes lit: {s.LitCount}/3\n" +
                   $"Power: {(s.PowerCut ? "cut (" + Power.Why + ")" : "on")}\n" +
                   $"Door: {(s.Door == DoorState.Open ? "open" : s.Door == DoorState.Unsealing ? "unsealing" : "sealed")}";
        }
    }
}
