/*
 * Twice a second, Update gathers the world grace spots that are neither faded nor discovered and
 * lie between 3 m and GraceGuideRange away on the ground plane, keeps the nearest three, and gives
 * each one a particle stream keyed by its site key. A stream is reused and moved while its site
 * stays wanted, and destroyed once the site drops out. Aim points each stream's drift at the
 * player. Any disabling setting, missing player or world, or exception makes Clear destroy every
 * stream.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IxleVik;

/// <summary>
///     Tiny golden motes drifting along the ground toward the nearest undiscovered sites of grace,
///     never more than three at once.
/// </summary>
public class GraceGuide : MonoBehaviour
{
    private const int MaxStreams = 3;
    /// <summary>
    /// Within this distance the stream sits on the site itself; farther sites get a stream
    /// FarStreamDistance out from the player toward them. For example, a site 200 m east puts the
    /// stream 60 m east of the player.
    /// </summary>
    private const float NearDistance = 80f;
    private const float FarStreamDistance = 60f;
    /// <summary>
    /// Keyed by WorldGraces.Key of the site position, so a site keeps one particle system across
    /// passes.
    /// </summary>
    private readonly Dictionary<string, ParticleSystem> streams = new();
    private float next;
    private Material mat;

    private void Update()
    {
        if (Time.time < next)
        {
            return;
        }

        // Throttles the whole search to one pass every 0.5 s, whatever the frame rate.
        next = Time.time + 0.5f;

        try
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !SoulsData.Ensure() || WorldGenerator.instance == null)
            {
                Clear();
                return;
            }

            if (!Plugin.EldenRingMode.Value || !Plugin.GraceSystem.Value ||
                !Plugin.WorldGracesEnabled.Value || CombatOnly.Active)
            {
                Clear();
                return;
            }

            var playerPos = p.transform.position;
            var discovered = SoulsData.DiscoveredGraces();

            // Sites of grace not yet discovered, within range.
            var candidates = new List<(string key, Vector3 pos, float d)>();
            foreach (var s in WorldGraces.Spots)
            {
                var key = WorldGraces.Key(s.Pos);
                if (SoulsData.GraceFadedSites.Contains(key))
                {
                    continue;
                }

                var found = false;
                foreach (var d in discovered)
                {
                    // A spot counts as discovered when any discovered position lies within its
                    // MatchRadius on the XZ plane; height is ignored.
                    if (new Vector2(d.x - s.Pos.x, d.z - s.Pos.z).magnitude < WorldGraces.MatchRadius(s))
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    continue;
                }

                var flat = new Vector2(s.Pos.x - playerPos.x, s.Pos.z - playerPos.z).magnitude;
                // The 3 m floor means no stream is made while the player stands on the site.
                if (flat < Plugin.GraceGuideRange.Value && flat > 3f)
                {
                    candidates.Add((key, s.Pos, flat));
                }
            }

            // Sorted nearest first, so the trim keeps the three closest.
            candidates.Sort((a, b) => a.d.CompareTo(b.d));
            if (candidates.Count > MaxStreams)
            {
                candidates.RemoveRange(MaxStreams, candidates.Count - MaxStreams);
            }

            var wanted = new HashSet<string>();
            foreach (var c in candidates)
            {
                wanted.Add(c.key);

                // Flattened so the far placement stays level; the height is set afterwards from
                // terrain.
                var toSite = new Vector3(c.pos.x - playerPos.x, 0f, c.pos.z - playerPos.z);
                Vector3 at;
                if (c.d <= NearDistance)
                {
                    at = c.pos;
                }
                else
                {
                    at = playerPos + (toSite.normalized * FarStreamDistance);
                }

                // Hover just above the ground.
                at.y = WorldGenerator.instance.GetHeight(at.x, at.z) + 1.2f;

                // This also catches a stream Unity has already destroyed. If MakeStream has no
                // material, the site gets no stream this pass and is tried again on the next one.
                if (!streams.TryGetValue(c.key, out var ps) || ps == null)
                {
                    ps = MakeStream(at);
                    if (ps == null)
                    {
                        continue;
                    }

                    streams[c.key] = ps;
                }
                else
                {
                    ps.transform.position = at;
                }

                // Re-aimed every pass, since the player moves while the stream stays put.
                Aim(ps, playerPos);
            }

            // Drop newly discovered or out-of-range streams.
            foreach (var key in new List<string>(streams.Keys))
            {
                // The loop walks a copy of the keys because entries are removed inside it.
                if (wanted.Contains(key))
                {
                    continue;
                }

                if (streams[key])
                {
                    Destroy(streams[key].gameObject);
                }

                streams.Remove(key);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Grace guidance failed: {e}");
            Clear();
        }
    }

    private void Clear()
    {
        foreach (var ps in streams.Values)
        {
            if (ps)
            {
                Destroy(ps.gameObject);
            }
        }

        streams.Clear();
    }

    private static void Aim(ParticleSystem ps, Vector3 playerPos)
    {
        var toPlayer = playerPos - ps.transform.position;
        toPlayer.y = 0f;
        // Closer than 0.1 m (0.01 squared), the direction is zero, so the motes only rise.
        var dir = toPlayer.sqrMagnitude > 0.01f ? toPlayer.normalized : Vector3.zero;

        var strength = Plugin.GraceGuideStrength.Value;
        var vel = ps.velocityOverLifetime;
        // Horizontal speed ranges over 0.8 to 1.2 times the strength. A strength of 2 along x
        // gives 1.6 to 2.4.
        vel.x = new ParticleSystem.MinMaxCurve(dir.x * strength * 0.8f, dir.x * strength * 1.2f);
        vel.z = new ParticleSystem.MinMaxCurve(dir.z * strength * 0.8f, dir.z * strength * 1.2f);
        vel.y = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
    }

    private ParticleSystem MakeStream(Vector3 at)
    {
        if (mat == null)
        {
            // A null material is not cached, so every new stream tries again.
            mat = SiteOfGrace.SparkMaterial();
        }

        if (mat == null)
        {
            return null;
        }

        var go = new GameObject("RS_GraceGuide");
        go.transform.position = at;
        // The -90° tilt about X lays the circle emitter flat on the ground plane.
        go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        var ps = go.AddComponent<ParticleSystem>();
        // The system is stopped and cleared so the settings below are in place before Play emits
        // anything.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var m = ps.main;
        m.loop = true;
        m.playOnAwake = true;
        // World space keeps emitted motes where they are when the stream is moved.
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        var lt = Plugin.GraceGuideLifetime.Value;
        // For example, a lifetime of 4 gives each mote 3 to 4 s.
        m.startLifetime = new ParticleSystem.MinMaxCurve(lt * 0.75f, lt);
        // With start speed at zero, all movement comes from velocityOverLifetime, which Aim
        // rewrites.
        m.startSpeed = 0f;
        m.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
        m.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.85f, 0.45f, 1f), new Color(1f, 0.95f, 0.7f, 1f));
        // At 18 per second, this cap is only reached when the lifetime exceeds about 27.8 s.
        m.maxParticles = 500;
        var em = ps.emission;
        em.rateOverTime = 18f;
        var sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Circle;
        sh.radius = 0.4f;

        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
        vel.y = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        // Alpha fades in over the first 10% of a mote's life, holds near 0.8 until 70%, then fades
        // to zero.
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = mat;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        var flare = SoulsFx.Flare();
        if (flare != null)
        {
            // When a flare material exists, it replaces the spark material.
            r.sharedMaterial = flare;
            // Give the stream the same twinkle as the grace itself.
            SoulsFx.Twinkle(ps, 2.2f);
        }

        ps.Play();
        return ps;
    }
}
