using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using CaldeNia;
using System.Collections;
using UnityEngine;

namespace IxleVik
{
    public static class Mimic
    {
        public const float Lifetime = 60f;

        /// <summary>Call your mimic to your side: a copy of you, fighting
        /// with your own best gear, for a minute.</summary>
        public static Player Summon(Player owner, float life = Lifetime, float healthMult = 1f)
        {
            if (owner == null) return null;
            // At your heel, a weapon's length to your right.
            Vector3 spot = owner.transform.position - owner.transform.forward * 1.5f
                + owner.transform.right * 1.2f;
            var brain = new FighterBrain { Leader = owner };
            Player me = Fighters.Spawn(spot, owner.transform.rotation, brain);
            // Null covers both a missing owner and a failed spawn. The console command reports
            // either as a failure.
            if (me == null) return null;
            CopyLook(owner, me);
            ItemDrop.ItemData best = CopyGear(owner, me);
            // Health scales with the owner's maximum. For example, an owner with 100 max health
            // and healthMult 1.5 gives a mimic with 150.
            float hp = owner.GetMaxHealth() * healthMult;
            me.SetMaxHealth(hp);
            me.SetHealth(hp);
            Fighters.SetStamina(me, owner.GetMaxStamina());
            Fighters.SetEndlessEitr(me);
            me.gameObject.AddComponent<Spectral>().Init(owner, life);
            // The rise sinks the body at once, so it must start after the spawn position is final.
            SpectralRise.Begin(me);
            Plugin.Log.LogInfo($"[Mimic] summoned for {life:0}s: {brain.Style.Name}, " +
                (best != null ? $"{best.m_shared.m_name} {best.GetDamage().GetTotalDamage():0}" : "fists"));
            return me;
        }

        private static void CopyLook(Player from, Player to)
        {
            // Traverse reads these fields by name. Misspelling a name would only fail when this
            // code runs.
            var src = Traverse.Create(from);
            var dst = Traverse.Create(to);
            foreach (string f in new[] { "m_beardItem", "m_hairItem", "m_skinColor", "m_hairColor" })
                dst.Field(f).SetValue(src.Field(f).GetValue());
            to.SetPlayerModel(from.GetPlayerModel());
            dst.Field("m_playerName").SetValue(from.GetPlayerName());
        }

