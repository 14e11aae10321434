/*
 * Builds a randomised boss fighting style. Roll picks one of the five preset rows in Kinds at
 * random and returns a new instance built from it, so the shared presets are never handed out or
 * changed. Every weight is jittered to 80–120% and clamped to 0..1. ComboMax shifts by -1, 0 or
 * +1, and Reaction is scaled to 90–115%.
 */
using System;
using UnityEngine;

namespace IxleVik
{
    // A boss fighting style: how aggressive it is, how long its combos run and how much it
    // favours each kind of move. Each roll picks one of the shipped kinds and jitters it, so no
    // two fights are identical.
    public class FightStyle
    {
        public string Name;
        public float Aggression;
        /// <summary>
        /// After Roll this is at least 1, even if a preset's value is lowered by the jitter.
        /// </summary>
        public int ComboMax;
        public float ChargeLove;
        public float JumpLove;
        public float RollAttackLove;
        public float RunningLove;
        public float GuardLove;
        public float BackstepLove;
        public float Awareness;
        public float Reaction;

        public static FightStyle Roll()
        {
            // Clamp01 caps the jitter, e.g. Berserker Aggression 0.95 × 1.2 = 1.14 becomes 1, so
            // high presets land near the top more often.
            float J(float v) => Mathf.Clamp01(v * UnityEngine.Random.Range(0.8f, 1.2f));
            // The integer Random.Range excludes its upper bound, so each index of Kinds is equally
            // likely.
            FightStyle k = Kinds[UnityEngine.Random.Range(0, Kinds.Length)];
            // Range(-1, 2) yields -1, 0 or 1, so Duelist's ComboMax of 2 becomes 1, 2 or 3.
            return new FightStyle
            {
                Name = k.Name,
                Aggression = J(k.Aggression),
                ComboMax = Mathf.Max(1, k.ComboMax + UnityEngine.Random.Range(-1, 2)),
                ChargeLove = J(k.ChargeLove),
                JumpLove = J(k.JumpLove),
                RollAttackLove = J(k.RollAttackLove),
                RunningLove = J(k.RunningLove),
                GuardLove = J(k.GuardLove),
                BackstepLove = J(k.BackstepLove),
                Awareness = J(k.Awareness),
                // Reaction is a delay, not a weight, so it is not clamped.
                Reaction = k.Reaction * UnityEngine.Random.Range(0.9f, 1.15f),
            };
        }

        /// <summary>
        /// The love weights in a row need not sum to 1; Berserker's six total 1.15.
        /// </summary>
        private static readonly FightStyle[] Kinds =
        {
            new FightStyle { Name = "Berserker", Aggression = 0.95f, ComboMax = 4, ChargeLove = 0.15f, JumpLove = 0.3f, RollAttackLove = 0.2f, RunningLove = 0.35f, GuardLove = 0.05f, BackstepLove = 0.1f, Awareness = 0.35f, Reaction = 0.32f },
            new FightStyle { Name = "Duelist", Aggression = 0.6f, ComboMax = 2, ChargeLove = 0.1f, JumpLove = 0.1f, RollAttackLove = 0.45f, RunningLove = 0.1f, GuardLove = 0.2f, BackstepLove = 0.35f, Awareness = 0.75f, Reaction = 0.24f },
            new FightStyle { Name = "Bruiser", Aggression = 0.7f, ComboMax = 2, ChargeLove = 0.55f, JumpLove = 0.35f, RollAttackLove = 0.05f, RunningLove = 0.2f, GuardLove = 0.25f, BackstepLove = 0.05f, Awareness = 0.4f, Reaction = 0.3f },
            new FightStyle { Name = "Warden", Aggression = 0.4f, ComboMax = 2, ChargeLove = 0.25f, JumpLove = 0.05f, RollAttackLove = 0.1f, RunningLove = 0.05f, GuardLove = 0.7f, BackstepLove = 0.2f, Awareness = 0.7f, Reaction = 0.27f },
            new FightStyle { Name = "Skirmisher", Aggression = 0.55f, ComboMax = 3, ChargeLove = 0.1f, JumpLove = 0.25f, RollAttackLove = 0.35f, RunningLove = 0.45f, GuardLove = 0.05f, BackstepLove = 0.4f, Awareness = 0.65f, Reaction = 0.26f },
        };
    }
}
