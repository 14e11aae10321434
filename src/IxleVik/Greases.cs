using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CaldeNia;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxleVik
{
    // WEAPON GREASES. A grease is consumable; you use it on yourself, and it coats the
    // weapon you are holding for a minute, so the next strikes carry an ailment's buildup.
    public static class Greases
    {
        // What a use costs: one item, one minute.
        public const float Seconds = 60f;
        public const float BuildupPerHit = 20f;

        public class Def
        {
            public StatusType Status;
            public string Key, Name, Blurb;
            public (string, int)[] Cost;
            public Color? Tint;
            public string Extra;      // extra particle prefab for the coat

            public StatusEffect Se;   // the effect on the player

            /// <summary>
            /// All three names come from Key, so each Key must be unique. Key "Bleed" gives
            /// "RS_Grease_Bleed".
            /// </summary>
            public string Prefab => "RS_Grease_" + Key;
            public string Effect => "RS_SE_Grease_" + Key;
            public string Coat   => "RS_fx_Coat_" + Key;
        }

        // One of each, so the kit covers what the mobs bring.
        public static readonly Def[] All =
        {
            new Def { Status = StatusType.Bleed,  Key = "Bleed",  Name = "Blood Grease",    Blurb = "Thick grease of clotted blood.",
                      Tint = new Color(0.32f, 0.010f, 0.020f), Cost = new[]{("Bloodbag", 2), ("Resin", 2)} },
            new Def { Status = StatusType.Frost,  Key = "Frost",  Name = "Freezing Grease", Blurb = "Grease frozen hard; it bites with cold.",
                      Cost = new[]{("FreezeGland", 2), ("Resin", 2)} },
            new Def { Status = StatusType.Poison, Key = "Poison", Name = "Poison Grease",   Blurb = "Bubbling grease of swamp ooze.",
                      Cost = new[]{("Ooze", 2), ("Resin", 2)} },
            new Def { Status = StatusType.Rot,    Key = "Rot",    Name = "Rot Grease",       Blurb = "Grease swollen with scarlet rot.",
                      Tint = new Color(0.85f, 0.200f, 0.120f), Cost = new[]{("Entrails", 2), ("Guck", 1)} },
            new Def { Status = StatusType.Burn,   Key = "Burn",   Name = "Fire Grease",      Blurb = "Grease that smolders like a surtling's core.",
                      Cost = new[]{("SurtlingCore", 1), ("Resin", 2)} },
            new Def { Status = StatusType.Shock,  Key = "Shock",  Name = "Lightning Grease", Blurb = "Grease that crackles with stored thunder.",
                      Cost = new[]{("Thunderstone", 1), ("Resin", 2)} },
            new Def { Status = StatusType.Banish, Key = "Banish", Name = "Holy Grease",      Blurb = "Grease that shines with a warm, holy light.",
                      Extra = "RS_fx_Coat_BanishMotes",
                      Cost = new[]{("GreydwarfEye", 2), ("Resin", 2)} },
            new Def { Status = StatusType.Madness,  Key = "Madness", Name = "Frenzied Grease",  Blurb = "Grease that burns with a feverish yellow flame.",
                      Tint = new Color(1.00f, 0.88f, 0.15f), Cost = new[]{("Softtissue", 2), ("Resin", 2)} },
            new Def { Status = StatusType.Sleep,    Key = "Sleep",   Name = "Soporific Grease", Blurb = "Soft, dreamy grease that lulls whatever it touches.",
                      Tint = new Color(0.72f, 0.55f, 1.00f), Cost = new[]{("Dandelion", 3), ("Thistle", 2)} },
            new Def { Status = StatusType.DeathBlight, Key = "Blight", Name = "Blight Grease", Blurb = "Black grease that smells of the grave.",
                      Tint = new Color(0.55f, 0.62f, 0.55f), Cost = new[]{("CharredBone", 2), ("Bilebag", 1)} },
        };

        // ---------------------------------------------------- registration

        internal const string SmearSound = "588753726.ogg";  // the oil smear

        /// <summary>
        /// Keyed by prefab name, which Of matches against the item's drop prefab name.
        /// </summary>
        static readonly Dictionary<string, Def> byPrefab = new Dictionary<string, Def>();

        // ---------------------------------------------------- what use means now

        // The grease a held item is, or null.
        public static Def Of(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab != null && byPrefab.TryGetValue(item.m_dropPrefab.name, out var d) ? d : null;

        public static void Register()
        {
            // Unsubscribes itself first, so the items and effects are added only once even if the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            foreach (var d in All)
            {
                // Each grease is caught on its own, so one failure is logged and the others still
                // register.
                try
                {
                    // A recipe ingredient that does not exist makes the whole recipe unusable,
                    // and not with an error anyone sees. Check before AddItem, and say what is
                    // wrong: a valid-looking item with a misspelt ingredient is otherwise silent.
                    var missing = d.Cost.Where(c => PrefabManager.Instance.GetPrefab(c.Item1) == null)
                                        .Select(c => c.Item1).ToList();
                    if (missing.Count > 0)
                        Plugin.Log.LogWarning($"Greases: {d.Name} - no such item: {string.Join(", ", missing)} (left out of its recipe)");

                    var icon = SoulsBundle.Icon(d.Prefab);

                    var item = new CustomItem(d.Prefab, "LinenThread", new ItemConfig
                    {
                        Name        = d.Name,
                        Description = $"{d.Blurb} Coats the weapon you hold for {Seconds:0} s: every hit adds {StatusBuildup.Names[(int)d.Status]} buildup. A new grease replaces the coat.",
                        CraftingStation = CraftingStations.Cauldron, MinStationLevel = 1,
                        Enabled     = !CombatOnly.Active,
                        Requirements = d.Cost.Where(c => !missing.Contains(c.Item1))
                                             .Select(c => new RequirementConfig(c.Item1, c.Item2, 0, true)).ToArray(),
                    });
                    var shared = item.ItemDrop.m_itemData.m_shared;
                    shared.m_itemType     = ItemDrop.ItemData.ItemType.Misc;
                    shared.m_maxStackSize = 10;
                    shared.m_weight       = 0.3f;
                    shared.m_value        = 0;
                    shared.m_teleportable = true;
                    SoulsItems.Dress(item.ItemDrop, d.Prefab);
                    ItemManager.Instance.AddItem(item);
                    // The grease becomes known to Of only once its item was added; a throw earlier
                    // leaves it unknown.
                    byPrefab[d.Prefab] = d;

                    // The status effect applied to the player for a minute.
                    var se = ScriptableObject.CreateInstance<StatusEffect>();
                    se.name = d.Effect;
                    se.m_name = d.Name;
                    se.m_icon = icon;
                    se.m_ttl = Seconds;
                    se.m_tooltip = $"Your weapon is coated: every hit adds {StatusBuildup.Names[(int)d.Status]} buildup.";
                    se.m_startMessageType = MessageHud.MessageType.TopLeft;
                    se.m_startMessage = d.Name + ": weapon coated";
                    ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                    // Se is set last: if building the effect throws, Se stays null, and Coat and
                    // UsePatch skip this grease.
                    d.Se = se;
                }
                catch (Exception e) { Plugin.Log.LogError($"Greases: {d.Name}: {e}"); }
            }
        }

        // ---------------------------------------------------- coating

        // What is coating this player's weapon, or null.
        public static Def Coat(Player p)
        {
            if (p == null) return null;
            var se = p.GetSEMan();
            foreach (var d in All)
                if (d.Se != null && se.HaveStatusEffect(d.Se.NameHash())) return d;
            return null;
        }

        // The kit asks this before it builds a hit, and is handed what the coat adds.
        // add is the per-hit buildup the kit computed; if any of it is already nonzero,
        // the coat adds nothing.
        public static void Add(Player p, float[] add)
        {
            var d = Coat(p);
            // No stacking: the coat adds only when every slot is zero or below, so a weapon whose
            // own buildup reached the kit gets nothing extra, and a null array adds nothing.
            if (d == null || add == null || add.Any(x => x > 0)) return;
            // A status index beyond the array adds nothing. With all slots at 0, the coat's slot
            // ends at 20 and the rest stay 0.
            if ((int)d.Status < add.Length) add[(int)d.Status] += BuildupPerHit;
        }

        // A weapon already carrying a status buildup of its own is not coated.
        internal static bool Afflicted(ItemDrop.ItemData w) =>
            w != null && StatusBuildup.WeaponBuildup(w).Any(x => x > 0f);

        // The weapon a player is holding (right, then left).
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem  = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        internal static bool HeldAfflicted(Player p) => Afflicted(Weapon(p));
        static ItemDrop.ItemData Weapon(Player p)
        {
            // The right hand wins; a non-weapon there falls through to the left hand.
            var r = RightItem(p);
            if (r != null && r.IsWeapon()) return r;
            var l = LeftItem(p);
            return l != null && l.IsWeapon() ? l : null;
        }

        // ---------------------------------------------------- use

        // The use animation plays, then the effect goes on: the item is spent the instant you
        // use it, and the coat should not be there before you have finished pouring the grease on.
        static int seq;
        /// <summary>
        /// Maps a player's instance id to the serial of their most recent pour.
        /// </summary>
        static readonly Dictionary<int, int> latest = new Dictionary<int, int>();

        static void Apply(Player p, Def d, ItemDrop.ItemData item)
        {
            if (Weapon(p) == null) { p.Message(MessageHud.MessageType.Center, "Hold a weapon to coat it."); return; }
            if (Afflicted(Weapon(p))) { p.Message(MessageHud.MessageType.Center, "This weapon already carries an affliction."); return; }
            // The grease is spent before the wind-up; a pour cancelled by death or by a later pour
            // does not give it back.
            p.GetInventory().RemoveItem(item, 1);
            var er = Controller.Local;
            float dur = er != null && er.GetComponent<Player>() == p ? er.PlayUse(true) : -1;
            ErSounds.PreloadRecording(p, SmearSound);
            int serial; int instance = p.GetInstanceID();
            // Each pour gets the next serial for this player, starting at 1. A second pour stores
            // 2, so a wind-up still holding 1 fails Current and stops.
            latest[instance] = latest.TryGetValue(instance, out serial) ? serial + 1 : 1;
            SoulsSave.Run(CoatLater(p, d, Mathf.Max(0, dur), latest[instance]));
        }

        // A later pour from the same player supersedes an unfinished coat, and a coat ends
        // if the player died or logged out during the wind-up.
        static bool Current(Player p, int serial) =>
            p != null && latest.TryGetValue(p.GetInstanceID(), out var s) && s == serial;

        // A brief smear stroke across the weapon's blade, tinted with the oil's own status
        // colours. See GreaseGlow.Fx.Of.
        static TrailRenderer HandTrail(Player p, Def d)
        {
            // Unity's object test, so a destroyed player yields null as well.
            var vis = p ? p.GetComponent<VisEquipment>() : null;
            var root = vis != null ? vis.m_leftHand : null;
            if (root == null) return null;

            var go = new GameObject("RS_GreaseTrail");
            // Kept at the hand's local origin, not at its world position.
            go.transform.SetParent(root, false);
            var tr = go.AddComponent<TrailRenderer>();
            tr.time = 0.35f;
            tr.minVertexDistance = 0.02f;
            tr.numCapVertices = 4;
            // 0.07 wide at the newest point, tapering to 0 over the 0.35 s trail.
            tr.widthCurve = AnimationCurve.EaseInOut(0f, 0.07f, 1f, 0f);
            var fx = GreaseGlow.Fx.Of(d.Status);
            tr.colorGradient = GreaseGlow.Fade(fx.Trail, 0.9f);
            tr.textureMode = LineTextureMode.Stretch;
            tr.shadowCastingMode = ShadowCastingMode.Off;
            tr.receiveShadows = false;
            var mat = GreaseGlow.TrailMat(fx);
            // Without a material the renderer keeps its default.
            if (mat) tr.sharedMaterial = mat;
            return tr;
        }

        /// <summary>
        /// The delay is split 35/65 around the sound. A 2 s use gives 0.7 s, the smear, then 1.3 s
        /// before the coat. At 0 both waits are skipped.
        /// </summary>
        static IEnumerator CoatLater(Player p, Def d, float delay, int serial)
        {
            // About a third of it before the smear sounds, the rest before the coat goes on.
            if (delay > 0) yield return new WaitForSeconds(delay * 0.35f);
            // Cancel if the player died or disconnected during the wind-up, or a
            // later pour superseded this one.
            if (p == null || p.IsDead() || !Current(p, serial)) yield break;

            // The oil smear, loaded by name.
            ErSounds.PlayRecording(p, SmearSound, 1f);

            if (delay > 0) yield return new WaitForSeconds(delay * 0.65f);
            // Checked again after the second wait, since the player can die or pour again in
            // between.
            if (p == null || p.IsDead() || !Current(p, serial)) yield break;
            var se = p.GetSEMan();
            // Every other grease is removed so only one is ever active; Coat returns the first
            // match in All order. The same grease is left in place and added again below.
            foreach (var g in All)
                if (g.Se != null && g != d)
                    se.RemoveStatusEffect(g.Se.NameHash(), true);

            // The minute is the StatusEffect's own, not a timer of ours.
            se.AddStatusEffect(d.Se.NameHash(), true, 0, 0, -1);
            // The slick sits on the held weapon for as long as the coat lasts, and goes when
            // the coat does (GreaseGlow checks the player still carries the effect each frame).
            if (p.GetComponent<GreaseGlow>() == null)
                p.gameObject.AddComponent<GreaseGlow>();
            Plugin.Log.LogInfo($"Greases: {d.Name} applied");
        }

        // ---------------------------------------------------- how it is used

        // Using an oil on yourself: vanilla ignores the target, so we have to catch it.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        static class UsePatch
        {
            static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Not ours, not worth coating, or nobody being coated: vanilla's door.
                var d = Of(item);
                // Only the local player is coated here; a null Se means registration failed
                // partway, so vanilla handles the item.
                if (d == null || d.Se == null || __instance != Player.m_localPlayer) return true;

                Apply((Player)__instance, d, item);
                // Returning false skips vanilla UseItem for a grease.
                return false;
            }
        }

        /// <summary>Text for the item's tooltip: what an oil will coat, and what the held weapon is coated with.</summary>
        public static string Tooltip(ItemDrop.ItemData item, string text)
        {
            // Colours are indexed by status, the same way as Names.
            string Hex(StatusType s) => ColorUtility.ToHtmlStringRGB(StatusBuildup.Colors[(int)s]);
            var d = Of(item);
            if (d != null)
                return $"<color=#f0c070>Affliction</color>  <color=#{Hex(d.Status)}>{StatusBuildup.Names[(int)d.Status]}</color>  +{BuildupPerHit:0} buildup per hit, {Seconds:0} s\n\n" + text;
            var p = Player.m_localPlayer;
            // A weapon already carrying an affliction of its own is not coated at all
            // (Apply refuses in exactly that case), so the tooltip must not say it is.
            var coat = p != null && item != null && item == Weapon(p) && !Afflicted(item) ? Coat(p) : null;
            if (coat != null)
            {
                var se = p.GetSEMan().GetStatusEffect(coat.Se.NameHash());
                // The effect may be gone by now; it then shows 0 s left.
                var left = se != null ? se.GetRemaningTime() : 0f;
                text += $"\n<color=#f0c070>Coated</color>  <color=#{Hex(coat.Status)}>{coat.Name}</color>  +{BuildupPerHit:0} {StatusBuildup.Names[(int)coat.Status]} buildup per hit, {left:0} s left";
            }
            return text;
        }
    }
}
