using HarmonyLib;

namespace Vault
{
    /// <summary>The day's power as far as Vault cares: the breaker, or the apparatus when that option is on.</summary>
    internal static class Power
    {
        /// <summary>
        /// Set from the breaker RPC postfixes below; the apparatus cut is read live from
        /// RoundManager instead, so it needs no flag.
        /// </summary>
        static bool _off;

        internal static void Reset() { _off = false; }

        /// <summary>Whether the vault's power is cut.</summary>
        internal static bool Cut => _off || (Plugin.ApparatusCutsPower.Value && RoundManager.Instance != null
            && RoundManager.Instance.powerOffPermanently);

        /// <summary>What the day's cut means, for the terminal entry.</summary>
        internal static string Why => RoundManager.Instance != null && RoundManager.Instance.powerOffPermanently
            ? "the apparatus was pulled" : "the breaker";

        [HarmonyPatch(typeof(RoundManager))]
        static class Patches
        {
            /// <summary>
            /// Postfixes on the ClientRpcs, so every peer, host included, tracks the breaker and
            /// not just the one who flipped it.
            /// </summary>
            [HarmonyPatch(nameof(RoundManager.PowerSwitchOffClientRpc))]
            [HarmonyPostfix]
            static void Off() { _off = true; }

            [HarmonyPatch(nameof(RoundManager.PowerSwitchOnClientRpc))]
            [HarmonyPostfix]
            static void On() { _off = false; }
        }
    }
}
