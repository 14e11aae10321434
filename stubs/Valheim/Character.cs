// Stand-in for the game's Character: the base of every creature and of the player (health, damage,
// stagger, movement values, skills and status effects). Plain: state in fields; damage, scaled by the world's
// difficulty, lowers health and kills at 0, heal raises it; a hit pushes a character with a body back. A character
// walks its move direction, falls off the ground and lands (a player taking fall damage); animation only holds its values.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, PlainsMonsters, Boss, TrainingDummy,
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public string m_bossEvent = "";
    public bool m_aiSkipTarget;
    public bool m_flying;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_swimSpeed = 2f;
    public float m_swimDepth = 1.6f;
    public float m_jumpForce = 8f;
    public float m_jumpForceForward = 2f;
    public float m_staggerDamageFactor;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public Transform m_eye;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected Rigidbody m_body;
    protected Animator m_animator;
    protected CharacterAnimEvent m_animEvent;
    protected ZSyncAnimation m_zanim;
    protected GameObject m_visual;
    protected Collider m_lowestContactCollider;

    protected float m_currentHealth;
    protected float m_maxHealth;
    protected int m_level = 1;
    protected bool m_tamed;
    protected bool m_dead;
    protected float m_staggerDamage;
    protected bool m_staggering;
    protected float m_staggerTimer;
    protected float m_freezeTimer;
    protected bool m_pvp;
    protected float m_noise;
    protected Transform m_tempParent;

    protected HitData m_lastHit;
    protected Heightmap.Biome m_lastBiome;
    protected Heightmap m_lastHeightmap;

    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected Quaternion m_lookYaw = Quaternion.identity;
    protected Vector3 m_rootMotion;
    protected Vector3 m_currentVel;
    protected Vector3 m_pushForce;
    protected Vector3 m_groundContactNormal = Vector3.up;
    protected Vector3 m_groundContactPoint;
    protected Vector3 m_lastGroundHeight;
    protected Vector3 m_lastDeepSnowWalkPos;
    protected Vector3 m_lastSnowPieceRemove;
    protected bool m_groundContact = true;
    protected bool m_blocking;
    protected bool m_running;
    protected bool m_walking;
    protected bool m_sliding;
    protected bool m_skating;
    protected bool m_iceShoes;
    protected bool m_wallRunning;
    protected float m_jumpTimer;
    protected float m_lastGroundTouch;
    protected float m_maxAirAltitude = -10000f;
    protected float m_lavaHeatLevel;
    protected float m_slideAngle = 45f;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_seman = new SEMan(this, m_nview);
        m_maxHealth = m_health;
        m_currentHealth = m_health;
        // The world's enemy speed and size.
        if (!IsPlayer() && Game.m_enemySpeedSize != 1f)
        {
            transform.localScale *= Game.m_enemySpeedSize;
            m_walkSpeed *= Game.m_enemySpeedSize;
            m_speed *= Game.m_enemySpeedSize;
            m_runSpeed *= Game.m_enemySpeedSize;
            m_crouchSpeed *= Game.m_enemySpeedSize;
            m_swimSpeed *= Game.m_enemySpeedSize;
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    /// <summary>The character's physics step, which the game's updater runs for every character.</summary>
    public virtual void CustomFixedUpdate(float dt)
    {
        if (m_dead) return;
        if (m_freezeTimer > 0f) m_freezeTimer -= dt;
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer -= dt;
            if (m_staggerTimer <= 0f) m_staggering = false;
        }
        // The stagger damage taken fades, a full stagger's worth in 5 s.
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * m_staggerDamageFactor / 5f * dt);
        m_seman.Update(dt);
        UpdateSwimming(dt);
        UpdateLava(dt);
        UpdatePushback(dt);
        UpdateMotion(dt);
        UpdateGroundContact(dt);
        CheckDeath();
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static bool InInterior(Vector3 position) => position.y > 3000f;

    public bool InInterior() => InInterior(transform.position);

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public virtual bool IsPlayer() => false;

    public bool IsBoss() => m_boss;

    public Faction GetFaction() => m_faction;

    public virtual string GetHoverName() => m_name;

    public BaseAI GetBaseAI() => m_baseAI;

    public SEMan GetSEMan() => m_seman;

    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        m_level = level;
        SetMaxHealth(m_health * level);
        SetHealth(GetMaxHealth());
    }

    public bool IsTamed() => m_tamed;

    /// <summary>Tamed or not; the ZDO keeps it too, where the server reads it.</summary>
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public bool IsPVPEnabled() => m_pvp;

    public bool IsDead() => m_dead;

    public float GetHealth() => m_currentHealth;

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Min(health, GetMaxHealth());
        if (m_currentHealth < 0f) m_currentHealth = 0f;
    }

    public float GetMaxHealth() => m_maxHealth;

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_currentHealth > health) m_currentHealth = health;
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f) return;
        RPC_Heal(0L, hp, showText);
    }

    protected void RPC_Heal(long sender, float hp, bool showText)
    {
        if (m_dead) return;
        float before = m_currentHealth;
        SetHealth(m_currentHealth + hp);
        if (showText && m_currentHealth > before && DamageText.instance != null)
            DamageText.instance.ShowText(DamageText.TextType.Normal, GetTopPoint(), "+" + (m_currentHealth - before).ToString("0"), IsPlayer());
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    /// <summary>A hit on this character: delivered at once to <see cref="RPC_Damage"/>, as the owner would.</summary>
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        RPC_Damage(0L, hit);
    }

    protected void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || hit == null) return;
        Character attacker = hit.GetAttacker();
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        // The world's difficulty: a creature takes less with more players near, a player's hit and a creature's are scaled
        // by the world's damage rates.
        if (Game.instance != null)
        {
            if (!IsPlayer()) hit.ApplyModifier(Game.instance.GetDifficultyDamageScaleEnemy(transform.position));
            if (attacker != null && !attacker.IsPlayer())
            {
                hit.ApplyModifier(Game.instance.GetDifficultyDamageScalePlayer(transform.position));
                hit.ApplyModifier(Game.m_enemyDamageRate);
            }
            else if (attacker != null && !IsPlayer()) hit.ApplyModifier(Game.m_playerDamageRate);
        }
        // A block takes off what it can; what is left of the hit still lands. Blocked or not, the hit pushes.
        bool blocked = hit.m_blockable && IsBlocking() && BlockAttack(hit, attacker);
        ApplyPushback(hit);
        if (blocked && hit.GetTotalDamage() <= 0f) return;
        hit.ApplyResistance(m_damageModifiers);
        DamageArmorDurability(hit);
        hit.ApplyArmor(GetBodyArmor());
        AddStaggerDamage(hit.m_damage.GetTotalDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        m_lastHit = hit;
        ApplyDamage(hit, true, true);
    }

    /// <summary>
    /// A hit pushes the character the way it goes, by its push force over the body's mass (a character without a body
    /// stands); a stronger push takes the place of a weaker one under way.
    /// </summary>
    private void ApplyPushback(HitData hit)
    {
        if (hit.m_pushForce == 0f || m_body == null) return;
        Vector3 push = hit.m_dir * (hit.m_pushForce / m_body.mass);
        push.y = 0f;
        if (m_pushForce.magnitude < push.magnitude) m_pushForce = push;
    }

    public virtual bool IsDodgeInvincible() => false;

    public virtual bool IsBlocking() => m_blocking;

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    public virtual float GetBodyArmor() => 0f;

    /// <summary>What is worn wears with a hit (a creature wears nothing).</summary>
    protected virtual void DamageArmorDurability(HitData hit) { }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        SetHealth(m_currentHealth - damage);
        if (showDamageText && DamageText.instance != null)
            DamageText.instance.ShowText(DamageText.TextType.Normal, hit.m_point, damage.ToString("0"), IsPlayer());
        CheckDeath();
    }

    protected void AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        if (m_staggerDamageFactor <= 0f) return;
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor)
        {
            m_staggerDamage = 0f;
            Stagger(forceDirection);
        }
    }

    public float GetStaggerPercentage()
    {
        float limit = GetMaxHealth() * m_staggerDamageFactor;
        return limit > 0f ? Mathf.Clamp01(m_staggerDamage / limit) : 0f;
    }

    public void Stagger(Vector3 forceDirection) { RPC_Stagger(0L, forceDirection); }

    protected void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (m_dead) return;
        m_staggering = true;
        m_staggerTimer = 1f;
    }

    public bool IsStaggering() => m_staggering;

    protected void CheckDeath()
    {
        if (m_dead || m_currentHealth > 0f) return;
        OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        // A kill by a player is reported to that player's game.
        if (!IsPlayer() && m_lastHit?.GetAttacker() is Player && ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_RegisterKill", m_name, m_boss ? 1 : 0);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        Tameable tameable = GetComponent<Tameable>();
        if (tameable != null) tameable.OnDeath();
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    /// <summary>A hit's pause: the character and its animation stand still for a moment.</summary>
    public void FreezeFrame(float duration)
    {
        m_freezeTimer = duration;
        if (m_animEvent != null) m_animEvent.FreezeFrame(duration);
    }

    public virtual bool InAttack() => false;

    public virtual bool HaveEitr(float amount = 0f) => true;

    public virtual bool InDodge() => false;

    public bool IsSneaking() => IsCrouching() && IsOnGround();

    public virtual bool IsCrouching() => false;

    public bool IsRunning() => m_running;

    public bool IsOnGround() => m_groundContact;

    public bool IsFlying() => m_flying;

    public bool IsSwimming() => InWater() && GetLiquidLevel() - transform.position.y > m_swimDepth;

    public bool InWater() => GetLiquidLevel() > transform.position.y;

    public float GetLiquidLevel() => -10000f;

    public bool IsOnHeightmap() => m_lastHeightmap != null;

    public void AddNoise(float range)
    {
        float noise = range;
        m_seman.ModifyNoise(range, ref noise);
        m_noise = Mathf.Max(m_noise, noise);
    }

    public Vector3 GetVelocity() => m_currentVel;

    public Vector3 GetMoveDir() => m_moveDir;

    public Vector3 GetLookDir() => m_lookDir;

    public void SetLookDir(Vector3 dir, float turnSpeed = 0f)
    {
        if (dir.sqrMagnitude <= 0.001f) return;
        m_lookDir = dir.normalized;
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude > 0.001f) m_lookYaw = Quaternion.LookRotation(flat);
    }

    public void AddRootMotion(Vector3 vel) { m_rootMotion += vel; }

    public void ForceJump(Vector3 vel, bool effects = true)
    {
        m_currentVel = vel;
        m_groundContact = false;
    }

    public void Jump(bool force = false)
    {
        if (!force && !IsOnGround() || !OnJump()) return;
        ForceJump(Vector3.up * m_jumpForce + m_moveDir * m_jumpForceForward);
    }

    /// <summary>What a jump costs, paid as it starts; false when it can't be paid.</summary>
    protected virtual bool OnJump() => true;

    protected void OnAutoJump() { }

    protected float GetSlideAngle() => m_slideAngle;

    /// <summary>Walks the move direction at the running or walking speed: the body carries it (without one, the
    /// character steps); root motion moves the character as it comes.</summary>
    protected void UpdateMotion(float dt)
    {
        if (m_freezeTimer > 0f) return;
        transform.position += m_rootMotion;
        m_rootMotion = Vector3.zero;
        // Off the ground, gravity pulls it down.
        float fall = m_groundContact ? 0f : m_currentVel.y + Physics.gravity.y * dt;
        m_currentVel = m_moveDir * (m_running ? m_runSpeed * GetRunSpeedFactor() : m_speed * GetJogSpeedFactor()) + Vector3.up * fall + m_pushForce;
        if (m_body != null && !m_body.isKinematic) m_body.velocity = m_currentVel;
        else transform.position += m_currentVel * dt;
    }

    /// <summary>A push dies away, 100 m/s each second.</summary>
    private void UpdatePushback(float dt)
    {
        m_pushForce = Vector3.ClampMagnitude(m_pushForce, Mathf.Max(0f, m_pushForce.magnitude - 100f * dt));
    }

    protected virtual float GetJogSpeedFactor() => 1f;

    protected virtual float GetRunSpeedFactor() => 1f;

    /// <summary>
    /// The ground under its feet: a character that leaves it (a jump, or no ground under it out in the world) falls
    /// until it is on the ground below again; there a player takes the fall's damage, from 4 m up to 100 at 20 m.
    /// Flying creatures and dungeons (no floors here) are left as they are.
    /// </summary>
    private void UpdateGroundContact(float dt)
    {
        if (m_flying || InInterior() || !GroundBelow(out float ground)) return;
        Vector3 pos = transform.position;
        if (!m_groundContact)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
            if (pos.y > ground || m_maxAirAltitude <= ground) return;
            transform.position = new Vector3(pos.x, ground, pos.z);
            m_currentVel.y = 0f;
            if (m_body != null) m_body.velocity = new Vector3(m_body.velocity.x, 0f, m_body.velocity.z);
            m_groundContact = true;
        }
        else if (pos.y - ground > 0.3f)
        {
            m_groundContact = false;
            return;
        }
        float height = m_maxAirAltitude - transform.position.y;
        m_maxAirAltitude = transform.position.y;
        if (!IsPlayer() || height <= 4f) return;
        var hit = new HitData { m_point = transform.position, m_dir = Vector3.down, m_hitType = HitData.HitType.Fall };
        hit.m_damage.m_damage = Mathf.Clamp01((height - 4f) / 16f) * 100f;
        Damage(hit);
    }

    /// <summary>The top of what is under the character's feet (not itself, not a trigger), if anything is.</summary>
    private bool GroundBelow(out float height)
    {
        height = 0f;
        foreach (RaycastHit h in Physics.SphereCastAll(transform.position + Vector3.up * 0.5f, 0f, Vector3.down, 10000f))
        {
            if (h.collider.isTrigger || h.collider.transform.IsChildOf(transform)) continue;
            height = h.point.y;
            return true;
        }
        return false;
    }

    protected void UpdateSwimming(float dt) { }

    protected void UpdateLava(float dt) { }

    protected void UpdateEyeRotation()
    {
        if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(m_lookDir);
    }

    public void SetTempParent(Transform t) { m_tempParent = t; }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() / 2f);

    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();

    public Vector3 GetHeadPoint() => m_eye != null ? m_eye.position : GetTopPoint();

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * (GetHeight() * 0.9f);

    public float GetHeight() => GetComponent<CapsuleCollider>().height;

    public float GetRadius() => GetComponent<CapsuleCollider>().radius;

    public virtual float GetEquipmentMovementModifier() => 0f;

    public virtual Skills GetSkills() => null;

    public float GetSkillFactor(Skills.SkillType skill)
    {
        Skills skills = GetSkills();
        return skills != null ? skills.GetSkillFactor(skill) : 0f;
    }

    public float GetSkillLevel(Skills.SkillType skill)
    {
        Skills skills = GetSkills();
        return skills != null ? skills.GetSkillLevel(skill) : 0f;
    }

    /// <summary>How well a hit lands: by the skill, and for a creature without skills 0.87 to 1.</summary>
    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        if (GetSkills() == null) return Mathf.Sqrt(Random.Range(0.75f, 1f));
        float factor = GetSkillFactor(skill);
        return Mathf.Lerp(0.4f + factor * 0.6f, 1f, Random.Range(0f, 1f) * factor);
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        GetSkills()?.RaiseSkill(skill, value);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}
