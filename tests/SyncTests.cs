using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Vault.Tests;

public class SyncTests
{
    [Fact]
    public void TheClientBuildsTheSameVaultAndPlaysItThroughTheHost()
    {
        var o = Game.Run("land 0 1234\nwait 1\nlook Vault.Junction\nclient look Vault.Junction\nclient look Vault.CompanyBond\n" +
                         Game.Box(3, "client ") + "client goto item Fuse 0\nclient grab\nclient goto 0 0 0\nclient use holder 2\nwait 0.2\nclient look Vault.Fuse\n" +
                         "client goto panel\nclient scan\nclient terminal vault\nterminal vault\nclient look Vault.Junction J-3", Game.Forced);
        Assert.Contains("[client] [Info   : Vault Puzzles] client: vault built in tile 17 OfficeC4", o);
        var boxes = Regex.Matches(o, @"\[host\] look (Vault\.Junction J-\d \w+: active at \S+ \S+ \S+)");
        Assert.Equal(3, boxes.Count);
        foreach (Match m in boxes)
            Assert.Contains("[client] look " + m.Groups[1].Value, o);
        Assert.Matches(@"\[client\]   scan: Company Bond: Value: \$\d+", o);
        Assert.Contains("[host] [Info   : Vault Puzzles] Ben put a fuse in J-3 BLUE", o);
        Assert.Contains("[host] [Info   : Vault Puzzles] Ben turned J-3 BLUE to ^: locked", o);
        Assert.Contains("[client] sound: VaultClunk at (22.00, 1.30, 2.80), volume 1.00", o);
        // Checked against where the host last saw Ben, and his fuse comes back to him.
        Assert.Contains("Insert on J-2 GREEN from Ben: too far (47.1 m), fuse given back once it's put away", o);
        Assert.Contains("[client] look Vault.Fuse(Clone): active at (0.00, 0.06, 0.40)", o);
        Assert.Contains("[host] [Info   : Vault Puzzles] Ben scanned the vault panel", o);
        var client = Regex.Matches(o, @"\[client\] terminal: (.*)");
        var host = Regex.Matches(o, @"\[host\] terminal: (.*)");
        Assert.Equal(5, client.Count);
        for (int i = 0; i < 5; i++) Assert.Equal(host[i].Groups[1].Value, client[i].Groups[1].Value);
        Assert.Contains("[client]   HolderTrigger: J-3 BLUE Pull the fuse : [E]", o);
    }

    // The host may hear of a fuse's despawn before or after the act that handed it in.
    [Fact]
    public void DespawnsCountInEitherOrder()
    {
        var log = new System.IO.StringWriter();
        var ben = Game.HostVault("Ben", new byte[3], log);
        ben.transform.position = ben.serverPlayerPosition = new Vector3(20, 0, 1);

        // The despawn first: the act that follows finds it.
        Puzzle.NoteDespawn(0, 9);
        Puzzle.HostAct(0, Act.Insert, 0, 9);
        Assert.Contains("Ben put a fuse in J-1 RED", log.ToString());
        // The act from too far first, with the fuse still out: given back once its despawn comes.
        var fuse = new GameObject("fuse").AddComponent<NetworkObject>();
        fuse.SpawnAsSceneObject(10, 1);
        var held = fuse.gameObject.AddComponent<PhysicsProp>();
        held.itemProperties = Registry.FuseItem ?? ScriptableObject.CreateInstance<Item>();
        held.playerHeldBy = ben;
        typeof(Registry).GetProperty("FuseItem").SetValue(null, held.itemProperties);
        Puzzle.HostAct(0, Act.Insert, 2, 10);
        Assert.Contains("Insert on J-3 BLUE from Ben: too far (40.0 m), fuse given back once it's put away", log.ToString());
        // Too far with the despawn already in: given back at once.
        Puzzle.NoteDespawn(0, 11);
        Puzzle.HostAct(0, Act.Insert, 2, 11);
        Assert.Contains("Insert on J-3 BLUE from Ben: too far (40.0 m), fuse given back\n", log.ToString().Replace("\r", ""));
    }
}
