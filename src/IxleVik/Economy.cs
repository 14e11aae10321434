/*
 * Hooks Valheim game methods through Harmony to run a rune economy and related player adjustments.
 * Kill bounties work in two steps: the Character.Damage prefix records the level, health and
 * position of monsters the local player hits into KillLevels' static list, and the
 * RPC_RegisterKill postfix takes that record back out to price the reward by biome and boss
 * status. Other patches read SoulsData and the stat helpers to raise vitals, move respawns to a
 * saved grace, extend weapon tooltips, add loot, scale attack animation speed, refill flasks, hold
 * back food regeneration and close the level screen on Escape. Many patches first check
 * Player.m_localPlayer and SoulsData.Ensure() before reading character data. PlayerReport reads
 * the same sources to build display rows.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    // ---- Runes on kill -------------------------------------------------
    // Combat levels are remembered when you hit a monster. A health-based
    // rune bounty is then given when that kill is registered.
    [HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
    internal static class KillRunesPatch
    {
        /// <summary>
        /// Bounty is health × level × RunesPerHealth × biome multiplier × BossMultiplier (only when
        /// bossNumber &gt; 0) × RuneBlessing.RuneMult. For example, health 200, level 2,
        /// RunesPerHealth 0.5, biome 1, no boss and blessing 1 give 200 × 2 × 0.5 = 200 runes.
        /// </summary>
        private static void Postfix(string enemyName, int bossNumber)
        {
            // Any exception is logged instead of escaping into the patched game method, so a
            // failed reward does not disturb kill registration.
            try
            {
                KillLevels.Hit hit = KillLevels.Killed(enemyName);
                float health = hit.Health;
                // A record with no health, and no fallback from Stats.HealthOf, gives nothing.
                if (health <= 0f) return;

                // Death spot determines the biome bounty.
                Heightmap.Biome biome = WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetBiome(hit.Pos)
                    : Heightmap.Biome.Meadows;
                // A boss number of zero or below leaves the boss factor at 1.
                float mult = Plugin.RunesPerHealth.Value * BiomeMult(biome) *
                    (bossNumber > 0 ? Plugin.BossMultiplier.Value : 1f) * RuneBlessing.RuneMult;
                // Max(1, …) guarantees at least one rune whenever health is positive, even when a
                // multiplier of 0 would make the product round to zero.
                int amount = Mathf.Max(1, Mathf.RoundToInt(health * hit.Level * mult));
                // The rune count goes through KsEffectsLuck.Pay before it is added, so the amount
                // in the log line below is the value before Pay.
                SoulsData.AddRunes(KsEffectsLuck.Pay(amount, false));
                Plugin.Log.LogInfo($"[runes] {enemyName}: {health} health x level {hit.Level} x {biome} {BiomeMult(biome)} = {amount}");
            }
            catch (System.Exception e) { Plugin.Log.LogError("Rune reward failed: " + e); }
        }

        public static float BiomeMult(Heightmap.Biome b)
        {
            // A biome with no config entry counts as 1; a configured negative value is clamped to
            // 0, which still pays the one-rune minimum.
            return Plugin.BiomeRuneMult.TryGetValue(b, out var c) ? Mathf.Max(0f, c.Value) : 1f;
        }
    }

    /// <summary>
    /// Static store shared by NotePatch, which writes hits, and Killed, which consumes them when a
    /// kill is registered.
    /// </summary>
    internal static class KillLevels
    {
        /// <summary>
        /// C is null for records created at kill time without any recorded hit; Time is the
        /// Time.time of the latest hit.
        /// </summary>
        public class Hit
        {
            public Character C;
            public string Name;
            public int Level = 1;
            public float Health;
            public Vector3 Pos;
            public float Time;
        }

        private static readonly System.Collections.Generic.List<Hit> hits = new System.Collections.Generic.List<Hit>();
        /// <summary>
        /// last and lastFrame cache the record returned in the current frame so repeated calls for
        /// the same kill return the same object.
        /// </summary>
        private static Hit last;
        private static int lastFrame = -1;

        /// <summary>
        /// Picks the newest same-name record whose character is dead or destroyed; failing that,
        /// the newest same-name record hit in the last 10 seconds; failing that, a new level-1
        /// record at the local player's position. A found record is removed from the list, so it
        /// pays only once.
        /// </summary>
        public static Hit Killed(string name)
        {
            // One kill can raise OnDeath and RegisterKill several times.
            if (last != null && last.Name == name && lastFrame == Time.frameCount) return last;

            Hit h = null;
            foreach (var x in hits)
                if (x.Name == name && (x.C == null || x.C.IsDead()) && (h == null || x.Time > h.Time)) h = x;
            // The 10-second window covers a kill registered while the character does not yet
            // report IsDead.
            if (h == null)
                foreach (var x in hits)
                    if (x.Name == name && Time.time - x.Time < 10f && (h == null || x.Time > h.Time)) h = x;
            if (h != null) hits.Remove(h);
            else h = new Hit { Name = name, Pos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero };

            // A live character gives its position at death; otherwise the position stored at the
            // last hit is kept.
            if (h.C != null) h.Pos = h.C.transform.position;
            // Health comes from the character's m_health at the last hit; records without it use
            // Stats.HealthOf for that name.
            if (h.Health <= 0f) h.Health = Stats.HealthOf(name);
            last = h;
            lastFrame = Time.frameCount;
            return h;
        }

        /// <summary>
        /// Goes through Killed, so it also removes the record and sets the frame cache; within the
        /// same frame it returns the same record the bounty uses.
        /// </summary>
        public static int LevelOf(string name)
        {
            return Killed(name).Level;
        }

        // Remember combat damage so the eventual kill can use its death level.
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class NotePatch
        {
            /// <summary>
            /// Runs before damage applies, and only records damage dealt by the local player to a
            /// non-player character.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                Player p = Player.m_localPlayer;
                if (p == null || hit == null || __instance == p || __instance is Player || hit.GetAttacker() != p) return;
                float now = Time.time;

                // Records are matched by character reference, so one record per monster is updated
                // on every hit.
                Hit h = hits.Find(x => x.C == __instance);
                if (h == null)
                {
                    // Name is taken from m_name, the string Killed later compares against the
                    // kill's enemy name.
                    h = new Hit { C = __instance, Name = __instance.m_name };
                    hits.Add(h);
                }
                // A reported level below 1 is stored as 1 so it never zeroes the bounty product.
                h.Level = Mathf.Max(1, __instance.GetLevel());
                h.Health = __instance.m_health;
                h.Pos = __instance.transform.position;
                h.Time = now;

                // Pruning starts only past 64 entries and drops records not hit for over 120
                // seconds; if all are recent, the list stays above 64.
                if (hits.Count > 64) hits.RemoveAll(x => now - x.Time > 120f);
            }
        }
    }

    // ---- Full rune loss on death --------------------------------------
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathDropPatch
    {
        /// <summary>
        /// Only the local player's death is handled, and only when SoulsData is available.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !SoulsData.Ensure()) return;

            long loose = 0, craft = 0;
            // When HardDeath.LoseRunes() holds, all runes are cleared and nothing is dropped,
            // leaving loose and craft at 0; otherwise runes are dropped at the death position and
            // the craft amount comes back through the out parameter.
            if (HardDeath.LoseRunes()) SoulsData.LoseAllRunes();
            else loose = SoulsData.DropRunes(__instance.transform.position, out craft);
            // HardDeath.OnDeath runs after the rune decision above has been taken.
            HardDeath.OnDeath(__instance);

            // Any death of the local player ends an active blessing and removes its multipliers.
            if (RuneBlessing.Active)
            {
                RuneBlessing.Set(false);
                __instance.Message(MessageHud.MessageType.Center, "Rune Blessing lost");
            }

            // The log line is written only when something was dropped, never in the full-loss
            // branch.
            if (loose > 0 || craft > 0)
                Plugin.Log.LogInfo($"Dropped {loose} runes and {craft} craft runes at {__instance.transform.position}.");
        }
    }

    // ---- Raise max health/stamina/eitr from attributes -----------------
    // Valheim derives these from the food system. Adding to its result is the
    // cheapest way to raise the ceilings without disturbing regeneration.
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class VitalsPatch
    {
        /// <summary>
        /// Health becomes (food + Vigor bonus) × talisman × blessing multipliers, e.g. (100 + 50) ×
        /// 1.1 × 1.1 = 181.5; stamina and eitr skip the blessing. Eitr also adds BaseEitr before
        /// scaling, so it has a floor without eitr food.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            // Only the local player's stats exist client-side.
            if (__instance != Player.m_localPlayer || !SoulsData.Ensure()) return;

            // Vitals use EffStats, while the report's attribute rows display StatValues.
            int[] v = SoulsData.EffStats;
            hp = (hp + Stats.BonusHealth(v)) * Talismans.HealthMult * RuneBlessing.HealthMult;
            stamina = (stamina + Stats.BonusStamina(v)) * Talismans.StaminaMult;
            eitr = (eitr + Plugin.BaseEitr.Value + Stats.BonusEitr(v)) * Talismans.EitrMult;
        }
    }

    // ---- Respawn at the last Site of Grace -----------------------------
    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    internal static class GraceSpawnPatch
    {
        /// <summary>
        /// Private Game fields read through RhSafe.FieldRef: whether this respawn follows a death,
        /// and how long the respawn has waited.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, bool> AfterDeath = RhSafe.FieldRef<Game, bool>("m_respawnAfterDeath");
        private static readonly AccessTools.FieldRef<Game, float> Wait = RhSafe.FieldRef<Game, float>("m_respawnWait");

        /// <summary>
        /// The order of checks below sets priority: a used logout point wins, then a logout point
        /// outside a death respawn, then a bed spawn point, then the saved grace, and only in
        /// EldenRingMode.
        /// </summary>
        private static void Postfix(Game __instance, ref bool __result, ref Vector3 point, ref bool usedLogoutPoint)
        {
            try
            {
                if (usedLogoutPoint) return;

                // Don't spawn on top of the starting grace.
                if (__result && WorldGraces.StartGrace.HasValue)
                {
                    Vector3 start = WorldGraces.StartGrace.Value;
                    // Horizontal distance only; a point within 2.5 m of the starting grace is
                    // shifted 2.5 m along +x, so a point exactly on it lands 2.5 m away.
                    if (new Vector2(point.x - start.x, point.z - start.z).magnitude < 2.5f)
                        point += new Vector3(2.5f, 0f, 0f);
                }

                PlayerProfile profile = __instance.GetPlayerProfile();
                if (!AfterDeath(__instance) && profile.HaveLogoutPoint()) return;
                if (profile.HaveCustomSpawnPoint()) return;
                if (!Plugin.EldenRingMode.Value) return;
                if (!SoulsData.TryGetGrace(out Vector3 grace)) return;

                // Moves the network reference position to the grace so its area starts loading.
                ZNet.instance.SetReferencePosition(grace);
                // Returning false holds back the spawn until the wait passes m_respawnLoadDuration
                // and the area around the grace is ready.
                if (Wait(__instance) <= __instance.m_respawnLoadDuration || !ZNetScene.instance.IsAreaReady(grace))
                {
                    __result = false;
                    return;
                }

                // A saved grace with no SiteOfGrace within 3 m is cleared and the game's own
                // point, already nudged off the starting grace, is used.
                if (SiteOfGrace.FindNear(grace, 3f) == null)
                {
                    Plugin.Log.LogInfo("Site of Grace is gone; using the normal spawn point.");
                    SoulsData.ClearGrace();
                    return;
                }

                point = grace;
                __result = true;
            }
            catch (System.Exception e) { Plugin.Log.LogError("Grace spawn failed: " + e); }
        }
    }

    // Sleeping in a bed replaces the grace spawn.
    [HarmonyPatch(typeof(PlayerProfile), "SetCustomSpawnPoint")]
    internal static class BedSpawnPatch
    {
        /// <summary>
        /// Setting any custom spawn point clears the saved grace, which together with the bed check
        /// above lets beds take over.
        /// </summary>
        private static void Postfix()
        {
            SoulsData.ClearGrace();
        }
    }

    // ---- Weapon tooltip: scaling, damage, buildup, requirements --------
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class TooltipPatch
    {
        // HolyDamage and Greases add their text for every item; only items with stat scaling
        // continue past the scaling check.
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, float worldLevel, ref string __result)
        {
            try
            {
                __result = HolyDamage.Tooltip(item, __result);
                __result = Greases.Tooltip(item, __result);
                Stats.Scale[] scaling = Stats.ScalingOf(item);
                if (scaling.Length == 0) return;

                var sb = new StringBuilder(__result);
                sb.Append("\n\n<color=#f0c070>Scaling</color>");
                foreach (Stats.Scale s in scaling)
                    sb.Append($"  {Stats.Short[(int)s.Stat]} <b>{s.Grade}</b>");

                AppendYourDamage(sb, item, qualityLevel, worldLevel);

                float[] buildup = StatusBuildup.WeaponBuildup(item);
                // Only status types with positive weapon buildup get a line.
                for (int i = 0; i < StatusBuildup.Count; i++)
                    if (buildup[i] > 0f)
                        sb.Append(string.Format("\n<color=#{0}>{1} buildup</color>  {2:0}", ColorUtility.ToHtmlStringRGB(StatusBuildup.Colors[i]), StatusBuildup.Names[i], buildup[i]));

                // Fixed indices into StatusBuildup.Colors pair each listed damage type with a
                // status colour; these lines depend only on the item's base damage being above
                // zero.
                HitData.DamageTypes dmg = item.GetDamage();
                if (dmg.m_frost > 0f)
                    sb.Append("\n<color=#" + ColorUtility.ToHtmlStringRGB(StatusBuildup.Colors[1]) + ">Frostbite buildup</color>  from frost damage");
                if (dmg.m_poison > 0f)
                    sb.Append("\n<color=#" + ColorUtility.ToHtmlStringRGB(StatusBuildup.Colors[2]) + ">Poison buildup</color>  from poison damage");
                if (dmg.m_fire > 0f)
                    sb.Append("\n<color=#" + ColorUtility.ToHtmlStringRGB(StatusBuildup.Colors[4]) + ">Burn buildup</color>  from fire damage");
                if (dmg.m_lightning > 0f)
                    sb.Append("\n<color=#" + ColorUtility.ToHtmlStringRGB(StatusBuildup.Colors[5]) + ">Shock buildup</color>  from lightning damage");
                if (dmg.m_spirit > 0f)
                    sb.Append("\n<color=#" + ColorUtility.ToHtmlStringRGB(StatusBuildup.Colors[6]) + ">Banish buildup</color>  from spirit damage");

                int affinity = StatusBuildup.AffinityOf(item);
                // A negative affinity index means the item has none, so no line is added.
                if (affinity >= 0)
                    sb.Append("\n<color=#f0c070>Affinity</color>  " + StatusBuildup.Affinities[affinity]);

                int req = Stats.Requirement(item);
                if (req > 0)
                {
                    Stat stat = Stats.RequirementStat(item);
                    // !(value < req) means value ≥ req; without SoulsData the requirement counts
                    // as unmet and is shown in red.
                    bool met = SoulsData.Ensure() && !(SoulsData.StatValues[(int)stat] < req);
                    sb.Append(string.Format("\n<color=#f0c070>Requires</color>  <color={0}>{1} {2}</color>", met ? "#ffffff" : "#e06050", Stats.Names[(int)stat], req));
                }

                __result = sb.ToString();
            }
            catch (System.Exception e) { Plugin.Log.LogError("Tooltip failed: " + e); }
        }

        // Multiplier is max(0.1, 1 + damage bonus − requirement penalty); bonus 0.3 with no
        // penalty gives 1.3, so 50 slash shows as 65 (+15), while a penalty of 1.5 is clamped to
        // 0.1.
        private static void AppendYourDamage(StringBuilder sb, ItemDrop.ItemData item, int quality, float worldLevel)
        {
            if (!SoulsData.Ensure()) return;

            int[] v = SoulsData.EffStats;
            float mult = Mathf.Max(0.1f, 1f + Stats.DamageBonus(item, v) - Stats.RequirementPenalty(item, v));
            // Quality is raised to at least 1 before damage is read for that quality and world
            // level.
            HitData.DamageTypes d = item.GetDamage(Mathf.Max(1, quality), worldLevel);
            var parts = new List<string>();

            void Add(string name, float value)
            {
                // Damage types of 0.5 or less are left out, and changes under 0.5 show no delta.
                if (value <= 0.5f) return;
                float scaled = value * mult;
                float diff = scaled - value;
                string delta = Mathf.Abs(diff) < 0.5f ? ""
                    : diff > 0f ? string.Format(" <color=#8fd17a>(+{0:0})</color>", diff)
                    : string.Format(" <color=#e06050>({0:0})</color>", diff);
                parts.Add(string.Format("{0} <b>{1:0}</b>{2}", name, scaled, delta));
            }

            Add("Blunt", d.m_blunt);
            Add("Slash", d.m_slash);
            Add("Pierce", d.m_pierce);
            Add("Fire", d.m_fire);
            Add("Frost", d.m_frost);
            Add("Lightning", d.m_lightning);
            Add("Poison", d.m_poison);
            Add("Spirit", d.m_spirit);
            // When no damage type passes the threshold, the whole "With your stats" section is
            // skipped.
            if (parts.Count == 0) return;

            // Multiplier 1.3 prints "+30%"; 0.8 prints "-20%" through the negative value's own
            // sign.
            string pct = mult >= 1f ? string.Format("+{0:0}%", (mult - 1f) * 100f) : string.Format("{0:0}%", (mult - 1f) * 100f);
            sb.Append("\n<color=#f0c070>With your stats</color>  " + pct);
            sb.Append("\n").Append(string.Join("   ", parts));
        }
    }

    // ---- Arcane (and luck/hunting) raise drop counts -------------------
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class ArcaneLootPatch
    {
        /// <summary>
        /// Private fields read through RhSafe.FieldRef: the drop table's character and that
        /// character's last hit.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterDrop, Character> Owner = RhSafe.FieldRef<CharacterDrop, Character>("m_character");
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = RhSafe.FieldRef<Character, HitData>("m_lastHit");

        /// <summary>
        /// Applies only when the last hit came from the local player; each drop stack independently
        /// gains one item with probability equal to chance, so a chance of 1 or more adds one to
        /// every stack.
        /// </summary>
        private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                Character c = Owner(__instance);
                if (c == null || __result == null || __result.Count == 0) return;
                if (LastHit(c)?.GetAttacker() != Player.m_localPlayer || !SoulsData.Ensure()) return;

                float chance = Stats.LootChance(SoulsData.EffStats) + CraftSkills.Luck(SoulsData.CraftValues);
                // Hunting skill adds extra chance only for the AnimalsVeg faction.
                if (c.m_faction == Character.Faction.AnimalsVeg)
                    chance += CraftSkills.HuntingLoot(SoulsData.CraftValues);
                if (chance <= 0f) return;

                // With chance 0.25 and three stacks, each stack rolls its own 25% for +1.
                for (int i = 0; i < __result.Count; i++)
                    if (Random.value < chance)
                        __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, __result[i].Value + 1);
            }
            catch (System.Exception e) { Plugin.Log.LogError("Arcane loot failed: " + e); }
        }
    }

    // Attack speed is applied through the animator in CharacterAnimEvent.
    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    internal static class AttackSpeedPatch
    {
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Owner = RhSafe.FieldRef<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> Anim = RhSafe.FieldRef<CharacterAnimEvent, Animator>("m_animator");
        /// <summary>
        /// Holds the animator speed this patch last wrote, to tell its own value from a fresh one
        /// set by the game; -1 means nothing is applied.
        /// </summary>
        private static float lastSet = -1f;

        private static void Postfix(CharacterAnimEvent __instance)
        {
            Character c = Owner(__instance);
            if (c == null || c != Player.m_localPlayer) return;
            // Leaving an attack, or a paused animator, resets lastSet so the next attack is scaled
            // again.
            if (!c.InAttack())
            {
                lastSet = -1f;
                return;
            }
            // Charging attacks keep the game's own animation speed.
            if (AttackState.Charging) return;

            Animator anim = Anim(__instance);
            if (anim == null || anim.speed < 0.01f)
            {
                lastSet = -1f;
                return;
            }
            if (!SoulsData.Ensure()) return;

            Player p = (Player)c;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            // Factor = dual-wield factor × move animation speed × (1 + Dexterity attack speed
            // bonus) when the weapon scales with Dexterity; negative bonuses count as 0.
            float factor = DualWield.SpeedFactor(p);
            factor *= AttackState.MoveAnim.Speed;
            if (Stats.ScalesWith(weapon, Stat.Dexterity))
                factor *= 1f + Mathf.Max(0f, Stats.AttackSpeedBonus(SoulsData.EffStats));
            // A factor of 1 leaves the animator and lastSet as they are.
            if (Mathf.Approximately(factor, 1f)) return;

            // Only scale once per animator reset.
            if (Mathf.Abs(anim.speed - lastSet) > 0.0001f)
            {
                anim.speed *= factor;
                lastSet = anim.speed;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class SpawnRefillPatch
    {
        /// <summary>
        /// Flask charges are refilled whenever the local player spawns with SoulsData available.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && SoulsData.Ensure()) Flask.Refill();
        }
    }

    // With the flask system, food does not regenerate health.
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class NoFoodRegenPatch
    {
        private static readonly AccessTools.FieldRef<Player, float> Timer = RhSafe.FieldRef<Player, float>("m_foodRegenTimer");

        /// <summary>
        /// Needs both the flask system and Difficulty.NoHealthRegen; it resets the timer on every
        /// call, before the game's own food update runs.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (Plugin.FlaskSystem.Value && Difficulty.NoHealthRegen && __instance == Player.m_localPlayer)
                Timer(__instance) = 0f;
        }
    }

    // Escape closes the level screen instead of opening the menu.
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class MenuEscPatch
    {
        /// <summary>
        /// Returning false skips Menu.Update for that frame, so the same Escape press does not also
        /// open the menu.
        /// </summary>
        private static bool Prefix()
        {
            if (!LevelScreen.IsOpen || !Input.GetKeyDown(KeyCode.Escape)) return true;
            LevelScreen.Close();
            return false;
        }
    }

    // Rows of section, label, value and note describing the local character.
    public static class PlayerReport
    {
        /// <summary>
        /// Each row holds section, label, value and note; section header rows leave the last three
        /// empty. With no local player or no SoulsData the list comes back empty.
        /// </summary>
        public static List<string[]> Rows()
        {
            var rows = new List<string[]>();
            void Section(string section) { rows.Add(new[] { section, "", "", "" }); }
            void Row(string section, string label, string value, string note = "") { rows.Add(new[] { section, label, value, note }); }

            Player p = Player.m_localPlayer;
            if (p == null || !SoulsData.Ensure()) return rows;
            // Bonus notes below are computed from StatValues, while VitalsPatch raises the real
            // maximums from EffStats.
            int[] v = SoulsData.StatValues;

            Section("Character");
            Row("Character", "Level", SoulsData.Level.ToString(), "");
            Row("Character", "Runes held", SoulsData.Runes.ToString("N0"), "");
            // Stats.Cost of the current level is shown as the price of the next level.
            Row("Character", "Runes to next level", Stats.Cost(SoulsData.Level).ToString("N0"), "");
            // The lost-runes row appears only when a loss is recorded, and its craft part only
            // when above zero.
            if (SoulsData.TryGetLost(out _, out long lost, out long lostCraft))
                Row("Character", "Runes lost (at your death spot)",
                    lostCraft > 0 ? lost.ToString("N0") + " + " + lostCraft.ToString("N0") + " craft" : lost.ToString("N0"), "");
            // The note is fixed text, not read from the blessing's multipliers.
            Row("Character", "Rune Blessing", RuneBlessing.Active ? "Active" : "None",
                RuneBlessing.Active ? "+10% max health, +25% runes from kills" : "");

            Section("Attributes");
            for (int i = 0; i < Stats.Count; i++)
                Row("Attributes", Stats.Names[i], v[i].ToString(), Stats.Blurbs[i]);

            Section("Vitals");
            Row("Vitals", "Max health", Mathf.RoundToInt(p.GetMaxHealth()).ToString(), string.Format("+{0:0} from Vigor", Stats.BonusHealth(v)));
            Row("Vitals", "Max stamina", Mathf.RoundToInt(p.GetMaxStamina()).ToString(), string.Format("+{0:0} from Endurance", Stats.BonusStamina(v)));
            Row("Vitals", "Max eitr", Mathf.RoundToInt(p.GetMaxEitr()).ToString(), string.Format("+{0:0} from Mind", Stats.BonusEitr(v)));
            Row("Vitals", "Carry weight", Mathf.RoundToInt(p.GetMaxCarryWeight()).ToString(), string.Format("+{0:0} from Exploring", CraftSkills.Carry(SoulsData.CraftValues)));
            // Value reads "worn / limit" with at most one decimal place each.
            Row("Vitals", "Equipment weight", string.Format("{0:0.#} / {1:0.#}", EquipLoad.Weight(p), EquipLoad.Max(v)),
                EquipLoad.Name(EquipLoad.Class(p)) + ": your rolls go by worn gear only (Strength raises the limit)");

            Section("Combat");
            Row("Combat", "Defense", string.Format("{0:0}", EldenDamage.Defense()), "level; weak hits do little");
            float armor = p.GetBodyArmor();
            Row("Combat", "Damage negation", string.Format("{0:0}% physical, {1:0}% elemental", EldenDamage.PhysicalNegation(armor) * 100f, EldenDamage.ElementalNegation(armor) * 100f), "armor");
            Row("Combat", "Attack speed", string.Format("+{0:0.#}%", Stats.AttackSpeedBonus(v) * 100f), "Dexterity");
            Row("Combat", "Extra loot chance", string.Format("+{0:0.#}%", Stats.LootChance(v) * 100f), "Arcane");

            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            // Weapon rows appear only for a held weapon with at least one scaling entry.
            if (weapon != null && Stats.ScalingOf(weapon).Length != 0)
            {
                string scaling = "";
                foreach (Stats.Scale s in Stats.ScalingOf(weapon))
                    scaling = scaling + (scaling == "" ? "" : "  ") + Stats.Short[(int)s.Stat] + " " + s.Grade.ToString();

                string name = Localization.instance.Localize(weapon.m_shared.m_name);
                Row("Combat", "Weapon", name, "Scaling " + scaling);
                Row("Combat", "Damage from attributes", string.Format("+{0:0}%", Stats.DamageBonus(weapon, v) * 100f), "");

                int req = Stats.Requirement(weapon);
                if (req > 0)
                {
                    float penalty = Stats.RequirementPenalty(weapon, v);
                    // A positive penalty shows as lost damage percent; zero reports the
                    // requirement as met.
                    Row("Combat", "Requirement", string.Format("{0} {1}", Stats.Names[(int)Stats.RequirementStat(weapon)], req),
                        penalty > 0f ? string.Format("-{0:0}% damage (not met)", penalty * 100f) : "met");
                }
            }

            // Flask rows appear only in EldenRingMode, and the eitr row only when eitr charges
            // exist.
            if (Plugin.EldenRingMode.Value)
            {
                Section("Flask");
                Row("Flask", "Health charges", string.Format("{0} / {1}", Flask.Left, Flask.MaxCharges), "");
                if (Flask.MaxEitrCharges > 0)
                    Row("Flask", "Eitr charges", string.Format("{0} / {1}", Flask.EitrLeft, Flask.MaxEitrCharges), "");
                // Restore fraction depends on potency upgrades and attributes; the note shows the
                // Faith part.
                Row("Flask", "Restores per drink", string.Format("{0:0}%", Flask.HealFraction(SoulsData.FlaskPotencyUps, v) * 100f),
                    string.Format("+{0:0}% from Faith", Stats.FlaskBonus(v) * 100f));
                Row("Flask", "Upgrades", string.Format("{0} charges, {1} potency", SoulsData.FlaskChargeUps, SoulsData.FlaskPotencyUps), "");
            }

            Section("Crafting skills");
            Row("Crafting skills", "Craft level", SoulsData.CraftLevel.ToString(), string.Format("{0:N0} craft runes held", SoulsData.CraftRunes));
            // Each index is cast to CraftSkill to get that skill's effect text from the current
            // craft values.
            for (int i = 0; i < CraftSkills.Count; i++)
                Row("Crafting skills", CraftSkills.Names[i], SoulsData.CraftValues[i].ToString(), CraftSkills.Effect((CraftSkill)i, SoulsData.CraftValues));

            return rows;
        }
    }
}
