/*
 * A cheat-only console command over the world's planned grace spots. Discover and nearby mark
 * undiscovered spots within a radius as discovered through SoulsData, forget clears them, and
 * anything else prints counts. It runs only when there is a local player, a console and cheats are
 * enabled.
 */
using Jotunn.Entities;
using UnityEngine;

namespace IxleVik;

/// <summary>
/// Wilderness Sites of Grace control. Needs devcommands. Without an argument shows
/// counts, <c>discover</c> reveals every planned spot, <c>forget</c> resets this
/// world's discoveries, and <c>nearby [radius]</c> reveals only the ones around you
/// (default 500 m).
/// </summary>
/// <example>
/// <code>rs_graces nearby
/// rs_graces nearby 300
/// rs_graces list
/// rs_graces discover
/// rs_graces forget</code>
/// </example>
public class GracesCommand : ConsoleCommand
{
    public override string Name => "rs_graces";

    public override string Help =>
        "Sites of Grace (devcommands): discover = all, nearby [m] = within range (default 500), forget = reset, list = counts";

    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        var player = Player.m_localPlayer;
        if (player == null || Console.instance == null) return;
        if (!Console.instance.IsCheatsEnabled())
        {
            Console.instance.Print("Enable devcommands first.");
            return;
        }

        // The word is lowercased, so matching ignores case; no argument or any unrecognised word
        // falls through to the counts printout.
        var command = args.Length > 0 ? args[0].ToLowerInvariant() : "list";
        var spots = WorldGraces.Spots;
        var generator = WorldGenerator.instance;

        if (command is "discover" or "nearby")
        {
            // For nearby, a missing or unparseable second argument gives 500 ("nearby abc" gives
            // 500). Discover uses float.MaxValue, so every spot passes.
            float radius = command == "nearby" && args.Length > 1 && float.TryParse(args[1], out var r)
                ? r
                : command == "nearby"
                    ? 500f
                    : float.MaxValue;
            Vector2 here = new(player.transform.position.x, player.transform.position.z);
            int found = 0;
            foreach (var spot in spots)
            {
                Vector2 at = new(spot.Pos.x, spot.Pos.z);
                // Distance is horizontal only (XZ), so height differences don't count.
                if (Vector2.Distance(at, here) > radius) continue;
                // Discovery is keyed by terrain height at the spot, or by the player's height when
                // no generator exists; the stored Y is ignored.
                Vector3 where = new(spot.Pos.x, generator != null
                        ? generator.GetHeight(spot.Pos.x, spot.Pos.z)
                        : player.transform.position.y,
                    spot.Pos.z);
                // Only new discoveries are counted, so repeating the command reports 0.
                if (!SoulsData.GraceDiscovered(where))
                {
                    SoulsData.DiscoverGrace(where);
                    found++;
                }
            }
            Console.instance.Print($"Discovered {found} Site{(found == 1 ? "" : "s")} of Grace.");
            return;
        }

        if (command == "forget")
        {
            SoulsData.ForgetGraces();
            Console.instance.Print("Forgot every discovered grace in this world.");
            return;
        }

        Console.instance.Print(
            $"{spots.Count} world graces planned, {SoulsData.DiscoveredGraces().Count} discovered, {BuiltGraceLimit.Count()} built.");
    }
}
