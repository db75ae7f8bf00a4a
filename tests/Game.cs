using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vault.Tests;

// Runs the example, host and client, on a script and gives back what it printed.
internal static class Game
{
    internal static string Run(string script, string config = null, string layout = null, string data = null, params string[] options)
    {
        data ??= Directory.CreateTempSubdirectory("vault-test").FullName;
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(data, "config"));
            File.WriteAllText(Path.Combine(data, "config", "zenlebex.lethalcompany.vault.cfg"), config);
        }
        var args = options.Concat(new[] { "--data", data }).ToList();
        if (layout != null)
        {
            var file = Path.Combine(data, "layout.txt");
            File.WriteAllText(file, layout);
            args.AddRange(new[] { "--layout", file });
        }
        var output = new StringWriter();
        Assert.Equal(0, Example.Program.Run(args.ToArray(), new StringReader(script), output));
        return output.ToString();
    }

    internal const string Forced = "[Testing]\nForceVault = true\n";

    // Seed 1234 on moon 0: the screen is ^ ^ ^ and every dial starts on ~, two turns away.
    internal static string Box(int n, string who = "") =>
        $"{who}goto item Fuse 0\n{who}grab\n{who}goto box {n}\n{who}use holder {n}\n{who}use dial {n}\nwait 5.1\n{who}use dial {n}\n";

    internal static readonly string AllLit = "land 0 1234\n" + Box(3) + Box(2) + Box(1) + "wait 10.5\n";

    // A vault set up on a host in this test's own process, with one player and three boxes 20 m
    // apart along x; what it logs goes to log.
    internal static PlayerControllerB HostVault(string player, byte[] symbols, StringWriter log)
    {
        Engine.Output = log;
        Plugin.Log = new ManualLogSource("Vault Puzzles");
        if (NetworkManager.Singleton == null) new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        var p = new GameObject(player).AddComponent<PlayerControllerB>();
        p.playerUsername = player;
        new GameObject("StartOfRound").AddComponent<StartOfRound>().allPlayerScripts = new[] { p };
        Puzzle.Reset();
        var r = new Result { Chosen = new Candidate { TileIndex = 2 }, Fit = new DoorFit { Root = new GameObject("door") }, Symbols = symbols };
        for (int i = 0; i < 3; i++) r.Boxes.Add(new Spot { Pos = new Vector3(20 * (i + 1), 1.3f, 0), Normal = Vector3.forward });
        Puzzle.HostSetup(r);
        return p;
    }

    // The lines after the last command that starts with the given text.
    internal static string After(string output, string command) => output.Substring(output.LastIndexOf("> " + command, StringComparison.Ordinal));
}
