/*
 * Developer test routines for combat that are run one at a time by hand and report their results
 * through the plugin log. Most routines spawn Greydwarf or Skeleton prefabs in front of or behind
 * the local player and force their health to a known value. They then build HitData by hand, apply
 * it with Character.Damage, and log the health lost, stagger state, sleep state or status marks.
 * Several static fields carry state from one call to the next. SealPrep stores the starting health
 * that SealReport logs, Prepare picks the target that the hit routines use, NewStatusTest keeps
 * the sleeper for HitSleeper, and each *Start routine fills the pair that KillA and Check read.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Combat math tool for testing Elden damage on enemies:
    ///   Prepare        — takes the nearest Greydwarf as the test target
    ///   PlainHit       — one physical slash hit and the damage it deals
    ///   StaggerThenHit — stagger the target now
    ///   HitTwice       — two slashes on the staggered target
    ///   Backstab       — one physical slash hit from behind the target
    /// </summary>
    public static class DevCombat
    {
        /// <summary>
        /// Health of the Greydwarf spawned by SealPrep, kept so that SealReport can log a before
        /// and after value. It stays 0 if the spawned object has no Character component.
        /// </summary>
        static float sealHpBefore;
        /// <summary>
        /// The seal test is a real cast with a real cross: prep equips a wooden cross, gives you
        /// Eitr, puts a Greydwarf in front with a known health; cast starts the cast; report shows
        /// how much of its health it kept and its holy buildup after the cast.
        /// </summary>
        public static void SealPrep()
        {
            // Needs a loaded local player, since every step below dereferences it.
            Player p = Player.m_localPlayer;
            p.GetInventory().AddItem(ZNetScene.instance.GetPrefab("RS_WoodenCross"), 1);
            // Find returns the first inventory item whose drop prefab is named RS_WoodenCross, so
            // a cross already carried can be picked instead of the one just added.
            ItemDrop.ItemData cross = p.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "RS_WoodenCross");
            if (cross != null)
            {
                // The second argument is passed as true; the cast only works with the cross as the
                // current weapon.
                p.EquipItem(cross, true);
            }
            // Fills eitr so the cast is not refused for lack of it.
            p.AddEitr(999);
            GameObject prefab = ZNetScene.instance.GetPrefab("Greydwarf");
            // Spawns 2.5 m ahead and 0.3 m up, turned to face the player, so it is within reach of
            // a cast aimed forward.
            Vector3 pos = p.transform.position + p.transform.forward * 2.5f + Vector3.up * 0.3f;
            Character c = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward)).GetComponent<Character>();
            sealHpBefore = c != null ? c.GetHealth() : 0;
            Plugin.Log.LogInfo("[seal] equipped=" + (cross != null) + ", weapon=" + p.GetCurrentWeapon()?.m_shared.m_name
                + ", eitr=" + p.GetEitr().ToString("0") + ", greydwarf hp=" + sealHpBefore.ToString("0"));
        }
        /// <summary>
        /// Starts the cast at the nearest Greydwarf; run SealPrep first so that a cross is equipped
        /// and eitr is full.
        /// </summary>
        public static void SealCast()
        {
            Player p = Player.m_localPlayer;
            // Face turns the player before the attack starts, so the attack goes toward the
            // Greydwarf.
            Face();
            // Starts the equipped weapon's primary attack, since the second argument is false; the
            // logged flag records whether the game accepted it.
            bool started = p.StartAttack(null, false);
            Plugin.Log.LogInfo("[seal] cast started=" + started + ", eitr=" + p.GetEitr().ToString("0"));
        }
        public static void SealReport()
        {
            // Nearest may find a different Greydwarf than the one SealPrep spawned if another is
            // closer; health logs as -1 and buildup as 0 when none is found.
            Character t = Nearest();
            Player p = Player.m_localPlayer;
            // The holy value is element 6 of the target's StatusBuildup meter; if the target has
            // no meter, 0 is logged.
            Plugin.Log.LogInfo("[seal] greydwarf hp " + sealHpBefore.ToString("0") + " -> " + (t != null ? t.GetHealth() : -1f).ToString("0")
                + ", staggering=" + (t != null && t.IsStaggering()) + ", eitr=" + p.GetEitr().ToString("0")
                + ", holy buildup=" + (t != null && StatusBuildup.Meters.TryGetValue(t, out StatusBuildup.Meter mm) ? mm.Value[6] : 0f).ToString("0.0"));
        }

        /// <summary>
        /// Turns the player to the nearest Greydwarf on the horizontal plane and does nothing if
        /// none exists.
        /// </summary>
        public static void Face()
        {
            Player p = Player.m_localPlayer;
            Character t = Nearest();
            if (t == null)
            {
                return;
            }

            Vector3 dir = t.transform.position - p.transform.position;
            // Zeroing the height keeps the rotation upright, so a target on a slope does not tilt
            // the player.
            dir.y = 0;
            // The private look yaw is written through a field reference as well as the transform
            // rotation. This keeps the character's stored look direction in step with its body, so
            // the turn holds.
            RhSafe.FieldRef<Character, Quaternion>("m_lookYaw", "IxleVik\\DevCombat.cs", 54)(p) = Quaternion.LookRotation(dir);
            p.transform.rotation = Quaternion.LookRotation(dir);
        }

        public static void Lock()
        {
            // LockOn.Pick chooses the target; the log shows its name, or "nothing" when Pick
            // returns null.
            LockOn.Target = LockOn.Pick(Player.m_localPlayer, null, 0);
            Plugin.Log.LogInfo("[combat] locked on: " + (LockOn.Target != null ? LockOn.Target.m_name : "nothing"));
        }

        /// <summary>
        /// Returns the closest living enemy whose name is $enemy_greydwarf, or null if there is
        /// none.
        /// </summary>
        static Character Nearest()
        {
            Player p = Player.m_localPlayer;
            Character near = null;
            // Only Greydwarfs closer than 99 m can be chosen. The comparison is strict, so of two
            // at equal distance the first one listed wins.
            float best = 99f;
            foreach (Character c in Character.GetAllCharacters())
            {
                // The player is skipped, and so are dead characters and anything BaseAI does not
                // count as an enemy of the player.
                if (c != p && !c.IsDead() && BaseAI.IsEnemy(p, c) && c.m_name == "$enemy_greydwarf")
                {
                    float d = Vector3.Distance(c.transform.position, p.transform.position);
                    if (d < best)
                    {
                        best = d;
                        near = c;
                    }
                }
            }

            return near;
        }

        public static void Spawn()
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance.GetPrefab("Greydwarf");
            // 5 m ahead and 0.5 m up, rotated to face the player.
            Vector3 pos = p.transform.position + p.transform.forward * 5f + Vector3.up * 0.5f;
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward));
            Plugin.Log.LogInfo("[combat] spawned a Greydwarf in front");
        }

        public static void Report()
        {
            Player p = Player.m_localPlayer;
            // Logs equip load as weight over the maximum for the current effective stats, with the
            // percentage and weight class, then defense and body armor.
            Plugin.Log.LogInfo("[combat] equip load " + EquipLoad.Weight(p).ToString("0.0") + "/" + EquipLoad.Max(SoulsData.EffStats).ToString("0.0")
                + " = " + (EquipLoad.Ratio(p) * 100f).ToString("0") + "% " + EquipLoad.Class(p)
                + "; defense " + EldenDamage.Defense().ToString("0.0") + "; armor " + (p.GetBodyArmor()).ToString("0"));
            // Compares the Elden formula with the vanilla armor formula for five sample physical
            // hits at the player's current armor.
            float vanillaArmor = p.GetBodyArmor();
            foreach (float dmg in new[] { 5f, 15f, 40f, 80f, 150f })
            {
                // The raw damage is scaled by the defense curve for that damage, then reduced by
                // the fraction that the armor's physical negation removes.
                float ours = dmg * EldenDamage.Curve(dmg, EldenDamage.Defense()) * (1f - EldenDamage.PhysicalNegation(vanillaArmor));
                // The vanilla rule subtracts armor while it is under half the damage, and above
                // that uses damage²/(4·armor). For example, with armor 30 a hit of 80 gives 80−30
                // = 50, but a hit of 40 gives 1600/120 ≈ 13.3. With no armor the damage passes
                // through whole.
                float vanilla = vanillaArmor <= 0f ? dmg : vanillaArmor < dmg / 2f ? dmg - vanillaArmor : dmg * dmg / (vanillaArmor * 4f);
                Plugin.Log.LogInfo("[combat]   physical hit " + dmg + ": Elden " + ours.ToString("0.0") + " (vanilla " + vanilla.ToString("0.0") + ")");
            }
        }

        /// <summary>
        /// Applies one slash hit from the local player as a Swords hit and returns how much health
        /// the target lost. The result is 0 if the hit was fully absorbed.
        /// </summary>
        static float Hit(Character c, float slash, bool fromBehind)
        {
            Player p = Player.m_localPlayer;
            // A backstab turns the target to face away from the player; otherwise it turns to face
            // the player, so each hit's angle is known.
            if (fromBehind)
            {
                c.transform.rotation = Quaternion.LookRotation(c.transform.position - p.transform.position);
            }
            else
            {
                c.transform.rotation = Quaternion.LookRotation(p.transform.position - c.transform.position);
            }

            float before = c.GetHealth();
            HitData hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.m_skill = Skills.SkillType.Swords;
            hit.m_point = c.GetCenterPoint();
            // The hit direction points from the player to the target, matching the direction an
            // actual swing would come from.
            hit.m_dir = (c.transform.position - p.transform.position).normalized;
            hit.SetAttacker(p);
            c.Damage(hit);
            // The loss is measured as a difference in health rather than read from the HitData, so
            // any reduction applied inside Damage is counted.
            return before - c.GetHealth();
        }

        /// <summary>
        /// Test target set by Prepare; PlainHit, StaggerThenHit, HitTwice and Backstab do nothing
        /// until it is set.
        /// </summary>
        static Character target;

        /// <summary>Takes the nearest Greydwarf as the test target.</summary>
        public static void Prepare()
        {
            // Replaces any earlier target, even when the new search finds nothing.
            target = Nearest();
            if (target == null)
            {
                Plugin.Log.LogInfo("[combat] no enemy");
                return;
            }

            // tougher so hits don't kill it, and alert it (peaceful AI won't stagger otherwise)
            target.SetMaxHealth(5000f);
            // Health is raised to the new maximum as well, because SetMaxHealth alone leaves
            // current health where it was.
            target.SetHealth(5000f);
            BaseAI baseAi = target.GetBaseAI();
            if (baseAi != null)
            {
                // SetAlerted is called by reflection through AccessTools with the argument true.
                AccessTools.Method(typeof(BaseAI), "SetAlerted").Invoke(baseAi, new object[] { true });
            }

            // Logs whether stagger damage can build up on this target at all; a stagger damage
            // factor of 0 means it cannot.
            Plugin.Log.LogInfo("[combat] test target " + target.m_name + ", staggerable=" + (target.m_staggerDamageFactor > 0));
        }

        public static void PlainHit()
        {
            if (target)
            {
                // A fixed 20 slash from the front, which serves as the baseline for the stagger
                // and backstab tests.
                Plugin.Log.LogInfo("[combat] plain hit (front): " + Hit(target, 20f, false).ToString("0.0"));
            }
        }

        public static void StaggerThenHit()
        {
            if (!target)
            {
                return;
            }

            // Staggers the target directly, with no hit, so that HitTwice can measure damage while
            // it is staggering.
            target.Stagger(Vector3.forward);
            Plugin.Log.LogInfo("[combat] staggered, now staggering=" + target.IsStaggering());
        }

        public static void HitTwice()
        {
            if (target)
            {
                // The two Hit calls run left to right, so the first value is the hit landed while
                // staggered and the second is the one after it. The staggering flag is read after
                // both hits.
                Plugin.Log.LogInfo("[combat] hit on staggered: " + Hit(target, 20f, false).ToString("0.0") + ", second hit: " + Hit(target, 20f, false).ToString("0.0") + " (staggering=" + target.IsStaggering() + ")");
            }
        }

        public static void Backstab()
        {
            if (target)
            {
                // The same 20 slash as PlainHit, but with the target turned away, so the two
                // logged values can be compared directly.
                Plugin.Log.LogInfo("[combat] hit from behind: " + Hit(target, 20f, true).ToString("0.0"));
            }
        }

        /// <summary>How much armor durability a 20 slash hit takes.</summary>
        public static void ArmorDurability()
        {
            // Totals the durability of the equipped chest, legs, helmet and shoulder items before
            // and after one 20 slash hit.
            Player p = Player.m_localPlayer;
            float before = 0f;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetEquippedItems())
            {
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
                {
                    before += item.m_durability;
                }
            }

            HitData hit = new HitData();
            hit.m_damage.m_slash = 20f;
            // Calls the player's DamageArmorDurability by reflection with a bare HitData, so no
            // health damage is dealt; only durability is measured.
            AccessTools.Method(typeof(Player), "DamageArmorDurability").Invoke(p, new object[] { hit });
            float after = 0f;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetEquippedItems())
            {
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
                {
                    after += item.m_durability;
                }
            }

            // The reported loss is the change across all four slots summed; 20 is printed beside
            // it for comparison.
            Plugin.Log.LogInfo("[combat] armor hit for 20: durability lost " + (before - after).ToString("0.0") + " (vanilla 20)");
        }

        /// <summary>Twelve elemental hits of 15 on a 1000 HP test enemy: a Greydwarf (fire, lightning) or a Skeleton (spirit).</summary>
        static void Element(string kind, string prefab)
        {
            Player p = Player.m_localPlayer;
            // The test enemy spawns 4 m ahead with identity rotation and has its health set to
            // 1000, both maximum and current.
            Character c = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), p.transform.position + p.transform.forward * 4f + Vector3.up * 0.5f, Quaternion.identity).GetComponent<Character>();
            c.SetMaxHealth(1000f);
            c.SetHealth(1000f);
            // Twelve separate hits of 15 make any buildup or stagger over repeated hits show up in
            // the per-hit log.
            for (int i = 0; i < 12; i++)
            {
                float before = c.GetHealth();
                HitData hit = new HitData();
                hit.m_skill = Skills.SkillType.ElementalMagic;
                if (kind == "fire")
                {
                    hit.m_damage.m_fire = 15f;
                }
                else if (kind == "lightning")
                {
                    hit.m_damage.m_lightning = 15f;
                }
                else
                {
                    // Any kind other than fire or lightning deals spirit damage.
                    hit.m_damage.m_spirit = 15f;
                }

                hit.m_point = c.GetCenterPoint();
                hit.SetAttacker(p);
                c.Damage(hit);
                Plugin.Log.LogInfo("[combat] " + kind + " hit " + (i + 1) + " on " + c.m_name + ": -" + (before - c.GetHealth()).ToString("0") + ", staggering=" + c.IsStaggering());
            }
        }
        /// <summary>A Greydwarf 4 m in front of you, at a known health.</summary>
        static Character Fresh()
        {
            Player p = Player.m_localPlayer;
            Character greyling = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), p.transform.position + p.transform.forward * 4f + Vector3.up * 0.5f, Quaternion.LookRotation(-p.transform.forward)).GetComponent<Character>();
            greyling.SetMaxHealth(500f);
            greyling.SetHealth(500f);
            return greyling;
        }

        /// <summary>
        /// Madness then Sleep then Death Blight on three fresh Greydwarfs, one full buildup each.
        /// </summary>
        public static void NewStatusTest()
        {
            // Each status goes on a fresh 500 HP Greydwarf, so the three results do not affect one
            // another.
            Character mad = Fresh();
            // The 9999 amount is meant to fill the meter in a single call.
            StatusBuildup.AddBuildup(mad, StatusType.Madness, 9999f);
            Plugin.Log.LogInfo("[combat] madness: health " + mad.GetHealth().ToString("0") + "/500");

            Character sleeper = Fresh();
            StatusBuildup.AddBuildup(sleeper, StatusType.Sleep, 9999f);
            Plugin.Log.LogInfo("[combat] sleep: asleep=" + StatusBuildup.IsAsleep(sleeper) + ", ai on=" + sleeper.GetBaseAI().enabled);
            // Kept so HitSleeper can hit the same Greydwarf later.
            DevCombat.sleeper = sleeper;

            Character marked = Fresh();
            StatusBuildup.AddBuildup(marked, StatusType.DeathBlight, 9999f);
            Plugin.Log.LogInfo("[combat] death blight: dead=" + marked.IsDead() + " health " + marked.GetHealth().ToString("0"));
        }

        static Character sleeper;
        /// <summary>A slash of 20 on the sleeper; logs the damage and whether it is still asleep.</summary>
        public static void HitSleeper()
        {
            // HitSleeper does nothing until NewStatusTest has run.
            if (sleeper == null)
            {
                return;
            }

            Player p = Player.m_localPlayer;
            float before = sleeper.GetHealth();
            HitData hit = new HitData();
            hit.m_damage.m_slash = 20f;
            hit.m_skill = Skills.SkillType.Swords;
            hit.m_point = sleeper.GetCenterPoint();
            hit.SetAttacker(p);
            sleeper.Damage(hit);
            // Logs the health lost next to the expected 60 written in the log text, and whether
            // the target is still asleep with its AI enabled.
            Plugin.Log.LogInfo("[combat] hit on sleeper: -" + (before - sleeper.GetHealth()).ToString("0") + " (crit = 60), asleep now=" + StatusBuildup.IsAsleep(sleeper) + ", ai on=" + sleeper.GetBaseAI().enabled);
        }
        // ---- status-bar test suite (pair / rot / burn / mad / blight, then kill, then check) ----

        static Character At(float side, float hp)
        {
            Player p = Player.m_localPlayer;
            // Skeletons spawn 14 m behind the player and anything else spawns 6 m ahead. The side
            // argument shifts the spawn along the player's right.
            Character c = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(pairPrefab), p.transform.position + p.transform.forward * (pairPrefab == "Skeleton" ? -14f : 6f) + p.transform.right * side + Vector3.up * 0.5f, Quaternion.identity).GetComponent<Character>();
            c.SetMaxHealth(hp);
            c.SetHealth(hp);
            return c;
        }

        /// <summary>
        /// The pair from the last *Start call: a1 takes the buildup and a2 is watched as its
        /// neighbour.
        /// </summary>
        static Character a1, a2;
        static float h1, h2;
        /// <summary>Two 1000 HP enemies: one to build on, one to watch as the ally.</summary>
        static void Pair()
        {
            // Offsets of -1 and 1.2 put the two spawns 2.2 m apart.
            a1 = At(-1f, 1000f);
            a2 = At(1.2f, 1000f);
            h1 = 1000f;
            h2 = 1000f;
        }

        static void Report(string what)
        {
            // A null a1 or a2 prints an empty health value and counts A as dead.
            Plugin.Log.LogInfo("[combat] " + what + ": A " + a1?.GetHealth().ToString("0") + "/1000, B " + a2?.GetHealth().ToString("0") + "/1000" +
                ", A dead=" + (a1 == null || a1.IsDead()) + ", B marked=" + StatusEffects.IsMarked(a2) + "; A ai: " + StatusEffects.Debug(a1));
        }

        /// <summary>
        /// Each *Start routine spawns a new pair, fills one status on A with 9999 buildup and logs
        /// both enemies. Check can then be run later to see the effect over time.
        /// </summary>
        public static void PoisonStart()
        {
            Pair();
            StatusBuildup.AddBuildup(a1, StatusType.Poison, 9999f);
            Report("poison proc");
        }
        public static void RotStart()
        {
            Pair();
            StatusBuildup.AddBuildup(a1, StatusType.Rot, 9999f);
            // Heals A by 50 right after the proc; comparing the health in the log shows whether
            // rot blocks the heal.
            a1.Heal(50f);
            Report("rot proc + heal 50 attempt");
        }
        public static void BurnStart()
        {
            Pair();
            StatusBuildup.AddBuildup(a1, StatusType.Burn, 9999f);
            Report("burn proc (B is 2.2 m away)");
        }
        public static void MadStart()
        {
            // The prefab is switched to Skeleton only for this pair and set back at once, so later
            // *Start calls spawn Greydwarfs again.
            pairPrefab = "Skeleton";
            Pair();
            pairPrefab = "Greydwarf";
            StatusBuildup.AddBuildup(a1, StatusType.Madness, 9999f);
            Report("madness proc on A");
        }
        public static void BlightStart()
        {
            Pair();
            StatusBuildup.AddBuildup(a1, StatusType.DeathBlight, 9999f);
            Plugin.Log.LogInfo("[combat] blight: A marked=" + StatusEffects.IsMarked(a1));
        }
        /// <summary>
        /// The prefab At spawns from; MadStart changes it only around its own Pair call.
        /// </summary>
        static string pairPrefab = "Greydwarf";

        /// <summary>
        /// Needs a *Start routine to have run first so a1 is set. It kills A with one 5000 hit so
        /// that the effect of A's death on B can be checked.
        /// </summary>
        public static void KillA()
        {
            Player p = Player.m_localPlayer;
            HitData hit = new HitData();
            hit.m_point = a1.GetCenterPoint();
            // Untyped damage of 5000 is five times the 1000 health that Pair gives A.
            hit.m_damage.m_damage = 5000f;
            hit.SetAttacker(p);
            a1.Damage(hit);
        }

        /// <summary>
        /// Run some seconds after a *Start routine or after KillA to log how the pair has changed.
        /// </summary>
        public static void Check()
        {
            Report("after a few seconds");
        }

        public static void FireTest()
        {
            Element("fire", "Greydwarf");
        }

        public static void ShockTest()
        {
            Element("lightning", "Greydwarf");
        }

        public static void HolyTest()
        {
            // Spirit damage is tried on a Skeleton.
            Element("spirit", "Skeleton");
        }

        /// <summary>
        /// Hits a 2000 HP Greydwarf once with each of five elements and has it hit the player back
        /// with the same element each time. This puts both the enemy and the player through a
        /// buildup of every kind.
        /// </summary>
        public static void BarsTest()
        {
            Player p = Player.m_localPlayer;
            Character t = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), p.transform.position + p.transform.forward * 4f + Vector3.up * 0.5f, Quaternion.LookRotation(-p.transform.forward)).GetComponent<Character>();
            t.SetMaxHealth(2000f);
            t.SetHealth(2000f);
            // The outgoing hits rise from 20 to 80, and each counter hit is smaller, from 5 to 14.
            foreach (string kind in new[] { "frost", "poison", "fire", "lightning", "spirit" })
            {
                HitData hit = new HitData();
                hit.m_skill = Skills.SkillType.ElementalMagic;
                if (kind == "frost")
                {
                    hit.m_damage.m_frost = 20f;
                }
                else if (kind == "poison")
                {
                    hit.m_damage.m_poison = 20f;
                }
                else if (kind == "fire")
                {
                    hit.m_damage.m_fire = 40f;
                }
                else if (kind == "lightning")
                {
                    hit.m_damage.m_lightning = 60f;
                }
                else
                {
                    hit.m_damage.m_spirit = 80f;
                }

                hit.m_point = t.GetCenterPoint();
                hit.SetAttacker(p);
                t.Damage(hit);
                HitData counter = new HitData();
                if (kind == "frost")
                {
                    counter.m_damage.m_frost = 5f;
                }
                else if (kind == "poison")
                {
                    counter.m_damage.m_poison = 8f;
                }
                else if (kind == "fire")
                {
                    counter.m_damage.m_fire = 10f;
                }
                else if (kind == "lightning")
                {
                    counter.m_damage.m_lightning = 12f;
                }
                else
                {
                    counter.m_damage.m_spirit = 14f;
                }

                counter.m_point = p.GetCenterPoint();
                // The counter hit names the Greydwarf as attacker, so it lands on the player as an
                // enemy hit.
                counter.SetAttacker(t);
                p.Damage(counter);
            }
        }
    }
}
