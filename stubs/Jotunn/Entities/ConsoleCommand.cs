// Stand-in for Jotunn.Entities.ConsoleCommand: a mod's command for the game's console.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    /// <summary>A console command: its name as typed, its help line, and what it does with the words after it.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        /// <summary>True when the command needs the game's cheats (devcommands) on.</summary>
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
        /// <summary>Words the console offers to complete the command's arguments.</summary>
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}
