using HarmonyLib;
using Jotunn.Managers;

namespace IxleVik;

/// <summary>
/// The fast-travel rule: in Elden Ring mode the portal pieces are disabled in the build
/// menu and built portals don't teleport, so travel goes through Sites of Grace.
/// </summary>
/// <remarks>
/// The block is a prefix on <see cref="TeleportWorld.Teleport"/>, not only a piece hide,
/// so portals placed before the switch don't fire either.
/// </remarks>
public static class Portals
{
    private static readonly string[] Pieces = ["portal_wood", "portal_stone", "portal"];
    private static bool ready;

    /// <summary>True when Elden Ring mode is on.</summary>
    private static bool Blocked => Plugin.EldenRingMode != null && Plugin.EldenRingMode.Value;

    public static void Apply()
    {
        // Unhook first so the prefab event triggers this only once; later runs come through
        // Changed after ready is set.
        PrefabManager.OnVanillaPrefabsAvailable -= Apply;
        ready = true;

        foreach (var name in Pieces)
        {
            var piece = PrefabManager.Instance.GetPrefab(name)?.GetComponent<Piece>();
            // Assigned both ways, so turning the mode off restores the pieces; a missing prefab is
            // skipped.
            if (piece != null) piece.m_enabled = !Blocked;
        }
        // Rebuilds the local player's piece list so the menu shows the change at once; a failure
        // here doesn't stop the log line.
        try
        {
            // UpdateAvailablePiecesList is private.
            if (Player.m_localPlayer != null)
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList")
                    ?.Invoke(Player.m_localPlayer, null);
        }
        catch (System.Exception e) { RhSafe.Swallowed(e, "IxleVik\\Portals.cs", 26, "Apply"); }

        Plugin.Log.LogInfo(Blocked
            ? "Portals off (Elden Ring mode): out of the build menu, built ones don't teleport."
            : "Portals on (Elden Ring mode is off).");
    }

    /// <summary>Re-applies the rule after the mode setting changes.</summary>
    public static void Changed()
    {
        // Before the first Apply this does nothing; that run reads the current setting anyway.
        if (!ready) return;
        Apply();
    }

    /// <summary>The teleport block in Elden Ring mode: portals placed before the switch don't fire.</summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    private static class NoTeleport
    {
        private static bool Prefix(Player player)
        {
            if (!Blocked) return true;
            if (player != null && player == Player.m_localPlayer)
                player.Message(MessageHud.MessageType.Center, "Portals don't work in Elden Ring mode. Travel from a Site of Grace.");
            // Returning false skips the original Teleport for every player; only the local player
            // gets the message.
            return false;
        }
    }
}
