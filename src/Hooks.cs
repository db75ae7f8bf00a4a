using HarmonyLib;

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
            catch (System.Exception e) { Plugin.Log.LogError("placing the vault failed: " + e); }
        }
    }
}
