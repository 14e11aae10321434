/*
 * Tracks timed statuses on characters in static tables keyed by character, each holding a
 * Time.time deadline: damage-over-time entries, healing blocks, madness and death marks. Harmony
 * patches read those tables: the heal prefix drops heals while blocked, the two IsEnemy postfixes
 * make maddened creatures and hostile creatures enemies of each other, and the UpdateTarget
 * postfix points a maddened monster at its nearest valid victim. Tick has to be called repeatedly
 * to deal one damage pulse per second per entry, retarget maddened monsters, expire madness and
 * marks, and prune the heal-block table. StatusFx turns a status into effect prefabs, sounds and
 * particle tints, spawned as bursts, ground areas or auras attached to a character.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace IxleVik
{
    public static class StatusEffects
    {
        [HarmonyPatch(typeof(Character), "RPC_Heal")]
        private static class HealPatch
        {
            /// <summary>
            /// A Harmony prefix that returns false skips RPC_Heal, so a blocked heal is dropped
            /// entirely rather than reduced.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                return !HealingBlocked(__instance);
            }
        }

        [HarmonyPatch(typeof(BaseAI), "IsEnemy", typeof(Character), typeof(Character))]
        private static class EnemyPatch
        {
            /// <summary>
            /// Only ever turns a false result into true, so existing enmity is left alone; players
            /// on either side are excluded, so madness changes only creature-versus-creature
            /// relations, and an empty mad table exits early.
            /// </summary>
            private static void Postfix(Character a, Character b, ref bool __result)
            {
                if (__result || a == null || b == null || a == b
                    || mad.Count == 0 || a is Player || b is Player)
                {
                    return;
                }

                // Example: a maddened wolf and an untamed troll hostile to the local player become
                // enemies in both argument orders, while two hostile creatures that are not mad
                // keep the game's own answer.
                if ((IsMad(a) && Monster(b)) || (IsMad(b) && Monster(a))) { __result = true; }
            }
        }

        [HarmonyPatch(typeof(BaseAI), "IsEnemy", typeof(Character))]
        private static class EnemyPatchSelf
        {
            private static readonly AccessTools.FieldRef<BaseAI, Character> Me =
                RhSafe.FieldRef<BaseAI, Character>("m_character");

            /// <summary>
            /// Patches the single-argument overload, which has no first character, so the AI's
            /// owner is read from its private m_character field and then put through the same rule
            /// as the two-argument patch.
            /// </summary>
            private static void Postfix(BaseAI __instance, Character other, ref bool __result)
            {
                if (__result || other == null || mad.Count == 0) { return; }

                Character me = Me(__instance);
                if (me == null || me == other || me is Player || other is Player) { return; }
                if ((IsMad(me) && Monster(other)) || (IsMad(other) && Monster(me))) { __result = true; }
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class KeepTargetPatch
        {
            private static readonly AccessTools.FieldRef<BaseAI, Character> Me =
                RhSafe.FieldRef<BaseAI, Character>("m_character");

            /// <summary>
            /// Runs after the monster's own target choice and can override it, so a maddened
            /// monster that picked a player or nothing is turned onto another creature.
            /// </summary>
            private static void Postfix(MonsterAI __instance)
            {
                if (mad.Count == 0) { return; }

                Character me = Me(__instance);
                if (!IsMad(me)) { return; }

                Character t = TargetCreature(__instance);
                // A living non-player target is kept, so a maddened monster stays on a creature it
                // already chose but is pulled off a player.
                if (t != null && !(t is Player) && !t.IsDead()) { return; }

                Character nearest = null;
                // The range starts at the configured radius and shrinks to each closer hit, so the
                // loop ends with the nearest candidate strictly inside it: with range 20 and
                // candidates at 15 and 8, range becomes 15, then 8, and the one at 8 wins; a
                // candidate at exactly 20 is never taken.
                float range = StatusBuildup.MadnessRange.Value;
                foreach (Character o in Character.GetAllCharacters())
                {
                    if (!MadTarget(me, o)) { continue; }
                    float d = Vector3.Distance(o.transform.position, me.transform.position);
                    if (d < range) { range = d; nearest = o; }
                }

                if (nearest != null) { TargetCreature(__instance) = nearest; }
            }
        }

        /// <summary>
        /// Counts as a monster when untamed and hostile to the local player; when there is no local
        /// player, every untamed character counts.
        /// </summary>
        private static bool Monster(Character c)
        {
            Player p = Player.m_localPlayer;
            return c != null && !c.IsTamed() && (p == null || BaseAI.IsEnemy(p, c));
        }

        /// <summary>
        /// Victim rule for madness: not itself, not a player, alive, untamed, and, when a local
        /// player exists, an enemy of that player.
        /// </summary>
        private static bool MadTarget(Character me, Character o)
        {
            if (o == null || o == me || o is Player || o.IsDead() || o.IsTamed()) { return false; }
            Player p = Player.m_localPlayer;
            return p == null || BaseAI.IsEnemy(p, o);
        }

        /// <summary>
        /// Resolved once by reflection and invoked in Tick with one bool argument to alert a
        /// maddened monster after retargeting.
        /// </summary>
        private static readonly MethodInfo SetAlerted =
            AccessTools.Method(typeof(BaseAI), "SetAlerted");

        /// <summary>
        /// A writable field reference, so TargetCreature(ai) both reads and assigns the AI's
        /// private target field.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature =
            RhSafe.FieldRef<MonsterAI, Character>("m_targetCreature");

        /// <summary>
        /// Dps is damage per second, Until the absolute end time and Next the absolute time of the
        /// next pulse; an Aura above zero is a radius within which each pulse splashes half the Dps
        /// as fire onto enemies of By.
        /// </summary>
        private class Dot
        {
            public Character Target;
            public float Dps, Until, Next;
            public Player By;
            public bool Fire;
            public bool Bleed;
            public float Aura;
        }

        /// <summary>
        /// Several entries may target the same character and all of them pulse, so repeated
        /// applications stack.
        /// </summary>
        private static readonly List<Dot> dots = new List<Dot>();
        /// <summary>
        /// Both tables map a character to the Time.time at which its block or madness ends.
        /// </summary>
        private static readonly Dictionary<Character, float> noHeal = new Dictionary<Character, float>();
        private static readonly Dictionary<Character, float> mad = new Dictionary<Character, float>();

        public static float PlayerMarkUntil;

        /// <summary>
        /// Since and By decide whether TakeMark still credits the marking player; LastPos is
        /// refreshed each Tick while the marked character lives.
        /// </summary>
        private class Mark
        {
            public float Since;
            public Vector3 LastPos;
            public Player By;
        }

        private static readonly Dictionary<Character, Mark> marks = new Dictionary<Character, Mark>();

        /// <summary>
        /// The total is spread evenly over the duration: total 30 over 5 seconds gives Dps 6 and
        /// Until now+5, with the first pulse one second after adding, so about five pulses land
        /// before Tick drops the entry.
        /// </summary>
        public static void AddDot(Character target, Player by, float total, float seconds,
            bool fire = false, float aura = 0f, bool bleed = false)
        {
            // Zero or negative totals and durations are ignored, which also keeps total / seconds
            // from dividing by zero.
            if (target == null || total <= 0f || seconds <= 0f) { return; }

            dots.Add(new Dot { Target = target, Dps = total / seconds, Until = Time.time + seconds, Next = Time.time + 1f, By = by, Fire = fire, Aura = aura, Bleed = bleed });
        }

        /// <summary>Suppress any healing of the character for `seconds`.</summary>
        public static void BlockHealing(Character c, float seconds)
        {
            if (c == null) { return; }
            // Keeps the later deadline, so a shorter block never shortens a longer one: an
            // existing deadline of 110 with now 100 and seconds 5 stays 110, because 110 beats
            // 105.
            noHeal[c] = Mathf.Max(noHeal.TryGetValue(c, out float keep) ? keep : 0f, Time.time + seconds);
        }

        public static bool HealingBlocked(Character c)
        {
            return c != null && noHeal.TryGetValue(c, out float until) && Time.time < until;
        }

        public static void Madden(Character c, float seconds)
        {
            // Unlike BlockHealing this overwrites, so a new shorter madness replaces a longer
            // remaining one.
            if (c != null) { mad[c] = Time.time + seconds; }
        }

        public static bool IsMad(Character c)
        {
            // An entry past its deadline reads as not mad even before Tick removes it.
            return c != null && mad.TryGetValue(c, out float until) && Time.time < until;
        }

        public static string Debug(Character c)
        {
            // Returns "-" for null characters and for any character whose AI is not a MonsterAI.
            if (c == null || !(c.GetBaseAI() is MonsterAI ai)) { return "-"; }
            return string.Format("mad={0} target={1} alerted={2}",
                IsMad(c), TargetCreature(ai) is Character t && t != null ? t.m_name + (t is Player ? "(player)" : "") : "none",
                ai.IsAlerted());
        }

        public static void MarkForDeath(Character c, Player by)
        {
            if (c == null) { return; }
            // Marking again replaces the old mark, restarting its timer and crediting the new
            // player.
            marks[c] = new Mark { Since = Time.time, LastPos = c.transform.position, By = by };
            StatusHud.Flash(c, StatusType.DeathBlight);
        }

        public static bool IsMarked(Character c)
        {
            return c != null && marks.ContainsKey(c);
        }

        /// <summary>
        /// Consumes the mark: it is removed on every call, but the marking player comes back only
        /// if the mark is no older than BlightMarkSeconds; otherwise the result is null.
        /// </summary>
        public static Player TakeMark(Character c)
        {
            if (c == null || !marks.TryGetValue(c, out Mark m)) { return null; }
            marks.Remove(c);
            if (Time.time - m.Since > StatusBuildup.BlightMarkSeconds.Value) { return null; }
            return m.By;
        }

        public static void Tick()
        {
            float now = Time.time;
            // Walks backwards so RemoveAt does not shift an unvisited entry into the current
            // index.
            for (int i = dots.Count - 1; i >= 0; i--)
            {
                Dot d = dots[i];
                if (d.Target == null || d.Target.IsDead() || now > d.Until) { dots.RemoveAt(i); continue; }
                // The next pulse is scheduled from now rather than from the old Next, so a late
                // Tick deals one pulse instead of catching up on missed ones.
                if (now < d.Next) { continue; }
                d.Next = now + 1f;

                Hurt(d.Target, d.By, d.Dps, d.Fire);
                if (d.Bleed) { StatusFx.Drip(d.Target); }

                if (d.Aura > 0f)
                {
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        // Splash needs a known attacker, skips the dot's own target and hits only
                        // characters the attacker counts as enemies.
                        if (c == d.Target || c.IsDead() || d.By == null || !BaseAI.IsEnemy(d.By, c)) { continue; }
                        if (Vector3.Distance(c.transform.position, d.Target.transform.position) < d.Aura)
                        {
                            // Splash always deals fire at half the Dps, whatever the dot's own
                            // type: Dps 6 splashes 3 fire per pulse.
                            Hurt(c, d.By, d.Dps * 0.5f, true);
                        }
                    }
                }
            }

            if (mad.Count > 0)
            {
                // Expired keys are gathered and removed after the loop, because removing from a
                // Dictionary while enumerating it throws.
                List<Character> expired = new List<Character>();
                foreach (KeyValuePair<Character, float> e in mad)
                {
                    Character me = e.Key;
                    // The null test uses Unity's equality, so a destroyed character counts as null
                    // and is expired here too.
                    if (me == null || me.IsDead() || now > e.Value) { expired.Add(me); continue; }
                    if (!(me.GetBaseAI() is MonsterAI ai)) { continue; }

                    // Same retargeting rule as KeepTargetPatch, but it also alerts the AI after
                    // assigning the target.
                    Character t = TargetCreature(ai);
                    if (t != null && !(t is Player) && !t.IsDead()) { continue; }

                    Character nearest = null;
                    float range = StatusBuildup.MadnessRange.Value;
                    foreach (Character o in Character.GetAllCharacters())
                    {
                        if (!MadTarget(me, o)) { continue; }
                        float d = Vector3.Distance(o.transform.position, me.transform.position);
                        if (d < range) { range = d; nearest = o; }
                    }

                    if (nearest != null)
                    {
                        TargetCreature(ai) = nearest;
                        SetAlerted.Invoke(ai, new object[] { true });
                    }
                }

                foreach (Character c in expired) { mad.Remove(c); }
            }

            if (marks.Count > 0)
            {
                List<Character> gone = new List<Character>();
                foreach (KeyValuePair<Character, Mark> p in marks)
                {
                    Character c = p.Key;
                    // Age is checked first, so an old mark is removed even if its character is
                    // alive; a dead or destroyed character also drops its mark.
                    if (now - p.Value.Since > StatusBuildup.BlightMarkSeconds.Value) { gone.Add(c); continue; }
                    if (c != null && !c.IsDead()) { p.Value.LastPos = c.transform.position; }
                    else { gone.Add(c); }
                }

                foreach (Character c in gone) { marks.Remove(c); }
            }

            // Stale heal blocks are pruned only once the table passes 50 entries; below that they
            // stay, but HealingBlocked already ignores them by time.
            if (noHeal.Count > 50)
            {
                List<Character> stale = new List<Character>();
                foreach (KeyValuePair<Character, float> kv in noHeal)
                {
                    if (kv.Key == null || now > kv.Value) { stale.Add(kv.Key); }
                }

                foreach (Character c in stale) { noHeal.Remove(c); }
            }
        }

        /// <summary>
        /// Builds a player-type hit with zero stagger, carrying the amount as fire or as plain
        /// damage, and credits the player when known; Damage is called through
        /// StatusBuildup.InProc.
        /// </summary>
        internal static void Hurt(Character c, Player by, float amount, bool fire)
        {
            HitData hit = new HitData { m_point = c.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit, m_staggerMultiplier = 0f };
            if (fire) { hit.m_damage.m_fire = amount; } else { hit.m_damage.m_damage = amount; }
            if (by != null) { hit.SetAttacker(by); }
            StatusBuildup.InProc(() => c.Damage(hit));
        }

        public static float DamageTakenMult(Character c)
        {
            // A marked character takes 1 + BlightMarkDamage/100 times damage, so 25 gives 1.25;
            // presence in the table is all that counts, and Tick is what removes expired marks.
            return IsMarked(c) ? 1f + StatusBuildup.BlightMarkDamage.Value / 100f : 1f;
        }
    }

    public static class StatusFx
    {
        /// <summary>
        /// Each inner array is one layer; Burst plays one randomly chosen clip from every layer, so
        /// Frost plays three clips at once.
        /// </summary>
        private static readonly string[][] FrostLayers =
        {
            new[] { "799311435.ogg", "500431158.ogg", "853679489.ogg" },
            new[] { "63146312.ogg" },
            new[] { "81737803.ogg", "691213774.ogg", "630897034.ogg", "437216707.ogg",
                    "40372125.ogg", "732373667.ogg", "65290219.ogg" }
        };

        /// <summary>
        /// The Looked flags separate "not searched yet" from "searched and found nothing", so a
        /// missing sound is not searched for again.
        /// </summary>
        private static string spirit;
        private static bool spiritLooked;
        private static string thunder;
        private static bool thunderLooked;

        /// <summary>
        /// Layered clip sets per status, in the same layout as FrostLayers; null means there are no
        /// recorded clips for that status.
        /// </summary>
        private static string[][] SoundOf(StatusType s)
        {
            switch (s)
            {
                case StatusType.DeathBlight: return new[] { new[] { "188512882.ogg" } };
                case StatusType.Sleep: return new[] { new[] { "854495581.ogg" }, new[] { "511158972.ogg" }, new[] { "559475511.ogg" } };
                case StatusType.Rot: return new[] { new[] { "197165142.ogg" } };
                case StatusType.Poison: return new[] { new[] { "323548929.ogg" } };
                case StatusType.Frost: return FrostLayers;
                case StatusType.Bleed: return new[] { new[] { "65935255.ogg" } };
                case StatusType.Madness: return new[] { new[] { "748324974.ogg" } };
                default: return null;
            }
        }

        /// <summary>
        /// Poison and Rot share one burst; Burst tints Rot's copy scarlet.
        /// </summary>
        private static string EffectOf(StatusType s)
        {
            switch (s)
            {
                case StatusType.Poison:
                case StatusType.Rot:
                    return "RS_fx_PoisonBurst";
                case StatusType.Frost: return "RS_fx_FrostBurst";
                case StatusType.Bleed: return "RS_fx_BleedBurst";
                case StatusType.DeathBlight: return "RS_fx_BlightBurst";
                case StatusType.Sleep: return "RS_fx_SleepBurst";
                case StatusType.Madness: return "RS_fx_MadnessBurst";
                case StatusType.Banish: return "RS_fx_BanishBurst";
                case StatusType.Shock: return "RS_fx_ShockStrike";
                case StatusType.Burn: return "RS_fx_BurnBurst";
                default: return null;
            }
        }

        private static string LingerOf(StatusType s)
        {
            switch (s)
            {
                case StatusType.Madness: return "RS_fx_MadnessAura";
                case StatusType.Burn: return "RS_fx_BurnFlames";
                case StatusType.DeathBlight: return "RS_fx_BlightMark";
                case StatusType.Shock: return "RS_fx_ShockAura";
                default: return null;
            }
        }

        /// <summary>
        /// Banish and Shock sounds are found at run time by name searches over the scene's prefabs;
        /// Burn uses a fixed name.
        /// </summary>
        private static string GameSoundOf(StatusType s)
        {
            switch (s)
            {
                case StatusType.Banish: return Spirit();
                case StatusType.Shock: return Thunder();
                case StatusType.Burn: return "sfx_fader_firewall_fireburst";
                default: return null;
            }
        }

        /// <summary>
        /// Returns null without setting the flag while ZNetScene is missing, so the search runs
        /// again later; once the search runs, its result is kept in the static field for the rest
        /// of the process.
        /// </summary>
        private static string Spirit()
        {
            if (spiritLooked) { return spirit; }
            if (ZNetScene.instance == null) { return null; }
            spiritLooked = true;

            foreach (string name in new[] { "sfx_spirit_hit", "sfx_hit_spirit", "sfx_spirit" })
            {
                if (ZNetScene.instance.GetPrefab(name) != null) { spirit = name; break; }
            }

            // Fallback: the first prefab in list order whose lower-cased name starts with "sfx",
            // contains "spirit" and does not contain "loop".
            if (spirit == null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null) { continue; }
                    string n = prefab.name.ToLowerInvariant();
                    if (n.StartsWith("sfx") && n.Contains("spirit") && !n.Contains("loop")) { spirit = prefab.name; break; }
                }
            }

            Plugin.Log.LogInfo("Banish sound: " + (spirit ?? "none found"));
            return spirit;
        }

        private static string Thunder()
        {
            if (thunderLooked) { return thunder; }
            if (ZNetScene.instance == null) { return null; }
            thunderLooked = true;

            // Same caching as Spirit, with no exact names to try: the first "sfx" prefab naming
            // thunder or lightning that does not loop is taken.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) { continue; }
                string n = prefab.name.ToLowerInvariant();
                if (n.StartsWith("sfx") && (n.Contains("thunder") || n.Contains("lightning")) && !n.Contains("loop"))
                {
                    thunder = prefab.name;
                    break;
                }
            }

            Plugin.Log.LogInfo("Shock sound: " + (thunder ?? "none found"));
            return thunder;
        }

        /// <summary>A ward marking a ground area for a lingering effect (Banish/Frost/Poison/Rot).</summary>
        public static void Area(StatusType s, Vector3 at, float radius, float seconds)
        {
            // Banish spawns a beam and a ground ring; the ring scales to radius/2 but at least 1,
            // so radius 6 gives scale 3 and radius 1 gives 1.
            if (s == StatusType.Banish)
            {
                GameObject beam = SoulsBundle.Effect("RS_fx_BanishBeam", seconds + 1.5f, 1f, seconds, false);
                if (beam != null) { UnityEngine.Object.Instantiate(beam, at, Quaternion.identity).SetActive(true); }

                GameObject ring = SoulsBundle.Effect("RS_fx_BanishGround", seconds + 1.5f, 1f, seconds, false);
                if (ring != null)
                {
                    GameObject ward = UnityEngine.Object.Instantiate(ring, at + Vector3.up * 0.05f, Quaternion.identity);
                    ward.transform.localScale = Vector3.one * Mathf.Max(1f, radius / 2f);
                    ward.SetActive(true);
                }

                return;
            }

            // Only Frost, Poison and Rot have a ground effect; any other non-Banish status returns
            // without spawning anything.
            string key = s == StatusType.Frost ? "RS_fx_FrostSlow"
                : (s == StatusType.Poison || s == StatusType.Rot) ? "RS_fx_PoisonCloud" : null;
            if (key == null) { return; }

            GameObject go = SoulsBundle.Effect(key, seconds + 1.5f, 1f, seconds, false);
            if (go == null) { return; }
            GameObject cloud = UnityEngine.Object.Instantiate(go, at + Vector3.up * 0.05f, Quaternion.identity);
            // Scales to radius/1.5 but at least 1, so radius 6 gives 4.
            cloud.transform.localScale = Vector3.one * Mathf.Max(1f, radius / 1.5f);
            if (s == StatusType.Rot) { Scarlet(cloud); }
            cloud.SetActive(true);
        }

        /// <summary>A lingering effect that follows a character, despawning as it runs out.</summary>
        public static void Linger(Character c, StatusType s, float seconds)
        {
            // When MeshFx.Body returns an object it stands in for the aura, so the prefab aura is
            // only a fallback.
            if (c != null && MeshFx.Body(c, s, seconds) != null) { return; }

            if (c == null || LingerOf(s) == null) { return; }

            GameObject go = SoulsBundle.Effect(LingerOf(s), seconds + 1.5f, 1f, seconds, true);
            if (go == null) { return; }

            // Parented to the character so it follows it; the light clamps below keep the aura's
            // lights to intensity 1.2 and range 3 at most.
            GameObject aura = UnityEngine.Object.Instantiate(go, c.transform.position + Vector3.up * 0.2f, Quaternion.identity, c.transform);
            foreach (Light l in aura.GetComponentsInChildren<Light>(true))
            {
                l.intensity = Mathf.Min(l.intensity, 1.2f);
                l.range = Mathf.Min(l.range, 3f);
            }

            aura.SetActive(true);
        }

        /// <summary>Plays the element's one-shot burst on a character.</summary>
        public static void Burst(Character c, StatusType s, bool strikeOnly = false)
        {
            if (c == null) { return; }
            // Failures are logged as warnings and not passed on, so a missing effect or sound does
            // not break the caller.
            try
            {
                GameObject go = EffectOf(s) != null ? SoulsBundle.Effect(EffectOf(s), 2.5f) : null;
                if (go != null)
                {
                    // LookRotation(Vector3.up) points the burst's forward axis straight up.
                    GameObject burst = UnityEngine.Object.Instantiate(go, c.GetCenterPoint(), Quaternion.LookRotation(Vector3.up));
                    if (s == StatusType.Rot) { Scarlet(burst); }
                    if (s == StatusType.Sleep) { Tint(burst, Dream); }
                    burst.SetActive(true);
                }

                GameObject snd = GameSoundOf(s) != null && ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(GameSoundOf(s)) : null;
                if (snd != null) { UnityEngine.Object.Instantiate(snd, c.GetCenterPoint(), Quaternion.identity); }

                string[][] layers = SoundOf(s);
                if (layers != null)
                {
                    foreach (string[] layer in layers)
                    {
                        // Random.Range with int bounds excludes the upper bound, so every index in
                        // the layer can come up.
                        CaldeNia.ErSounds.PlayRecording(c, layer[Random.Range(0, layer.Length)], 1f);
                    }
                }

                // Sleep is left out here; SleepAura is the shown path that applies the body effect
                // for Sleep.
                if (!strikeOnly && s != StatusType.Sleep) { MeshFx.Body(c, s, MeshFx.SecondsOf(s)); }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning(string.Format("Status burst {0}: {1}", s, e.Message));
            }
        }

        private static readonly Color Rot = new Color(0.85f, 0.12f, 0.16f);

        private static void Scarlet(GameObject go)
        {
            Tint(go, Rot);
        }

        /// <summary>Sleep: a violet mist that drifts over a character.</summary>
        public static GameObject SleepAura(Character c, float seconds)
        {
            // Like Linger, the MeshFx body effect comes first, and the tinted mist prefab is only
            // a fallback.
            GameObject body = MeshFx.Body(c, StatusType.Sleep, seconds);
            if (body != null) { return body; }

            GameObject go = SoulsBundle.Effect("RS_fx_SleepAura", seconds + 1.5f, 1f, seconds, true);
            if (go == null) { return null; }

            GameObject aura = UnityEngine.Object.Instantiate(go, c.transform.position + Vector3.up * 0.2f, Quaternion.identity, c.transform);
            Tint(aura, Dream);
            aura.SetActive(true);
            return aura;
        }

        private static readonly Color Dream = new Color(0.62f, 0.30f, 1f);

        /// <summary>
        /// Each particle system's start color becomes the tint, keeping its alpha only when the
        /// start color is a single color (otherwise alpha 1); an enabled color-over-lifetime module
        /// gets a gradient from the tint to 60% of its brightness, keeping the old alpha keys or,
        /// without a gradient, fading from 1 to 0.
        /// </summary>
        internal static void Tint(GameObject go, Color tint)
        {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                ParticleSystem.MinMaxGradient mm = main.startColor;
                float alpha = mm.mode == ParticleSystemGradientMode.Color ? mm.color.a : 1f;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(tint.r, tint.g, tint.b, alpha));

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                if (col.enabled)
                {
                    Gradient g = new Gradient();
                    g.colorKeys = new[] { new GradientColorKey(tint, 0f), new GradientColorKey(tint * 0.6f, 1f) };
                    g.alphaKeys = col.color.gradient != null
                        ? col.color.gradient.alphaKeys
                        : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };
                    col.color = new ParticleSystem.MinMaxGradient(g);
                }
            }
        }

        /// <summary>A small blood drip on a bleeding character.</summary>
        public static void Drip(Character c)
        {
            if (c == null) { return; }
            // A short, small drip parented to the character; Tick calls it once per bleed pulse.
            GameObject go = SoulsBundle.Effect("RS_fx_BleedDrip", 1.5f, 1f, 0f, true);
            if (go == null) { return; }
            GameObject drip = UnityEngine.Object.Instantiate(go, c.GetCenterPoint(), Quaternion.identity, c.transform);
            drip.transform.localScale = Vector3.one * 0.6f;
            drip.SetActive(true);
        }
    }
}
