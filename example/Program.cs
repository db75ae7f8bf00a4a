// The game's part for the Vault plugin: two peers, host and client, each in its own load
// context, running a player's commands one a line and the frames between them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Example
{
    public static class Program
    {
        const float Dt = 0.05f;

        public static int Main(string[] args) => Run(args, Console.In, Console.Out);

        /// <summary>Runs the commands of the script named last in args, else of input.</summary>
        public static int Run(string[] args, TextReader input, TextWriter output)
        {
            string layout = Path.Combine(AppContext.BaseDirectory, "layouts", "facility.txt"), data = "vault-data", script = null;
            bool menu = true, moons = true;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--layout": layout = args[++i]; break;
                    case "--data": data = args[++i]; break;
                    case "--no-menu": menu = false; break;
                    case "--no-moons": moons = false; break;
                    default:
                        if (args[i].StartsWith("--")) { output.WriteLine("unknown option " + args[i]); return 2; }
                        script = args[i];
                        break;
                }
            }
            var peers = new[] { new Remote("host"), new Remote("client") };
            var text = File.ReadAllText(layout);
            foreach (var p in peers) p.Call("Boot", p.Role, text, data, menu, moons, output);
            Carry(peers);

            var lines = script != null ? File.ReadAllLines(script) : ReadAll(input);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                output.WriteLine("> " + line);
                var peer = peers[0];
                if (line.StartsWith("client ")) { peer = peers[1]; line = line.Substring(7).Trim(); }
                else if (line.StartsWith("host ")) line = line.Substring(5).Trim();
                if (line.StartsWith("wait "))
                {
                    int frames = (int)Math.Round(float.Parse(line.Substring(5), System.Globalization.CultureInfo.InvariantCulture) / Dt);
                    for (int f = 0; f < frames; f++) Frame(peers);
                    continue;
                }
                peer.Call("Run", line);
                Carry(peers);
                Frame(peers);
            }
            return 0;
        }

        static IEnumerable<string> ReadAll(TextReader r)
        {
            for (var l = r.ReadLine(); l != null; l = r.ReadLine()) yield return l;
        }

        static void Frame(Remote[] peers)
        {
            foreach (var p in peers) { p.Call("Frame", Dt); Carry(peers); }
        }

        // Bytes from each peer to the other, until neither has anything left to send.
        static void Carry(Remote[] peers)
        {
            for (bool any = true; any;)
            {
                any = false;
                for (int i = 0; i < 2; i++)
                    foreach (var frame in (byte[][])peers[i].Call("Drain"))
                    {
                        any = true;
                        peers[1 - i].Call("Receive", frame);
                    }
            }
        }

        // A peer's own copies of the stand-ins, the plugin and this program, so each has its own
        // statics. Harmony and what it builds on come from the default context: it can't patch
        // from inside a second one.
        sealed class Remote : AssemblyLoadContext
        {
            public readonly string Role;
            readonly Type _peer;

            public Remote(string role) : base(role)
            {
                Role = role;
                _peer = LoadFromAssemblyName(new AssemblyName("Example")).GetType("Example.Peer");
            }

            protected override Assembly Load(AssemblyName name)
            {
                if (name.Name == "0Harmony" || name.Name.StartsWith("MonoMod") || name.Name.StartsWith("Mono.Cecil")) return null;
                var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }

            public object Call(string method, params object[] args)
            {
                try { return _peer.GetMethod(method).Invoke(null, args); }
                catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            }
        }
    }
}
