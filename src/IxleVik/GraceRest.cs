using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxleVik;

/// <summary>The shared grace rest: the player sits beside the site and the camera cranes around to
///     look at them. Used by the Sites of Grace.</summary>
public static class GraceRest
{
    /// <summary>How the solid ground under a candidate seat is found: terrain, static pieces, world props.</summary>
    private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");

    /// <summary>
    /// Looked up by name and may be null. StopEmote invokes it with ?. and swallows failures.
    /// </summary>
    private static readonly MethodInfo StopEmoteMethod = AccessTools.Method(typeof(Player), "StopEmote");
    private static SiteOfGrace grace;
    private static float time;
    private static bool leaving;

    // Camera track: set camera → crane to the look-at point during the rest → back to vanilla on leave.
    private static Vector3 camPos;
    private static Vector3 lookAt;
    private static Vector3 startPos;
    private static Quaternion startRot;
    private const float PanIn = 1.4f;
    private const float PanOut = 0.8f;
    private static float sitCheckDelay;
    private static bool sitting;
    public static bool Active { get; private set; }
    public static SiteOfGrace Current => Active ? grace : null;

    public static void Begin(SiteOfGrace site, Player p)
    {
        // Resting is when progress is saved, whatever the timer says.
        SoulsSave.Soon(2f);
        grace = site;

        // The seat is on the side of the site the player already stands on.
        var pSitePos = site.transform.position;
        var seatSide = site.transform.right;
        // A player exactly on the site's plane gets the right side.
        var toSide = Vector3.Dot(p.transform.position - pSitePos, seatSide) >= 0f
            ? seatSide : -seatSide;
        var sitPos = pSitePos + (toSide * Plugin.SitDistance.Value);

        // Settle the point onto ground wherever the site has any.
        if (Physics.Raycast(sitPos + (Vector3.up * 2f), Vector3.down, out var ground, 5f, GroundMask))
        {
            sitPos.y = ground.point.y;
        }
        else
        {
            // Nothing under it: keep the old height rather than leaving the player mid-air.
            sitPos.y = p.transform.position.y;
        }

        p.transform.position = sitPos;

        // Face the site at the new seat, in both rotation representations.
        var toSite = pSitePos - sitPos;
        toSite.y = 0f;
        if (toSite.sqrMagnitude > 0.01f)
        {
            p.transform.rotation = Quaternion.LookRotation(toSite);
            p.SetLookDir(toSite.normalized, 0f);
        }

        var emoted = p.StartEmote("sit", false);
        Plugin.Log.LogInfo(
            $"Grace rest: seat {sitPos}, sit started: {emoted}, moved {Vector3.Distance(sitPos, pSitePos):0.0} m from grace");

        var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        // With no camera, the pan starts from the seat.
        startPos = cam ? cam.position : sitPos;
        startRot = cam ? cam.rotation : Quaternion.identity;
        var focus = ((sitPos + pSitePos) * 0.5f) + (Vector3.up * 0.9f);
        var playerToSite = pSitePos - sitPos;
        playerToSite.y = 0f;
        playerToSite.Normalize();
        // Keep the side the camera is already on so it does not swing around the wrong way.
        var side = Vector3.Cross(Vector3.up, playerToSite);
        if (cam && Vector3.Dot(side, startPos - focus) < 0f)
        {
            side = -side;
        }

        camPos = focus + (side * Plugin.CameraDistance.Value) + (Vector3.up * Plugin.CameraHeight.Value);
        var camToPlayer = focus - camPos;
        camToPlayer.y = 0f;
        camToPlayer.Normalize();
        var look = Vector3.Cross(Vector3.up, camToPlayer);
        // The look point sits 38 percent of the camera distance to the side of the focus. Example:
        // a distance of 4 gives 1.52 m.
        lookAt = focus + (look * Plugin.CameraDistance.Value * 0.38f);
        time = 0f;
        leaving = false;
        Active = true;

        // Give the sit a moment to register before checking whether the player stood up.
        sitCheckDelay = 0.5f;
        // If the sit did not start, standing up is never detected. Then only death, a vanished
        // site or End ends the rest.
        sitting = emoted;
    }

    public static void End()
    {
        // A second call during the pan back does nothing, so the pan is not restarted.
        if (!Active || leaving)
        {
            return;
        }

        leaving = true;
        // Reset so PanOut is measured from the moment of leaving.
        time = 0f;
        var p = Player.m_localPlayer;
        if (p != null && EmoteOf(p) == "sit")
        {
            StopEmote(p);
        }
    }

    /// <summary>Called every frame while Active; drives the camera track and ends on death.</summary>
    public static void Tick(Player p)
    {
        if (!Active)
        {
            return;
        }

        time += Time.deltaTime;
        if (leaving)
        {
            // The camera pans back; the rest is over once the pan is done.
            if (time >= PanOut)
            {
                // Active stays true through the pan back so CameraPatch keeps easing the camera.
                Active = false;
            }

            return;
        }

        // Standing up on your own ends the rest too.
        sitCheckDelay -= Time.deltaTime;
        // The emote may not read "sit" right after StartEmote, so the check waits for
        // sitCheckDelay.
        var stoodUp = sitting && sitCheckDelay <= 0f && EmoteOf(p) != "sit";
        if (p.IsDead() || grace == null || stoodUp)
        {
            Plugin.Log.LogInfo(
                $"Grace rest ended: dead {p.IsDead()}, grace gone {grace == null}, emote \"{EmoteOf(p)}\"");

            // The curtain and the sit end together.
            LevelScreen.Close();
            End();
        }
    }

    /// <summary>Moves the camera during a rest along the pan toward the seated view.</summary>
    [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
    internal static class CameraPatch
    {
        private static void Postfix(ref Vector3 pos, ref Quaternion rot)
        {
            if (!Active)
            {
                return;
            }

            var look = Quaternion.LookRotation(lookAt - camPos);
            // On leaving, t runs from 1 to 0 toward this frame's vanilla position, so the camera
            // settles onto the normal view.
            var t = leaving ? 1f - Smooth(time / PanOut) : Smooth(time / PanIn);

            // Pan from where the camera was (or going back to) toward the seated view.
            var from = leaving ? pos : startPos;
            var fromRot = leaving ? rot : startRot;
            pos = Vector3.Lerp(from, camPos, t);
            rot = Quaternion.Slerp(fromRot, look, t);
        }

        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep: 0.25 gives 0.15625 and 0.5 gives 0.5, easing both ends of the pan.
            return t * t * (3f - (2f * t));
        }
    }

    private static string EmoteOf(Player p)
    {
        var nview = p.GetComponent<ZNetView>();
        var zdo = nview != null ? nview.GetZDO() : null;
        // Read from the networked object. It is empty when the player has no net view or object.
        return zdo != null ? zdo.GetString(ZDOVars.s_emote, string.Empty) : string.Empty;
    }

    private static void StopEmote(Player p)
    {
        try
        {
            StopEmoteMethod?.Invoke(p, null);
        }
        catch (System.Exception e)
        {
            RhSafe.Swallowed(e);
        }
    }
}