        private static ItemDrop.ItemData CopyGear(Player from, Player to)
        {
            var inv = to.GetInventory();
            void Give(ItemDrop.ItemData item)
            {
                var c = item.Clone();
                c.m_equipped = false;                 // EquipItem marks it, and adds its stats
                if (inv.AddItem(c)) to.EquipItem(c, false);
            }

            var weapon = StrongestWeapon(from);
            // Best of each armour slot.
            var best = new System.Collections.Generic.Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData>();
            foreach (var it in from.GetInventory().GetAllItems())
            {
                var t = it.m_shared.m_itemType;
                float h;
                switch (t)
                {
                    case ItemDrop.ItemData.ItemType.Helmet:
                    case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs:
                    case ItemDrop.ItemData.ItemType.Shoulder:
                        h = it.GetArmor();
                        break;
                    case ItemDrop.ItemData.ItemType.Shield:
                        h = it.GetBaseBlockPower();
                        break;
                    case ItemDrop.ItemData.ItemType.Utility:
                        h = it.m_equipped ? 1f : 0f;
                        break;
                    default:
                        continue;
                }
                // Shoulder pieces are kept even at zero armour, since capes may have none. Other
                // armour and shields need a positive value. A utility item passes only when it is
                // worn.
                if (h <= 0f && t != ItemDrop.ItemData.ItemType.Shoulder) continue;
                // Ties keep the first item found. See Score for the equipped tie-break.
                if (!best.TryGetValue(t, out var cur) || Score(it) > Score(cur)) best[t] = it;
            }
            float Score(ItemDrop.ItemData m) =>
                m.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                    ? m.GetBaseBlockPower()
                    : m.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility    // only the worn utility counts
                        ? (m.m_equipped ? 1 : 0)
                        : m.GetArmor() + (m.m_equipped ? 0.01f : 0f);  // an equipped piece outweighs an equal one

            // A shield travels with its own weapon: the blade fights, the face guards.
            best.TryGetValue(ItemDrop.ItemData.ItemType.Shield, out var shield);
            // The shield is held back so it can go with a one-handed weapon only. A two-handed
            // weapon or a bow would clash with it.
            best.Remove(ItemDrop.ItemData.ItemType.Shield);
            foreach (var it in best.Values) Give(it);
            if (weapon != null)
            {
                Give(weapon);
                // Ammo comes after the weapon, so its type can be read from the weapon that was
                // given.
                GiveAmmo(from, to, weapon);
                if (shield != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                    Give(shield);
            }
            return weapon;
        }

        /// <summary>Load up for the weapon just given: the strongest matching
        /// ammo in the owner's inventory, a full stack of it.</summary>
        private static void GiveAmmo(Player from, Player to, ItemDrop.ItemData weapon)
        {
            string type = weapon.m_shared.m_ammoType;
            // A weapon with no ammo type, such as a melee weapon, gets no ammo.
            if (string.IsNullOrEmpty(type)) return;
            ItemDrop.ItemData best = null;
            foreach (var m in from.GetInventory().GetAllItems())
            {
                if (m.m_shared.m_ammoType != type
                    || (m.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo
                        && m.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable)) continue;
                // The ammo with the highest total damage wins, and ties keep the first found.
                if (best == null ||
                    m.GetDamage().GetTotalDamage() > best.GetDamage().GetTotalDamage()) best = m;
            }
            if (best == null)
            {
                Plugin.Log.LogInfo("[Mimic] no " + type + " ammo in the owner's inventory for " + weapon.m_shared.m_name);
                return;
            }
            var c = best.Clone();
            c.m_equipped = false;
            // The mimic always gets a full stack, however few the owner carries. The owner's stack
            // is left unchanged because only a clone is given.
            c.m_stack = c.m_shared.m_maxStackSize;  // a full stack
            // Non-equipable ammo is only added to the inventory, not equipped.
            if (to.GetInventory().AddItem(c) && c.IsEquipable()) to.EquipItem(c, false);
        }

        public static ItemDrop.ItemData StrongestWeapon(Humanoid who)
        {
            ItemDrop.ItemData best = null;
            // Starting at zero means a weapon with no total damage is never picked. Strict > keeps
            // the first of equal weapons, and the result is null if nothing qualifies.
            float bestDmg = 0;
            foreach (var it in who.GetInventory().GetAllItems())
            {
                if (!Usable(it)) continue;
                float d = it.GetDamage().GetTotalDamage();
                if (d > bestDmg) { bestDmg = d; best = it; }
            }
            return best;
        }

        public static bool Magic(ItemDrop.ItemData item) =>
            item != null && (item.m_shared.m_skillType == Skills.SkillType.ElementalMagic
                          || item.m_shared.m_skillType == Skills.SkillType.BloodMagic);

        /// <summary>A weapon that fights from afar: casters, bows, crossbows
        /// and anything that throws a projectile.</summary>
        public static bool Ranged(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            var a = item.m_shared.m_attack;
            return Magic(item) || a.m_bowDraw || a.m_requiresReload
                || a.m_attackProjectile != null
                || a.m_attackType == Attack.AttackType.Projectile
                || a.m_attackType == Attack.AttackType.TriggerProjectile
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        /// <summary>A weapon the mimic can fight with: one- and two-handed
        /// weapons and bows, but no pickaxes, fishing rods or torches; a melee
        /// weapon only where the controller can play it.</summary>
        public static bool Usable(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // Only weapon slots and bows pass. Tools and other item types fail here.
            if (item.m_shared.m_itemType is not ItemDrop.ItemData.ItemType.OneHandedWeapon
                and not ItemDrop.ItemData.ItemType.TwoHandedWeapon
                and not ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                and not ItemDrop.ItemData.ItemType.Bow) return false;
            var st = item.m_shared.m_skillType;
            if (st == Skills.SkillType.Pickaxes || st == Skills.SkillType.Fishing) return false;
            if (item.m_shared.m_name == "$item_torch") return false;
            // Ranged weapons skip the controller check. Melee weapons need Controller.Playable.
            return Ranged(item) || CaldeNia.Controller.Playable(item);
        }
    }

    /// <summary>A spectral look for a summoned or reborn body: the Ghost's
    /// material tints its renderers blue, the Ghost's particle effects drift
    /// around it, and it fades when its time runs out or its owner dies.</summary>
    public class Spectral : MonoBehaviour
    {
        private static readonly Color Blue = new(0.35f, 0.6f, 1f, 0.55f);
        private static readonly Color Glow = new(0.15f, 0.4f, 1f, 1f);
        private static Material _ghost;  // the Ghost's material, tinted
        private static GameObject _ghostPrefab; // its particle effects are copied
        private static bool _looked;
        private Player _owner;
        private Player _me;
        private Character _body;
        private float _until;
        private float _restyleAt;

        /// <summary>The player whose summon or reborn body this is.</summary>
        public Player Owner => _owner;

        public void Init(Player owner, float life)
        {
            _owner = owner;
            _me = GetComponent<Player>();
            _body = GetComponent<Character>();
            _until = Time.time + life;
            AddMist();
        }

        private static Material GhostMaterial()
        {
            // The lookup runs only once, even if it fails. After a miss, every later call returns
            // null and only the plain tint applies.
            if (_looked) return _ghost;
            _looked = true;
            foreach (string n in new[] { "Ghost", "Wraith" })
            {
                var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(n) : null;
                var rend = p != null ? p.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
                if (rend == null || rend.sharedMaterial == null) continue;
                _ghostPrefab = p;
                // The Ghost's shared material is copied, so the real Ghost keeps its own look.
                _ghost = new Material(rend.sharedMaterial) { name = "rs_spectral" };
                // Everything the shader will offer to be told about its colors.
                var shader = _ghost.shader;
                var props = new System.Collections.Generic.List<string>();
                for (int i = 0; i < shader.GetPropertyCount(); i++) props.Add(shader.GetPropertyName(i));
                Plugin.Log.LogInfo($"[Mimic] spectral look from {n}: shader {shader.name}, properties {string.Join(", ", props)}");
                foreach (string c in new[] { "_Color", "_TintColor", "_MainColor", "_RimColor", "_FresnelColor" })
                    if (_ghost.HasProperty(c)) _ghost.SetColor(c, c == "_Color" || c == "_MainColor" ? Blue : Glow);
                if (_ghost.HasProperty("_EmissionColor"))
                {
                    _ghost.EnableKeyword("_EMISSION");
                    _ghost.SetColor("_EmissionColor", Glow);
                }
                return _ghost;
            }
            Plugin.Log.LogWarning("[Mimic] no Ghost or Wraith material found: the mimic is only tinted");
            return null;
        }

        /// <summary>Copies the Ghost's particle effects onto this body,
        /// tinted blue.</summary>
        private void AddMist()
        {
            var mat = GhostMaterial();
            if (mat == null || _ghostPrefab == null) return;
            foreach (var ps in _ghostPrefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Nested systems come along with their parent.
                if (ps.transform.parent != null && ps.transform.parent.GetComponent<ParticleSystem>() != null) continue;
                var fx = Instantiate(ps.gameObject, transform);
                fx.transform.localPosition = ps.transform.localPosition;
                foreach (var inner in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var m = inner.main;
                    m.startColor = new ParticleSystem.MinMaxGradient(
                        new Color(0.45f, 0.65f, 1f, m.startColor.color.a));
                    inner.Play();
                }
            }
        }

        private void Update()
        {
            if (_body == null) return;
            // The body ends when its time is up, or when its owner is gone or dead, whichever
            // comes first.
            if (Time.time >= _until || _owner == null || _owner.IsDead())
            {
                _body.m_deathEffects.Create(transform.position, transform.rotation);
                // The burst plays only on the owner's own client.
                if (_owner != null && _owner == Player.m_localPlayer)
                    TalismanEffects.SummonBurst(transform.position);
                // Player bodies go through Despawn. Other bodies are destroyed over the network
                // only by the ZNetView owner; elsewhere only this component is removed, and the
                // body is left.
                if (_me != null) CaldeNia.Fighters.Despawn(_me);
                else
                {
                    var zn = GetComponent<ZNetView>();
                    if (zn != null && zn.IsValid() && zn.IsOwner()) ZNetScene.instance.Destroy(gameObject);
                    else Destroy(this);
                }
                return;
            }
            // Re-skin now and then: renderers added later (gear, cloth) get the look too.
            if (Time.time >= _restyleAt)
            {
                // Runs at most every 0.5 s, not every frame.
                _restyleAt = Time.time + 0.5f;
                Restyle();
                // Keep the ammo topped up so the bow never runs dry.
                if (_me == null) return;
                foreach (var it in _me.GetInventory().GetAllItems())
                    if ((it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                        || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                        && it.m_stack < it.m_shared.m_maxStackSize)
                        it.m_stack = it.m_shared.m_maxStackSize;
            }
        }

        /// <summary>
        /// Each renderer is restyled only once; without this set, the colour multiply below would
        /// compound every half second and the body would darken towards black.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Renderer> _done = new();

        private static bool _loggedLook; // logged once

        private void Restyle()
        {
            var mat = GhostMaterial();
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                // Particle, trail and line renderers are skipped so the blue mist keeps its own
                // colour.
                if (r is ParticleSystemRenderer or TrailRenderer or LineRenderer) continue; // mist is ours
                if (!_done.Add(r)) continue;                 // new props appear later: armour, cape, drops
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;  // a spirit throws no shadow
                // Reading materials gives this renderer its own copies, so the tint never reaches
                // the shared materials of other bodies wearing the same gear.
                foreach (var m in r.materials)
                    if (m != null)
                    {
                        if (!_loggedLook)
                        {
                            _loggedLook = true;
                            Plugin.Log.LogInfo($"[Mimic] restyling {m.shader.name}; ghost keywords: {(_ghost != null ? string.Join(" ", _ghost.shaderKeywords) : "-")}");
                        }
                        if (m.HasProperty("_Color")) m.color *= new Color(0.6f, 0.78f, 1.15f, 1f);
                        if (m.HasProperty("_Saturation")) m.SetFloat("_Saturation", 0.35f);
                        if (m.HasProperty("_EmissionColor"))
                        {
                            m.EnableKeyword("_EMISSION");
                            m.SetColor("_EmissionColor", new Color(0.05f, 0.16f, 0.45f, 1f));
                        }
                        // Pieces with a noise glow take the Ghost's glow texture, shape and keywords, in blue.
                        if (_ghost != null && m.HasProperty("_NoiseGlowColor"))
                        {
                            foreach (var texProp in new[] { "_NoiseGlowTex" })
                                if (_ghost.HasProperty(texProp) && m.HasProperty(texProp)) m.SetTexture(texProp, _ghost.GetTexture(texProp));
                            foreach (var prop in new[] { "_NoiseGlowSize", "_NoiseGlowEdge", "_SnapNoiseToPixel" })
                                if (_ghost.HasProperty(prop) && m.HasProperty(prop)) m.SetFloat(prop, _ghost.GetFloat(prop));
                            if (m.HasProperty("_NoiseGlowEnabled")) m.SetFloat("_NoiseGlowEnabled", 1);
                            foreach (var kw in _ghost.shaderKeywords)
                                if (kw.ToUpperInvariant().Contains("NOISE")) m.EnableKeyword(kw);
                            m.SetColor("_NoiseGlowColor", new Color(0.3f, 0.6f, 1.6f, 1f));   // a touch over 1 asks for the bloom
                        }
                    }
            }
        }
    }

    /// <summary>A dead monster marked by the local player rises again,
    /// tamed, on its marker's side, for a while. Bosses and animals stay
    /// dead.</summary>
    public static class Reborn
    {
        public static void Rise(Character dead, Vector3 at, Player owner)
        {
            // Only marks made by the local player raise a body, so each client raises just its own
            // player's marks.
            if (dead == null || owner == null || owner != Player.m_localPlayer || dead.IsBoss()) return;
            if (dead.GetBaseAI() is not MonsterAI) return; // animals do not rise
            // The prefab and level are read now, while the dying character still exists. The
            // prefix runs before OnDeath.
            var prefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(dead.gameObject));
            int level = dead.GetLevel();
            if (prefab == null) return;
            SoulsSave.Run(Run(prefab, level, at, dead.transform.rotation, owner));
        }

        private static IEnumerator Run(GameObject prefab, int level, Vector3 at,
            Quaternion rot, Player owner)
        {
            // After the death effects & the corpse's own destruction.
            yield return new WaitForSeconds(1f);
            // If the owner died or left during the wait, nothing rises.
            if (owner == null || owner.IsDead()) yield break;
            var go = Object.Instantiate(prefab, at, rot);
            var c = go.GetComponent<Character>();
            if (c == null)
            {
                ZNetScene.instance.Destroy(go);
                yield break;
            }
            // Not saved with the world.
            var zn = go.GetComponent<ZNetView>();
            // Not persistent: the body is not kept when its zone unloads or the world is saved.
            if (zn != null && zn.GetZDO() != null) zn.GetZDO().Persistent = false;
            c.SetLevel(level);
            c.SetTamed(true);
            // Health is set after SetLevel, so it fills the maximum for that level.
            c.SetHealth(c.GetMaxHealth());  // full health
            // A tamed clone drops nothing, breeds nothing, does not age.
            foreach (var t in new[] { typeof(CharacterDrop), typeof(Procreation),
                                      typeof(Tameable), typeof(Growup) })
            {
                var comp = go.GetComponent(t);
                // Object.Destroy takes effect at the end of the frame, not at once.
                if (comp != null) Object.Destroy(comp);
            }
            // It follows its owner.
            if (c.GetBaseAI() is MonsterAI ai) ai.SetFollowTarget(owner.gameObject);
            // The lifetime comes from the config, not from Mimic.Lifetime.
            go.AddComponent<Spectral>().Init(owner, StatusBuildup.BlightRebornSeconds.Value);
            SpectralRise.Begin(c);
            Plugin.Log.LogInfo($"Death Blight: {c.m_name} reborn for {owner.GetPlayerName()}");
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            private static void Prefix(Character __instance)
            {
                // An exception is logged and swallowed, so the monster's own death still goes
                // ahead.
                try
                {
                    Player marker = StatusEffects.TakeMark(__instance);
                    if (marker != null) Reborn.Rise(__instance, __instance.transform.position, marker);
                }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Death Blight rebirth: {e.Message}"); }
            }
        }
    }

