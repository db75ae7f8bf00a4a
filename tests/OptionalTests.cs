/*
 * Tests the plugin's optional features end to end: a vault remembered across runs through the
 * Persistent Moons plugin, remembering switched off or run without that plugin, the menu tab that
 * lists and changes settings, and the placement overlay. Each test hands Game.Run a script of
 * commands, one per line, plus config text, and checks lines of the returned log. Game.After
 * narrows a check to the log from a given command on.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Vault.Tests;

public class OptionalTests
{
    // The moons plugin replays a seed landed on once before; with remembering off for the first
    // landing, the second is a replayed day with no record of its own.
    const string Replayed = "menu \"Remember vaults with Persistent Moons\" false\nland 0 7\nleave\nmenu \"Remember vaults with Persistent Moons\" true\nland 0 8\nleave\n";
    /// <summary>
    /// One solved junction box. Fuse 0 goes into box 3, and its dial is turned twice with a 5.1 s
    /// wait between for the cooldown. The panel is scanned before leaving, so the record holds one
    /// fuse, one turned dial and Scanned set.
    /// </summary>
    const string OneBox = "land 0 1234\ngoto item Fuse 0\ngrab\ngoto box 3\nuse holder 3\nuse dial 3\nwait 5.1\nuse dial 3\ngoto panel\nscan\nleave\n";

    [Fact]
    public void RemembersAVaultUntilTheQuotaEndsOrTheCrewIsFired()
    {
        // Both runs get this fresh folder, and it is the only thing that carries the record from
        // the first run into the second.
        var data = Directory.CreateTempSubdirectory("vault-test").FullName;
        var first = Game.Run(OneBox, Game.Forced, null, data);
        // The record reads in Persist.Record order: level 0, quota 0, placing seed 1234, tile 17,
        // door 0 (later shown as Sealed), scanned 1, fuses 001 (box 3 only) and dials 002.
        Assert.Contains("remembered 0 Alder's vault for its next visit: 0|0|1234|17|0|1|001|002", first);

        // The next run with the same data: the same moon replays its vault.
        var o = Game.Run("land 0 999\nwait 8.5\nlook Vault.Junction J-3\nclient terminal vault\nleave\nfired\n" + Replayed + "quota\n" + Replayed, null, null, data);
        Assert.Contains("0 Alder: remembered vault (tile 17, door Sealed), placing from seed 1234", o);
        Assert.Contains("remembered vault restored: door Sealed, fuses --F, dials ~ ~ ^", o);
        Assert.Contains("puzzle: screen ^ ^ ^, remembered, door Sealed", o);
        Assert.Contains("loot: a remembered vault", o);
        // The fuse carried into box 3 counts as in a box, so only two are spawned to keep three in
        // play.
        Assert.Contains("fuses on a remembered day: 1 in boxes, 0 loose, 2 spawned so there are 3", o);
        Assert.Contains("  scan: JUNCTION J-3 BLUE: live", o);
        Assert.Contains("[client] terminal: Screen: ^ ^ ^", o);
        // Being fired forgets the record; a new quota leaves the last one's records unread.
        var fired = Game.After(o, "fired");
        // Only the log between fired and the new quota is checked here, so this fresh draw is the
        // one after firing.
        Assert.Contains("0 Alder is replayed but has no remembered vault: a fresh draw", fired.Substring(0, fired.IndexOf("> quota")));
        Assert.Contains("0 Alder is replayed but has no remembered vault: a fresh draw", Game.After(o, "quota"));
        // The whole log holds one restore, so neither Replayed block reused the first run's
        // record.
        Assert.Single(Regex.Matches(o, "remembered vault restored"));
    }

    [Fact]
    public void ForgetsWithTheSettingOffOrWithoutTheMoonsPlugin()
    {
        // With remembering off, the moons plugin still replays seed 1234, but each landing spawns
        // its three fuses anew.
        var off = Game.Run(OneBox + "land 0 999", Game.Forced + "[General]\nRememberWithPersistentMoons = false\n");
        Assert.Contains("replaying 0 Alder with seed 1234", off);
        Assert.DoesNotContain("remembered", off);
        Assert.Equal(2, Regex.Matches(off, "3 fuses spawned").Count);

        // The fifth argument runs without the moons plugin, so the second landing uses seed 999
        // itself.
        var none = Game.Run(OneBox + "land 0 999", Game.Forced, null, null, "--no-moons");
        Assert.DoesNotContain("Persistent Moons", none);
        Assert.DoesNotContain("remembered", none);
        Assert.Contains("seed 999 Facility", none);
    }

    [Fact]
    public void TheMenuTabWorksThePluginsSettings()
    {
        // Without Game.Forced, seed 1234 rolls 0.26 against the 0.25 chance and gets no vault.
        // Forcing, set here, turns the next landing of the same seed into a vault day. Switching
        // the bond off drops Company Bond from that day's loot.
        var o = Game.Run("menu\nland 0 1234\nmenu \"Force a vault every day (testing)\" on\nmenu \"Company bond in the loot\" false\nleave\nland 0 1234");
        Assert.Contains("menu [Vault] Placement overlay: off (disabled: turn on Testing › DebugOverlay) - only you see it", o);
        Assert.Contains("menu [Vault] Force a vault every day (testing): off - [Testing] ForceVault; takes effect on the next landing", o);
        Assert.Contains("menu [Vault] Company bond in the loot: True - from the next vault", o);
        Assert.Contains("menu [Vault] Pulling the apparatus cuts vault power: True", o);
        Assert.Contains("menu [Vault] Remember vaults with Persistent Moons: True", o);
        Assert.Contains("menu [Vault › tuning] Vault day chance: 0.25 - 0 to 1, from the next landing", o);
        Assert.Contains("menu [Vault › tuning] Loot share of the day's scrap: 0.6 - from the next vault", o);
        Assert.Contains("menu [Vault › tuning] Unseal time (s): 12", o);
        Assert.Contains("roll 0.26 (no vault day)", o);
        Assert.Contains("menu: Force a vault every day (testing): every day gets a vault from the next landing (if a room fits)", o);
        Assert.Contains("menu: Company bond in the loot = False", o);
        var next = Game.After(o, "land 0 1234");
        Assert.Contains("roll 0.26 (vault day)", next);
        // The lookahead fails the match if Company Bond follows the loot summary.
        Assert.Matches(@"loot: \d pieces worth \$\d+ \(target \$\d+, 60 % of the day's \$\d+\): (?!Company Bond)", next);

        // With --no-menu, the menu command lists nothing while the plugin itself still loads.
        var none = Game.Run("menu", null, null, null, "--no-menu");
        Assert.Contains("menu: no entries", none);
        Assert.Contains("Vault Puzzles 0.3.2 loaded.", none);
    }

    [Fact]
    public void TheOverlayMarksThePlacementAndTheMenuShowsAndHidesIt()
    {
        // Turning the overlay on before landing is refused. After landing it marks candidates, and
        // the menu hides it and shows it again, with a look after each change.
        var o = Game.Run("menu \"Placement overlay\" on\nland 0 1234\nlook Vault.Overlay.Markers\nmenu \"Placement overlay\" off\nlook Vault.Overlay.Markers\nmenu \"Placement overlay\" on\nlook Vault.Overlay.Markers",
            Game.Forced + "DebugOverlay = true\n");
        Assert.Contains("menu: Placement overlay is disabled: no vault placed yet", o);
        Assert.Contains("overlay: 14 candidates marked", o);
        var shown = Game.After(o, "look Vault.Overlay.Markers");
        Assert.Contains("look Vault.Overlay.Markers: active", shown);
        // Candidate 17 is the one chosen (VAULT), the same tile the remembered record carries.
        // Candidate 15 passes without being chosen. Candidate 0 fails only as the start tile,
        // though its door and floor are fine.
        Assert.Contains("  text Candidate 17 rules: tile 17 OfficeC4 VAULT door ok (direct SteelDoorProp)", shown);
        Assert.Contains("  text Candidate 15 rules: tile 15 LabC2 PASS", shown);
        Assert.Contains("  text Candidate 0 rules: tile 0 Lobby FAIL door ok (direct SteelDoorProp) | floor 100 m2, min side 10.0 ok | EXCLUDED start tile", shown);
        foreach (var mark in new[] { "junction box J-1 RED (branch-9)", "fuse spot", "AI node removed", "loot spot", "hazard spot skipped", "vault door" })
            Assert.Contains(mark, shown);
        Assert.Contains("menu: Placement overlay: overlay hidden", o);
        Assert.Contains("look Vault.Overlay.Markers: inactive", o);
        Assert.Contains("menu: Placement overlay: overlay shown", o);
    }
}
