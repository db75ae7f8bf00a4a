/*
 * Runs scripted game sessions through Game.Run and checks the host and client log text they
 * produce. Each test passes a command script, optional config text built on Game.Forced, and
 * sometimes a custom tile layout. It then asserts on substrings or exact regex match counts in the
 * combined output, and Game.After narrows the output to what follows one command.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Vault.Tests;

public class StartTests
{
    [Fact]
    public void LoadsWithItsConfigReadAndClamped()
    {
        var o = Game.Run("land 0 1234", Game.Forced + "[General]\nLootShare = 5\n");
        // Keeps only lines prefixed "[host]", so client output cannot satisfy the assertions
        // below.
        var host = string.Join("\n", o.Split('\n').Where(l => l.StartsWith("[host]")));
        Assert.Contains("sounds built: 7 clips", host);
        Assert.Contains("Vault Puzzles 0.3.2 loaded.", host);
        // ForceVault came from the file; LootShare 5 was clamped to 2.
        Assert.Contains("(vault day)", host);
        // The 200 % figure is the clamped share of 2 applied to the day's value.
        Assert.Matches(@"loot: \d pieces worth \$\d+ \(target \$\d+, 200 % of the day's", host);
    }

    [Fact]
    public void BuildsTheFuseAndBondAsNetworkItems()
    {
        var o = Game.Run("land 0 1234\nwait 1\nclient look Vault.Fuse\nclient look Vault.CompanyBond", Game.Forced);
        // The lightest one-handed vanilla scrap with a scan node and an audio source.
        Assert.Contains("[host] [Info   : Vault Puzzles] fuse item built from \"Ring\"", o);
        Assert.Contains("[host] [Info   : Vault Puzzles] Company Bond item built", o);
        // The client makes the host's fuses and bond from its own prefabs, found by their hashes.
        Assert.Equal(3, Regex.Matches(o, @"\[client\] look Vault\.Fuse\(Clone\): active").Count);
        Assert.Single(Regex.Matches(o, @"\[client\] look Vault\.CompanyBond\(Clone\): active"));
        Assert.DoesNotContain("no network prefab", o);
    }

    [Fact]
    public void PlacesTheVaultWithEachRuleShown()
    {
        var o = Game.Run("land 0 1234\nlook Vault.\nlook Plug", Game.Forced + "DebugOverlay = true\n");
        // Each count in this chain is at most the one before it, and the 3 far rooms are the 3
        // CANDIDATE lines counted below.
        Assert.Contains("seed 1234 Facility on 0 Alder: roll 0.26 (vault day), 14 dead ends, 13 behind doors, 7 eligible, 3 far", o);
        foreach (var rule in new[] { "EXCLUDED start tile", "EXCLUDED fire exit", "EXCLUDED apparatus", "EXCLUDED breaker", "EXCLUDED needed vent", "min side 4.0 NO", "door NO (no DoorLock in ArchProp)" })
            Assert.Contains(rule, o);
        Assert.Equal(3, Regex.Matches(o, "=> CANDIDATE").Count);
        Assert.Contains("vault: tile 17 OfficeC4", o);
        Assert.Contains("round door 1.90 m", o);
        Assert.Contains("hid SteelDoor (deactivated)", o);
        Assert.Contains("filtered: AI nodes 18 -> 17, vents removed 0/3, loot spots 2, hazard spots skipped 1", o);
        Assert.Matches(@"junction boxes: .*different branches: branch-9 SideHall", o);
        Assert.Matches(@"puzzle: screen \S \S \S, 3 fuses spawned", o);
        // Restricts the checks to output after the "look Vault." command, so earlier placement log
        // lines cannot be counted.
        var look = Game.After(o, "look Vault.");
        Assert.Equal(3, Regex.Matches(look, @"look Vault\.Junction J-\d \w+: active").Count);
        Assert.Equal(3, Regex.Matches(look, @"look Vault\.Fuse\(Clone\): active").Count);
        Assert.Contains("look Vault.Panel: active", look);
        Assert.Contains("look Plug: active", look);
    }

    [Fact]
    public void AHatchForASmallSyncedDoor()
    {
        // Level 1 with seed 9 picks a room whose doorway holds a small SyncedDoor, which takes the
        // hatch path instead of a round door.
        var o = Game.Run("land 1 9", Game.Forced);
        Assert.Contains("vault: tile 16 ArchiveC3", o);
        Assert.Contains("(1 renderers of SyncedDoor small)", o);
        Assert.Contains(", hatch,", o);
        Assert.Contains("hid SyncedDoor small (1 children off, 2 root components off)", o);
    }

    [Fact]
    public void SaysWhenNoVaultToday()
    {
        // Without Game.Forced, the same 0.26 roll on this seed gives no vault day.
        var o = Game.Run("land 0 1234");
        Assert.Contains("roll 0.26 (no vault day)", o);
        Assert.DoesNotContain("vault: tile", o);

        // One dead end, too small and beside the start.
        var tiny = "tile Start 0 0 0 10 4 10 main 0\ntile Hall 10 0 0 10 4 4 main 1\ntile Box 10 0 4 4 4 4 branch 1\n" +
                   "door Start Hall 5 0 0 big open\ndoor Box Hall 10 0 2 small lock\nexit -2 0 0 0\n";
        var none = Game.Run("land 0 1", Game.Forced, tiny);
        // Only Box sits behind a door, and none of the dead ends passes the eligibility rules.
        Assert.Contains("2 dead ends, 1 behind doors, 0 eligible, 0 far", none);
        Assert.Contains("no room fits: no vault today", none);
    }
}
