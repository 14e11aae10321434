using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace IxleVik
{
    /// <summary>
    /// Timed status effect that scales a creature's movement speed.
    /// </summary>
    public class Slow : StatusEffect
    {
        public float Factor = 0.7f;

        /// <summary>Slow a creature by <paramref name="factor"/> for
        /// <paramref name="seconds"/>.</summary>
        public static void Apply(Character c, float factor, float seconds,
            string name = "Rooted")
        {
            // A creature without a status-effect manager cannot carry the slow, so the call does
            // nothing.
            if (c == null || c.GetSEMan() == null) return;
            var s = ScriptableObject.CreateInstance<Slow>();
            s.name = "RS_Slow";
            s.m_name = name;
            s.m_ttl = seconds;
            s.Factor = factor;
            c.GetSEMan().AddStatusEffect(s, true);
        }

        public override void ModifySpeed(float baseSpeed, ref float speed,
            Character character, Vector3 dir)
        {
            // The multiplier applies to whatever speed reaches it, so 0.7 turns a speed of 10 into
            // 7.
            speed *= Factor;
        }
    }

    /// <summary>
    /// Lengthens a creature's stagger by freezing it for extra time on the
    /// next tick, on top of whatever pause its animation already has.
    /// </summary>
    public static class StaggerHold
    {
        private static readonly AccessTools.FieldRef<Character, CharacterAnimEvent>
            AnimEvent = RhSafe.FieldRef<Character, CharacterAnimEvent>("m_animEvent", "IxleVik\\TalismanEffects.cs", 626);
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, float>
            Pause = RhSafe.FieldRef<CharacterAnimEvent, float>("m_pauseTimer", "IxleVik\\TalismanEffects.cs", 627);

        private static readonly Dictionary<Character, float> pending = new Dictionary<Character, float>();

        public static void Extend(Character c, float seconds)
        {
            if (c == null) return;
            // The total hold granted to one creature is capped at 1.2s within
            // a rolling 3s window.
            int id = c.GetInstanceID();
            float t = Time.time;
            float banked = 0f;
            System.ValueTuple<float, float> prev;
            // A grant 3s or more after the last one starts again from zero. Each grant restamps
            // the time, so steady hits keep the window open.
            if (given.TryGetValue(id, out prev) && t - prev.Item1 < 3f) banked = prev.Item2;
            // For example, 0.9s already banked and 0.5s asked gives 0.3s, bringing the total to
            // 1.2s.
            seconds = Mathf.Min(seconds, 1.2f - banked);
            // Once the cap is spent, nothing is queued for the creature.
            if (seconds <= 0f) return;
            given[id] = new System.ValueTuple<float, float>(t, banked + seconds);
            // Clearing resets every creature's banked total, so each can be granted a full 1.2s
            // again.
            if (given.Count > 100) given.Clear();       // keep the table from growing unbounded
            // A missing key yields 0, so several grants before the next tick add up.
            pending.TryGetValue(c, out float cur);
            pending[c] = cur + seconds;
        }

        // Applies the pending holds: each living creature is frozen for its
        // current animation pause plus the extra time it is owed.
        public static void Tick()
        {
            if (pending.Count == 0) return;
            foreach (var kv in pending)
            {
                Character c = kv.Key;
                if (c == null || c.IsDead()) continue;
                CharacterAnimEvent ae = AnimEvent(c);
                // A negative pause counts as zero, so it never shortens the hold.
                float banked = ae != null ? Mathf.Max(0f, Pause(ae)) : 0f;
                c.FreezeFrame(banked + kv.Value);
            }
            // Cleared after the loop because a dictionary cannot change while it is enumerated.
            // Dead or destroyed creatures are dropped here too.
            pending.Clear();
        }

        // Per creature: time of the last grant and the seconds granted since.
        private static readonly Dictionary<int, System.ValueTuple<float, float>> given
            = new Dictionary<int, System.ValueTuple<float, float>>();
    }
}