    /// <summary>A spectre rising from the ground: sunk below its own spot
    /// and brought up over a little more than a second, with an effect
    /// beside it; its physics and AI wait until it stands.</summary>
    public class SpectralRise : MonoBehaviour
    {
        /// <summary>
        /// The rise takes 1.2 s and starts 1.8 below the target spot.
        /// </summary>
        private const float RiseTime = 1.2f, Depth = 1.8f;
        private Vector3 to;
        private float born;
        private Rigidbody body;
        private bool wasKinematic;
        private BaseAI ai;

        public static void Begin(Character c)
        {
            if (c == null) return;
            var rise = c.gameObject.AddComponent<SpectralRise>();
            rise.to = c.transform.position;
            rise.born = Time.time;
            rise.body = c.GetComponent<Rigidbody>();
            if (rise.body != null)
            {
                rise.wasKinematic = rise.body.isKinematic;
                // isKinematic is true for the whole rise. Done restores it; OnDestroy clears it if
                // Done never ran.
                rise.body.isKinematic = true;   // it stands on nothing yet: gravity waits too
            }
            // No AI until it has risen.
            rise.ai = c.GetBaseAI();
            if (rise.ai != null) rise.ai.enabled = false;
            c.transform.position = rise.to - Vector3.up * Depth;
            var summon = SoulsBundle.Effect("RS_fx_SpectralRise", 3f);
            if (summon != null)
            {
                var fx = Object.Instantiate(summon, rise.to + Vector3.up * 0.05f,
                    Quaternion.identity);
                StatusFx.Tint(fx, new Color(0.4f, 0.65f, 1f, 1f));  // blue as the mark
                fx.SetActive(true);
            }
            // And the ground gives way: the spawn burst, and the wraith's own
            // voice at the moment it comes out.
            var burst = ZNetScene.instance?.GetPrefab("vfx_spawn");
            if (burst != null) Object.Instantiate(burst, rise.to, Quaternion.identity);
            var alerted = ZNetScene.instance?.GetPrefab("sfx_ghost_alerted")
                ?? ZNetScene.instance?.GetPrefab("sfx_wraith_alerted");
            if (alerted != null) Object.Instantiate(alerted, rise.to + Vector3.up, Quaternion.identity);
        }
        private void LateUpdate()
        {
            // Ease-out: most of the way first.
            float a = (Time.time - born) / RiseTime;
            if (a >= 1f) { Done(); return; }
            // Ease-out curve e = 1 - (1 - a)². At a = 0.5 (0.6 s in), e = 0.75, so the body is 1.8
            // × 0.25 = 0.45 below its spot.
            float e = 1f - (1f - a) * (1f - a);
            // Runs in LateUpdate so it overrides any movement applied earlier in the frame.
            transform.position = to - Vector3.up * Depth * (1f - e);
        }
        private void Done()
        {
            transform.position = to;
            // Velocity is cleared so nothing gathered while kinematic is carried into the landing.
            if (body != null) { body.isKinematic = wasKinematic; body.velocity = Vector3.zero; }
            if (ai != null) ai.enabled = true;
            Destroy(this);
        }
        private void OnDestroy()
        {
            // Destroyed early (defeated while rising): the body must not stay
            // kinematic, and its AI must come on.
            if (body != null && body.isKinematic && !wasKinematic) body.isKinematic = false;
            if (ai != null) ai.enabled = true;
        }
    }

    /// <summary>rs_mimic [seconds]: call your mimic to your side
    /// (devcommands).</summary>
    public class MimicCommand : ConsoleCommand
    {
        public override string Name => "rs_mimic";
        public override string Help => "summon your mimic (devcommands): rs_mimic [seconds]";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var con = Console.instance;
            if (con == null || Player.m_localPlayer == null) return;
            if (!con.IsCheatsEnabled()) { con.Print("Enable devcommands first."); return; }
            // A missing or unreadable argument gives 60 s. Zero or a negative number is accepted,
            // and the mimic then ends on its first Update.
            float life = args.Length > 0 && float.TryParse(args[0], out float s) ? s : Mimic.Lifetime;
            con.Print(Mimic.Summon(Player.m_localPlayer, life) != null ? "Mimic summoned." : "Couldn't summon the mimic.");
        }
    }
}
