// Stand-in for the game's Attack: one swing, shot or cast of a weapon, as the weapon's data describes it.
// Plain: Start pays the stamina and eitr (a weapon that needs reloading must be loaded, one that shoots ammo must have
// some); after a moment the attack triggers and strikes (melee: the characters, trees and rocks in reach in front;
// area: all around; projectile: one is launched, the ammo's if it shoots ammo, and a thrown weapon leaves the hand);
// then it is done.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal, Vertical, Projectile, None, Area, TriggerProjectile,
    }

    public enum HitPointType
    {
        Closest,
    }

    /// <summary>One thing an attack struck.</summary>
    public class HitPoint
    {
        public GameObject go;
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    private static int m_attackMask;
    private static int m_attackMaskTerrain;
    private static int m_attackMaskCharacters;

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public string m_drawAnimationState = "";
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealthPercentage;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_attackStartNoise = 10f;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public bool m_lowerDamagePerHit = true;
    public float m_lastChainDamageMultiplier = 2f;
    public bool m_multiHit = true;
    public HitPointType m_hitPointtype;
    public string m_attackOriginJoint = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_maxYAngle;
    public bool m_harvest;
    public float m_harvestRadius;
    public float m_harvestRadiusMaxLevel;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_launchAngle;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_time;
    private bool m_wasTriggered;
    private bool m_abortAttack;
    /// <summary>
    /// Fixed timings stand in here for the game's, where the trigger comes from an animation event
    /// and the attack ends with its animation.
    /// </summary>
    private const float TriggerTime = 0.3f;
    private const float Duration = 0.7f;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Starts the attack when there is stamina and eitr for it.</summary>
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        float eitr = GetAttackEitr();
        float health = GetAttackHealth();
        if (FindAmmo(character, weapon) == null && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return false;
        if (character is Player player)
        {
            if (m_requiresReload && !player.IsWeaponLoaded()) return false;
            if (stamina > 0f && !player.HaveStamina(stamina + 0.1f))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                return false;
            }
            if (eitr > 0f && !player.HaveEitr(eitr + 0.1f))
            {
                Hud.instance?.EitrBarEmptyFlash();
                return false;
            }
            player.UseStamina(stamina);
            player.UseEitr(eitr);
            if (health > 0f) player.SetHealth(player.GetHealth() - health);    // blood magic
            if (m_requiresReload) player.ResetLoadedWeapon();
        }
        character.AddNoise(m_attackStartNoise);
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform, 1f, -1, character.GetZDOID());
        m_time = 0f;
        return true;
    }

    private float GetAttackStamina()
    {
        if (m_attackStamina <= 0f || !(m_character is Player player)) return m_attackStamina;
        float use = m_attackStamina * (1f + player.GetEquipmentAttackStaminaModifier());
        player.GetSEMan().ModifyAttackStaminaUsage(m_attackStamina, ref use);
        return use;
    }

    private float GetAttackEitr() => m_attackEitr;

    /// <summary>The health a blood magic attack takes: its share of the attacker's max health.</summary>
    private float GetAttackHealth() => m_attackHealthPercentage / 100f * m_character.GetMaxHealth();

    /// <summary>The eitr this attack would cost that character with that weapon.</summary>
    public float GetAttackEitr(Humanoid character, ItemDrop.ItemData weapon)
    {
        Attack attack = weapon?.m_shared.m_attack;
        return attack != null ? attack.m_attackEitr : m_attackEitr;
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (!m_wasTriggered && !m_abortAttack && m_time >= TriggerTime)
        {
            m_wasTriggered = true;
            OnAttackTrigger();
        }
    }

    public bool IsDone() => m_abortAttack || m_time >= Duration;

    public void Stop()
    {
        m_abortAttack = true;
    }

    private void OnAttackTrigger()
    {
        m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform, 1f, -1, m_character.GetZDOID());
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
                DoMeleeAttack();
                break;
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile:
                ProjectileAttackTriggered();
                break;
        }
        if (m_consumeItem) ConsumeItem(m_weapon);
    }

    /// <summary>The weapon or ammo used up by the attack: one off its stack, or the last one out of the inventory.</summary>
    private void ConsumeItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize > 1 && item.m_stack > 1)
        {
            item.m_stack--;
            return;
        }
        m_character.UnequipItem(item, false);
        m_character.GetInventory().RemoveItem(item);
    }

    /// <summary>The ammo a weapon shoots: the equipped ammo of its kind, else the first of its kind carried; null for none.</summary>
    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        string type = weapon.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(type)) return null;
        ItemDrop.ItemData equipped = character.GetAmmoItem();
        if (equipped != null && equipped.m_shared.m_ammoType == type && character.GetInventory().ContainsItem(equipped)) return equipped;
        return character.GetInventory().GetAllItems().Find(i => i.m_shared.m_ammoType == type
            && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable));
    }

    /// <summary>Strikes every character within reach in front of the attacker.</summary>
    private void DoMeleeAttack()
    {
        WearWeapon();
        var hits = new List<HitPoint>();
        Vector3 origin = m_character.transform.position + Vector3.up * m_attackHeight;
        Vector3 forward = m_character.transform.forward;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead()) continue;
            Vector3 to = c.GetCenterPoint() - origin;
            float reach = m_attackRange + c.GetRadius() + m_attackRayWidth + m_attackRayWidthCharExtra;
            if (to.magnitude > reach) continue;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude > 0.0001f && Vector3.Angle(forward, flat) > m_attackAngle / 2f) continue;
            AddHitPoint(hits, c.gameObject, c.GetComponent<Collider>(), c.GetCenterPoint(), to.magnitude);
        }
        // Trees, rocks and whatever else breaks are struck where they stand in reach in front.
        foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!(b is IDestructible) || b is Character) continue;
            Vector3 flat = b.transform.position - m_character.transform.position;
            flat.y = 0f;
            if (flat.magnitude > m_attackRange + 0.5f || (flat.sqrMagnitude > 0.0001f && Vector3.Angle(forward, flat) > m_attackAngle / 2f)) continue;
            AddHitPoint(hits, b.gameObject, b.GetComponent<Collider>(), b.transform.position + Vector3.up * m_attackHeight, flat.magnitude);
        }
        Strike(hits);
    }

    /// <summary>Strikes every character within reach around the attacker.</summary>
    private void DoAreaAttack()
    {
        WearWeapon();
        var hits = new List<HitPoint>();
        Vector3 center = m_character.transform.position + m_character.transform.forward * m_attackOffset;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead()) continue;
            float distance = Vector3.Distance(c.transform.position, center);
            if (distance > m_attackRange + c.GetRadius()) continue;
            AddHitPoint(hits, c.gameObject, c.GetComponent<Collider>(), c.GetCenterPoint(), distance);
        }
        Strike(hits);
    }

    /// <summary>A player's weapon wears with each use.</summary>
    private void WearWeapon()
    {
        if (m_character.IsPlayer() && m_weapon.m_shared.m_useDurability)
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
    }

    private void AddHitPoint(List<HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance)
    {
        list.Add(new HitPoint { go = go, collider = collider, point = point, distance = distance });
    }

    private void Strike(List<HitPoint> hits)
    {
        // Each target takes the full hit in this stub, and m_multiHit and m_lowerDamagePerHit are
        // never read, while the game's Attack uses them to limit hits or share damage among
        // targets.
        foreach (HitPoint hp in hits)
        {
            IDestructible target = hp.go != null ? hp.go.GetComponent<IDestructible>() : null;
            if (target == null || (target is Character c && !BaseAI.IsEnemy(m_character, c))) continue;
            HitData hit = MakeHit(hp.point, (hp.point - m_character.transform.position).normalized);
            hit.m_hitCollider = hp.collider;
            target.Damage(hit);
            m_weapon.m_shared.m_hitEffect.Create(hp.point, Quaternion.identity, null, 1f, -1, m_character.GetZDOID());
            m_hitEffect.Create(hp.point, Quaternion.identity, null, 1f, -1, m_character.GetZDOID());
            m_character.AddNoise(m_attackHitNoise);
        }
        if (hits.Count > 0) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }

    private HitData MakeHit(Vector3 point, Vector3 dir, ItemDrop.ItemData ammo = null)
    {
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(),
            m_point = point,
            m_dir = dir,
            m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier,
            m_backstabBonus = m_weapon.m_shared.m_backstabBonus,
            m_staggerMultiplier = m_staggerMultiplier,
            m_dodgeable = m_weapon.m_shared.m_dodgeable,
            m_blockable = m_weapon.m_shared.m_blockable,
            m_skill = m_weapon.m_shared.m_skillType,
            m_skillRaiseAmount = m_raiseSkillAmount,
            m_toolTier = (short)m_weapon.m_shared.m_toolTier,
            m_itemLevel = (short)m_weapon.m_quality,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
        };
        if (ammo != null) hit.m_damage.Add(ammo.GetDamage());
        hit.m_damage.Modify(m_damageMultiplier * m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType));
        hit.SetAttacker(m_character);
        m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hit);
        return hit;
    }

    /// <summary>Launches the attack's projectile the way the attacker aims.</summary>
    private void ProjectileAttackTriggered()
    {
        WearWeapon();
        ItemDrop.ItemData ammo = FindAmmo(m_character, m_weapon);
        GameObject prefab = ammo?.m_shared.m_attack.m_attackProjectile ?? m_attackProjectile;
        if (prefab == null) return;
        Vector3 origin = m_character.transform.position + Vector3.up * m_attackHeight + m_character.transform.forward * m_attackOffset;
        Vector3 dir = Quaternion.AngleAxis(-m_launchAngle, m_character.transform.right) * m_character.GetAimDir(origin);
        GameObject shot = Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
        IProjectile projectile = shot.GetComponent<IProjectile>();
        projectile?.Setup(m_character, dir * m_projectileVel, m_attackHitNoise, MakeHit(origin, dir, ammo), m_weapon, ammo);
        if (ammo != null) ConsumeItem(ammo);
    }
}
