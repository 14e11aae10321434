using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /* The Sacrificial Stones Seal's custom cast: flame is summoned on the
       chosen target, and once it has burned, it bursts into an impact that
       does the spirit damage. Too little eitr blocks the cast; the eitr is
       spent when the strike starts. */
    public static class SealStrike
    {
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class CastPatch
        {
            /* StartAttack is the one path a cast goes through for seals, and
               the raise it creates is the animation the two-step effect rides on. */
            private static Character castTarget;
            /// <summary>
            /// Starts 10 s in the past so the first "No target" shows at once.
            /// </summary>
            private static float lastNoTarget = -10f;

            private static bool Prefix(Humanoid __instance, bool secondaryAttack)
            {
                bool fighter = CaldeNia.Fighters.Is(__instance);
                bool mine = __instance == Player.m_localPlayer || fighter;
                // Other characters, secondary attacks and non-seal weapons go through the original
                // method unchanged.
                if (!mine || secondaryAttack || !IsSeal(__instance.GetCurrentWeapon())) return true;
                // Eitr is only checked here. It is spent in Strike after the delay.
                if (TalismanEffects.SealEitr > 0f && !__instance.HaveEitr(TalismanEffects.SealEitr))
                {
                    if (!fighter) Hud.instance?.EitrBarEmptyFlash(); // the eitr bar flashes to say why nothing happened
                    return false;
                }
                // Static, handing the target from Prefix to Postfix of the same call.
                castTarget = fighter ? CaldeNia.Fighters.Of(__instance).LockTarget : PickTarget((Player)__instance);
                // Fighters cast only at their lock target and get no message.
                if (fighter) return castTarget != null; // no mark, no fire
                if (castTarget != null) return true;
                // Throttles "No target" to at most one message per second.
                if (Time.time - lastNoTarget > 1f)
                {
                    lastNoTarget = Time.time;
                    __instance.Message(MessageHud.MessageType.Center, "No target", 0, null);
                }
                return false;
            }

            private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
            {
                bool mine = __instance == Player.m_localPlayer || CaldeNia.Fighters.Is(__instance);
                // A false result means no attack started, so no strike is queued.
                if (!__result || !mine || secondaryAttack) return;
                var weapon = __instance.GetCurrentWeapon();
                if (!IsSeal(weapon)) return;
                /* The strike follows the raise, scaled by the cast speed. */
                var delayed = SacredSeals.StrikeDelay / Mathf.Max(0.2f, Plugin.SealCastSpeed.Value);
                Plugin.Log.LogInfo("[seal] cast");
                SoulsSave.Run(Strike((Player)__instance, weapon, castTarget, delayed));
            }
        }

        public static bool IsSeal(ItemDrop.ItemData w)
        {
            return w != null && w.m_dropPrefab != null &&
                   w.m_dropPrefab.name == SacredSeals.WoodenCross;
        }

        private static EffectList spiritSound;

        private static IEnumerator Strike(Player p, ItemDrop.ItemData weapon, Character target, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Re-checked after the delay. If the caster died, staggered or swapped weapons, the
            // strike is cancelled and no eitr is spent.
            if (p == null || p.IsDead() || p.IsStaggering()) yield break;
            if (p.GetCurrentWeapon() != weapon) yield break;
            // Allows 2 m beyond the seal's range, so a target that moved a little after being
            // picked still counts.
            if (target == null || target.IsDead() ||
                Vector3.Distance(target.transform.position, p.transform.position) > TalismanEffects.SealRange + 2f)
                yield break;
            bool erCaster = CaldeNia.Fighters.Is(p);
            // Who pays (the eitr, or Gjall Heart's stamina) is settled on the eitr before it is spent.
            float eitr = TalismanEffects.SealEitr;
            if (eitr > 0f && !p.HaveEitr(eitr))
            {
                if (!erCaster) Hud.instance?.EitrBarEmptyFlash(); // the eitr bar flashes to say why nothing happened
                yield break;
            }
            // Read before spending: within 0.5 of full eitr counts as full.
            bool atCap = p.GetEitr() >= p.GetMaxEitr() - 0.5f;
            if (!erCaster) TalismanEffects.OnSpellCast(atCap);
            p.UseEitr(eitr);
            // With no fire effect, the burst follows immediately.
            if (SacredSeals.FireEffect.HasEffects())
            {
                var fire = SacredSeals.FireEffect.Create(target.GetCenterPoint(),
                    Quaternion.identity, null, 1f, -1, p.GetZDOID());
                Follow.On(fire, target);
                yield return new WaitForSeconds(SacredSeals.FireTime);
                // The eitr is already spent here. A target that dies or goes away during the burn
                // gets no burst.
                if (p == null || target == null || target.IsDead()) yield break;
            }
            var burst = SacredSeals.StrikeEffect.Create(target.GetCenterPoint(), Quaternion.identity,
                null, 1f, -1, p.GetZDOID());
            Follow.On(burst, target);
            SpiritSound(target);
            // Stagger and push are zeroed, so the hit carries damage only.
            var hit = new HitData
            {
                m_damage = weapon.GetDamage(),
                m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - p.transform.position).normalized,
                m_skill = weapon.m_shared.m_skillType,
                m_hitType = HitData.HitType.PlayerHit,
                m_staggerMultiplier = 0f,
                m_pushForce = 0f
            };
            hit.SetAttacker(p);
            // Status-effect modifiers apply first, then the holy multiplier to spirit only.
            p.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
            hit.m_damage.m_spirit *= TalismanEffects.HolyMult;
            HolyDamage.Convert(target, hit); // spirit counts as holy
            target.Damage(hit);
            TalismanEffects.OnSpellHit(p, target);
            Plugin.Log.LogInfo($"[seal] strike on {target.m_name}: {hit.GetTotalDamage():0.0} before resistances");
        }

        private static void SpiritSound(Character target)
        {
            // Built once, on first use, from the sound prefabs among the Spirit effect's start
            // effects. If ObjectDB is missing then, the list stays empty for the session.
            if (spiritSound == null)
            {
                spiritSound = new EffectList();
                var se = ObjectDB.instance != null
                    ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectSpirit)
                    : null;
                if (se != null && se.m_startEffects != null && se.m_startEffects.m_effectPrefabs != null)
                {
                    var keep = new System.Collections.Generic.List<EffectList.EffectData>();
                    foreach (var e in se.m_startEffects.m_effectPrefabs)
                        if (e != null && e.m_prefab != null && e.m_prefab.name.StartsWith("sfx")) keep.Add(e);
                    spiritSound.m_effectPrefabs = keep.ToArray();
                    Plugin.Log.LogInfo("[seal] spirit sound: " +
                        string.Join(", ", keep.ConvertAll(e => e.m_prefab.name)) +
                        " (all start effects: " +
                        string.Join(", ", Array.ConvertAll(se.m_startEffects.m_effectPrefabs,
                            e => e != null && e.m_prefab != null ? e.m_prefab.name : "?")) + ")");
                }
                else
                {
                    Plugin.Log.LogWarning("[seal] no Spirit status effect found; no hit sound.");
                }
            }
            /* An empty list creates nothing. */
            spiritSound.Create(target.GetCenterPoint(), Quaternion.identity,
                null, 1f, -1, new ZDOID());
        }

        /* Locked foe within the seal's range first; otherwise the first
           character a sphere cast from the centre of the camera meets, if it
           is a living foe within range. Anything else in the way (the ground,
           a wall, a prop) answers "No target". */
        private static readonly int AimMask = LayerMask.GetMask(
            "character", "character_net", "character_ghost", "character_noenv",
            "hitbox", "Default", "static_solid", "terrain", "piece");

        private static Character PickTarget(Player p)
        {
            if (LockOn.Target != null && !LockOn.Target.IsDead() &&
                Vector3.Distance(LockOn.Target.transform.position, p.transform.position) <= TalismanEffects.SealRange)
                return LockOn.Target;
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) return null;
            // The distance along the camera's view to the caster's centre, less 0.5 m. With the
            // camera 4 m behind, the first 3.5 m are skipped and the cast extends that far plus
            // the seal's range plus 2 m.
            float toCaster = Mathf.Max(0f, Vector3.Dot(p.GetCenterPoint() - cam.position, cam.forward) - 0.5f);
            float radius = Mathf.Max(0.01f, Plugin.SealAimRadius.Value);
            var hits = Physics.SphereCastAll(cam.position, radius, cam.forward,
                toCaster + TalismanEffects.SealRange + 2f, AimMask, QueryTriggerInteraction.Ignore);
            // SphereCastAll returns hits unordered. Sorting makes the nearest thing decide.
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (var h in hits)
            {
                if (h.distance < toCaster) continue; // the aimer's own collider
                var c = h.collider.GetComponentInParent<Character>();
                if (c == p) continue;
                if (c == null) return null; // the sphere reached a non-character thing first
                // A dead or non-hostile character blocks the aim rather than being skipped.
                if (c.IsDead() || !BaseAI.IsEnemy(p, c)) return null;
                if (Vector3.Distance(c.GetCenterPoint(), p.transform.position) > TalismanEffects.SealRange)
                    return null;
                return c;
            }
            return null;
        }

        private class Follow : MonoBehaviour
        {
            private Character target;

            public static void On(GameObject[] fx, Character target)
            {
                if (fx == null || target == null) return;
                foreach (var go in fx)
                {
                    if (go == null) continue;
                    var f = go.AddComponent<Follow>();
                    f.target = target;
                }
            }

            private void LateUpdate()
            {
                // Once the target is gone, the effect stops following and stays where it last was.
                if (target == null) { enabled = false; return; }
                transform.position = target.GetCenterPoint();
            }
        }
    }
}
