/*
 * Passes the first argument to StatusBuildup.SetAffinity for the local player and prints the
 * returned text; with no arguments it prints the usage line instead.
 */
using Jotunn.Entities;

namespace IxleVik;

/// <summary>The console command for weapon affinities: <c>rs_affinity Blood</c> etc.</summary>
public class AffinityCommand : ConsoleCommand
{
    public override string Name => "rs_affinity";

    public override string Help => "Set the equipped weapon's affinity: Blood, Cold, Poison, Rot or None";

    public override void Run(string[] args)
    {
        var msg = args.Length == 0
            ? "Usage: rs_affinity Blood|Cold|Poison|Rot|None"
            : StatusBuildup.SetAffinity(Player.m_localPlayer, args[0]);
        // Nothing is printed when no console instance exists.
        Console.instance?.Print(msg);
    }
}
