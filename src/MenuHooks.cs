/*
 * Adds a Vault tab to ModMenu with two toggles and several settings bound to Plugin config
 * entries. Register adds the placement-overlay toggle and the ForceVault toggle, then calls
 * AllSettings for the rest. Both methods are marked NoInlining so they stay separate JIT units,
 * and the ModMenu types they name are resolved only when these bodies are compiled.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Vault
{
	/// The Vault tab in the optional ModMenu: without that mod nothing in here ever runs.
	internal static class MenuHooks
	{
		internal const string ModMenuGuid = "modmaker.lethalcompany.modmenu";
		private const string Tab = "Vault";

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Register()
		{
			// The fifth argument yields null only when DebugOverlay is on and an overlay exists.
			// Otherwise it yields a hint explaining why the toggle cannot help yet.
			ModMenu.MenuApi.Toggle(Tab, "Placement overlay",
				() => Overlay.Instance != null && Overlay.Instance.Visible,
				on => { Overlay.Instance.SetVisible(on); return on ? "overlay shown" : "overlay hidden"; },
				false, false, () => Plugin.DebugOverlay.Value ? (Overlay.Instance != null && Overlay.Instance.HasOverlay ? null : "no vault placed yet") : "turn on Testing › DebugOverlay", "only you see it");
			ModMenu.MenuApi.Toggle(Tab, "Force a vault every day (testing)",
				() => Plugin.ForceVault.Value,
				on =>
				{
					// Writes the config entry directly; the returned text says the change applies
					// from the next landing.
					Plugin.ForceVault.Value = on;
					return on ? "every day gets a vault from the next landing (if a room fits)" : "vaults back to their normal chance";
				},
				true, true, null, "[Testing] ForceVault; takes effect on the next landing");
			// Any exception from the settings calls is swallowed, so the two toggles above stay
			// registered even if those calls fail.
			try { AllSettings(); } catch (Exception) { }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void AllSettings()
		{
			ModMenu.MenuApi.Setting(Tab, Plugin.CompanyBond, "Company bond in the loot", true, "from the next vault", null);
			ModMenu.MenuApi.Setting(Tab, Plugin.ApparatusCutsPower, "Pulling the apparatus cuts vault power", true, null, null);
			ModMenu.MenuApi.Setting(Tab, Plugin.RememberWithPersistentMoons, "Remember vaults with Persistent Moons", true, null, null);
			// Day chance, loot share and unseal time are registered inside the Tuning callback
			// rather than directly on the tab.
			ModMenu.MenuApi.Tuning(() =>
			{
				ModMenu.MenuApi.Setting(Tab, Plugin.DayChance, "Vault day chance", true, "0 to 1, from the next landing", null);
				ModMenu.MenuApi.Setting(Tab, Plugin.LootShare, "Loot share of the day's scrap", true, "from the next vault", null);
				ModMenu.MenuApi.Setting(Tab, Plugin.UnsealSeconds, "Unseal time (s)", true, null, null);
			});
		}
	}
}
