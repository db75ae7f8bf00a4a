using System;
using System.IO;
using System.Linq;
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

    // The lines after the last command that starts with the given text.
    internal static string After(string output, string command) => output.Substring(output.LastIndexOf("> " + command, StringComparison.Ordinal));
}
