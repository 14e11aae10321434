/*
 * Status effect that raises movement speed, carry weight or health regeneration by five percent
 * per Count, with the stat picked by Kind.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using RuneheimCore;
using System.Linq;
using UnityEngine;

namespace IxleVik
{
    public class SE_KeepsakeKettle : StatusEffect
    {
        public string Kind = "";
        public int Count = 1;

        /// <summary>
        /// Count below 1 counts as 1, so Count 0 gives 0.05 and Count 3 gives 0.15, shown as
        /// "+15%".
        /// </summary>
        private float Amount => 0.05f * Mathf.Max(1, Count);

        public override string GetIconText() => string.Format("+{0}%", Mathf.RoundToInt(Amount * 100f));

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            if (Kind == "speed") speed += baseSpeed * Amount;
        }

        public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
        {
            if (Kind == "carry") limit += baseLimit * Amount;
        }

        public override void ModifyHealthRegen(ref float regenMultiplier)
        {
            // Adds to a multiplier, not a base-scaled value.
            if (Kind == "regen") regenMultiplier += Amount;
        }
    }
}
