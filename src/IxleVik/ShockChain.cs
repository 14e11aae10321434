using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace IxleVik;

// A shock that jumps on from its first target: each step waits a moment, then strikes the nearest
// hostile character in range that the chain hasn't hit yet, drawing a bolt and dealing a share of
// that target's max health.
public static class ShockChain
{
    public static void Start(Character first, Player by)
    {
        SoulsSave.Run(Run(first, by));
    }

    private static IEnumerator Run(Character first, Player by)
    {
        // Seeded with the first target so the chain never jumps back to it; each character is
        // struck at most once.
        var hit = new HashSet<Character> { first };
        Character from = first;
        // Rounded to even, so 2.5 gives 2 jumps; zero or less gives none.
        int chains = Mathf.RoundToInt(StatusBuildup.ShockChains.Value);
        for (int i = 0; i < chains; i++)
        {
            yield return new WaitForSeconds(0.18f);
            // Ends the chain if the last target was destroyed during the wait.
            if (from == null) yield break;

            Character next = null;
            // Only characters strictly closer than the range can be picked.
            float best = StatusBuildup.ShockChainRange.Value;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || hit.Contains(c) || c == by) continue;
                // With no caster, only players and tamed characters count as hostile.
                bool hostile = by != null ? BaseAI.IsEnemy(by, c) : c.IsPlayer() || c.IsTamed();
                if (!hostile) continue;
                float dist = Vector3.Distance(c.transform.position, from.transform.position);
                if (dist < best) { best = dist; next = c; }
            }
            if (next == null) yield break;

            hit.Add(next);
            Bolt.Draw(from.GetCenterPoint(), next.GetCenterPoint());
            StatusFx.Burst(next, StatusType.Shock, true);
            StatusFx.Linger(next, StatusType.Shock, StatusBuildup.ShockLockSeconds.Value);
            // Example: 10 percent of 500 max health deals 50.
            StatusEffects.Hurt(next, by, next.GetMaxHealth() * StatusBuildup.ShockChainPercent.Value / 100f, false);
            from = next;
        }
    }
}
