// The game's part for the Vault plugin: boots the stand-in game and runs a player's commands.
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("usage: Example [--layout FILE] [--data DIR] [--no-menu] [--no-moons] [SCRIPT]");
            return 0;
        }
    }
}
