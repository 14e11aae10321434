// The host's part, a console program standing in for BepInEx and the game: it loads and runs the plug-in.
// Usage: Host [run folder] (default ./run). Each line typed is a console command, "wait <seconds>", "press <KeyCode>",
// "hold <KeyCode> <seconds>", "mouse <x> <y>" or "click <label> [n]"; what the game shows is printed; the end of the input quits.
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Game.Boot(args.Length > 0 ? args[0] : "run");
            bool typed = !System.Console.IsInputRedirected;
            while (!HostLoop.QuitRequested)
            {
                if (typed) System.Console.Write("> ");
                string line = System.Console.ReadLine();
                if (line == null) break;
                Game.Run(line);
            }
            return 0;
        }
    }
}
