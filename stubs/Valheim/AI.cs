// Stand-in for the game's creature behaviour: BaseAI (who is an enemy, alerts, moving as its status effects let it),
// MonsterAI (hunts the closest enemy and attacks it with its weapon once each attack interval, a shooter from its
// weapon's range, eats, follows, sleeps), AnimalAI (flees),
// Tameable (feeding and taming), Procreation, Growup, EggGrow, Sadle (riding), CharacterDrop and DropTable (loot), and
// Valkyrie.
// Plain: small obvious steps each update, on this machine.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 30f;
    public float m_hearRange = 10f;
    public bool m_randomFly;

    protected Character m_character;
    protected ZNetView m_nview;
    protected Tameable m_tamable;
    protected bool m_alerted;
    protected bool m_huntPlayer;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_tamable = GetComponent<Tameable>();
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    /// <summary>One step of thinking; false when this machine doesn't run the creature.</summary>
    protected virtual bool UpdateAI(float dt)
    {
        return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    }

    /// <summary>Enemies stand on opposite sides: players and their tamed creatures against the rest.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsPlayer() && b.IsPlayer()) return a.IsPVPEnabled() && b.IsPVPEnabled();
        bool aPlayers = a.IsPlayer() || a.IsTamed() || a.GetFaction() == Character.Faction.Players;
        bool bPlayers = b.IsPlayer() || b.IsTamed() || b.GetFaction() == Character.Faction.Players;
        return aPlayers != bPlayers;
    }

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    /// <summary>True when a creature's senses reach the character.</summary>
    public static bool InStealthRange(Character me)
    {
        foreach (BaseAI ai in s_instances)
        {
            if (ai.m_character == null || !IsEnemy(me, ai.m_character)) continue;
            if (Vector3.Distance(ai.transform.position, me.transform.position) < ai.m_viewRange) return true;
        }
        return false;
    }

    public bool IsAlerted() => m_alerted;

    protected void SetAlerted(bool alert) { m_alerted = alert; }

    /// <summary>
    /// This stub always answers false, while the game's BaseAI returns the creature's configured
    /// aggravatable setting.
    /// </summary>
    public bool IsAggravatable() => false;

    public virtual bool HaveTarget() => false;

    public virtual Character GetTargetCreature() => null;

    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }

    /// <summary>
    /// This stub's body is empty, so the creature keeps its position and heading, while the game's
    /// BaseAI halts the creature's movement.
    /// </summary>
    public void StopMoving() { }

    /// <summary>Steps toward the point, at the speed its status effects leave; true once within the distance.</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist) return true;
        float speed = run ? m_character.m_runSpeed : m_character.m_walkSpeed;
        m_character.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, to.normalized);
        transform.position += to.normalized * Mathf.Min(speed * dt, to.magnitude - dist);
        transform.rotation = Quaternion.LookRotation(to);
        return to.magnitude - speed * dt <= dist;
    }

    /// <summary>Steps away from the point.</summary>
    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f) away = transform.forward;
        return MoveTo(dt, transform.position + away.normalized * 10f, 0f, true);
    }

    /// <summary>The closest enemy within sight.</summary>
    protected Character FindEnemy()
    {
        // Only distance and hearing range are tested here, while the game's creatures also need a
        // clear line of sight to spot an enemy.
        Character best = null;
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || c.m_aiSkipTarget || !IsEnemy(c)) continue;
            if (c.IsPlayer() && !m_huntPlayer && !m_alerted
                && Vector3.Distance(c.transform.position, transform.position) > m_hearRange) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist)
            {
                best = c;
                bestDist = d;
            }
        }
        return best;
    }
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;

    private Character m_targetCreature;
    private GameObject m_follow;
    private bool m_sleeping;
    private bool m_despawnInDay;
    private bool m_eventCreature;
    private float m_consumeSearchTimer;
    private float m_timeSinceAttacking = 999f;

    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt) || m_sleeping) return false;
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        m_timeSinceAttacking += dt;
        if (m_tamable != null && m_tamable.IsHungry()) UpdateConsumeItem(dt);
        if (m_targetCreature != null)
        {
            SetAlerted(true);
            // A shooter keeps to its weapon's range; a melee attacker comes into its swing's reach.
            float reach = 1.5f;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            if (weapon != null) reach = weapon.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile
                ? weapon.m_shared.m_aiAttackRange : weapon.m_shared.m_attack.m_attackRange;
            if (MoveTo(dt, m_targetCreature.transform.position, reach, true) && humanoid != null)
            {
                transform.rotation = Quaternion.LookRotation(new Vector3(m_targetCreature.transform.position.x - transform.position.x, 0f,
                    m_targetCreature.transform.position.z - transform.position.z).normalized + transform.forward * 0.001f);
                if (weapon != null && m_timeSinceAttacking >= weapon.m_shared.m_aiAttackInterval && humanoid.StartAttack(m_targetCreature, false))
                    m_timeSinceAttacking = 0f;
            }
            return true;
        }
        if (m_follow != null) MoveTo(dt, m_follow.transform.position, 3f, false);
        return true;
    }

    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        canSeeTarget = m_targetCreature != null;
        canHearTarget = canSeeTarget;
    }

    /// <summary>A hungry tameable creature eats a liked item lying near it.</summary>
    private void UpdateConsumeItem(float dt)
    {
        m_consumeSearchTimer -= dt;
        if (m_consumeSearchTimer > 0f || m_consumeItems.Count == 0) return;
        m_consumeSearchTimer = m_consumeSearchInterval;
        foreach (ItemDrop drop in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(drop.transform.position, transform.position) > m_consumeSearchRange) continue;
            if (!m_consumeItems.Exists(c => c != null && c.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)) continue;
            drop.RemoveOne();
            m_tamable.OnConsumedItem(drop);
            return;
        }
    }

    public override bool HaveTarget() => m_targetCreature != null;

    public override Character GetTargetCreature() => m_targetCreature;

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go) { m_follow = go; }

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
    }

    public void SetDespawnInDay(bool despawn) { m_despawnInDay = despawn; }

    public void SetEventCreature(bool set) { m_eventCreature = set; }

    private void Sleep() { m_sleeping = true; }

    private void Wakeup() { m_sleeping = false; }
}

public class AnimalAI : BaseAI
{
    private Character m_target;

    /// <summary>An animal that meets an enemy runs from it.</summary>
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_target == null || m_target.IsDead()) m_target = FindEnemy();
        if (m_target == null) return true;
        SetAlerted(true);
        Flee(dt, m_target.transform.position);
        return true;
    }

    public override bool HaveTarget() => m_target != null;

    public override Character GetTargetCreature() => m_target;
}

/// <summary>A creature that can be fed and tamed.</summary>
public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_commandable;
    public float m_tamingSpeedMultiplierRange = 60f;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;

    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;
    private float m_lastFed = -10000f;
    private float m_remainingTime = -1f;
    private bool m_haveSaddle;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        m_remainingTime = m_tamingTime;
    }

    /// <summary>While fed, taming goes on; once it's done the creature is tamed.</summary>
    private void Update()
    {
        if (m_character == null || m_character.IsTamed() || IsHungry()) return;
        DecreaseRemainingTime(Time.deltaTime);
        if (m_remainingTime <= 0f) Tame();
    }

    public bool IsHungry() => Time.time - m_lastFed > m_fedDuration;

    internal void OnConsumedItem(ItemDrop item)
    {
        m_lastFed = Time.time;
        m_sootheEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
    }

    private void DecreaseRemainingTime(float time)
    {
        m_remainingTime -= time;
    }

    public float GetRemainingTime() => Mathf.Max(0f, m_remainingTime);

    /// <summary>Tames every tameable creature within the radius at once.</summary>
    public static void TameAllInArea(Vector3 point, float radius)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            Tameable tameable = c.GetComponent<Tameable>();
            if (tameable != null && Vector3.Distance(c.transform.position, point) < radius) tameable.Tame();
        }
    }

    private void Tame()
    {
        if (m_character == null || m_character.IsTamed()) return;
        if (m_monsterAI != null) m_monsterAI.MakeTame();
        else m_character.SetTamed(true);
        m_tamedEffect.Create(m_character.transform.position, m_character.transform.rotation);
    }

    public string GetHoverText()
    {
        if (m_character == null) return "";
        string text = m_character.GetHoverName();
        if (m_character.IsTamed()) return text + " ( $hud_tame, " + (IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy") + " )";
        int percent = (int)((1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)) * 100f);
        return percent > 0 ? text + " ( $hud_tameness " + percent + "% )" : text;
    }

    /// <summary>Petting a tamed creature; a commandable one follows (or stops following) whoever pets it.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_character == null || !m_character.IsTamed() || hold) return false;
        m_petEffect.Create(m_character.transform.position, m_character.transform.rotation);
        if (m_commandable && m_monsterAI != null)
            m_monsterAI.SetFollowTarget(m_monsterAI.GetFollowTarget() == null ? user.gameObject : null);
        return true;
    }

    internal void SetSaddle(bool enabled)
    {
        m_haveSaddle = enabled;
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }

    public bool HaveRider() => m_saddle != null && m_saddle.HaveValidUser();

    /// <summary>The saddle comes off as an item beside the user.</summary>
    private bool DropSaddle(Vector3 userPoint)
    {
        if (!m_haveSaddle) return false;
        SetSaddle(false);
        if (m_saddleItem != null)
        {
            Vector3 dir = (userPoint - transform.position).normalized;
            Instantiate(m_saddleItem.gameObject, transform.position + dir + Vector3.up, Quaternion.identity);
        }
        return true;
    }

    internal void OnDeath()
    {
        DropSaddle(transform.position);
    }
}

/// <summary>Tamed creatures near a partner now and then have young.</summary>
public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public GameObject m_offspring;

    private Character m_character;
    private float m_timer;
    private float m_pregnantUntil = -1f;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        Procreate();
    }

    private void Procreate()
    {
        if (m_character == null || !m_character.IsTamed()) return;
        if (m_pregnantUntil >= 0f)
        {
            if (Time.time < m_pregnantUntil) return;
            m_pregnantUntil = -1f;
            if (m_offspring != null) Instantiate(m_offspring, transform.position + transform.forward, transform.rotation);
            return;
        }
        if (Random.value <= m_pregnancyChance) m_pregnantUntil = Time.time + m_pregnancyDuration;
    }
}

/// <summary>A young creature that becomes its grown form after a time.</summary>
public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    private float m_born;

    private void Awake()
    {
        m_born = Time.time;
    }

    private void Update()
    {
        GrowUpdate();
    }

    private void GrowUpdate()
    {
        if (Time.time - m_born < m_growTime) return;
        if (m_grownPrefab != null)
        {
            GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
            Character before = GetComponent<Character>();
            Character after = grown.GetComponent<Character>();
            if (before != null && after != null) after.SetTamed(before.IsTamed());
        }
        Destroy(gameObject);
    }
}

/// <summary>An egg that hatches after a time.</summary>
public class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed;

    private float m_laid;

    private void Awake()
    {
        m_laid = Time.time;
    }

    private void Update()
    {
        GrowUpdate();
    }

    private void GrowUpdate()
    {
        if (Time.time - m_laid < m_growTime) return;
        if (m_grownPrefab != null)
        {
            GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
            Character c = grown.GetComponent<Character>();
            if (c != null && m_tamed) c.SetTamed(true);
        }
        Destroy(gameObject);
    }
}

/// <summary>The saddle of a tamed creature: a rider sits on it and steers, spending its stamina.</summary>
public class Sadle : MonoBehaviour
{
    public enum Speed
    {
        Stop, Walk, Run,
    }

    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public EffectList m_drownEffects = new EffectList();
    public Sprite m_mountIcon;

    private ZNetView m_nview;
    private Character m_character;
    private Tameable m_tambable;
    private Player m_user;
    private Speed m_speed;
    private float m_stamina;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_character = GetComponentInParent<Character>();
        m_tambable = GetComponentInParent<Tameable>();
        m_stamina = m_maxStamina;
    }

    private void FixedUpdate()
    {
        if (m_user != null) UpdateRiding(Time.fixedDeltaTime);
        else UseStamina(-m_staminaRegen * Time.fixedDeltaTime);
    }

    public float GetStamina() => m_stamina;

    public bool HaveValidUser() => m_user != null && !m_user.IsDead();

    /// <summary>The user mounts (or dismounts) the creature.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        if (m_user == player)
        {
            player.AttachStop();
            m_user = null;
            return true;
        }
        if (m_user != null || Vector3.Distance(player.transform.position, transform.position) > m_maxUseRange) return false;
        m_user = player;
        player.AttachStart(m_attachPoint != null ? m_attachPoint : transform, null, false, false, false, m_attachAnimation, m_detachOffset);
        return true;
    }

    /// <summary>The creature moves at the rider's speed; running drains its stamina.</summary>
    private void UpdateRiding(float dt)
    {
        if (!HaveValidUser())
        {
            m_user = null;
            return;
        }
        m_speed = m_user.IsRunning() ? Speed.Run : m_user.GetMoveDir().sqrMagnitude > 0f ? Speed.Walk : Speed.Stop;
        if (m_speed == Speed.Run && m_stamina <= 0f) m_speed = Speed.Walk;
        if (m_speed == Speed.Run) UseStamina(m_runStaminaDrain * dt);
        else UseStamina(-(m_tambable != null && m_tambable.IsHungry() ? m_staminaRegenHungry : m_staminaRegen) * dt);
        if (m_character != null && m_speed != Speed.Stop)
        {
            float speed = m_speed == Speed.Run ? m_character.m_runSpeed : m_character.m_walkSpeed;
            m_character.transform.position += m_user.GetMoveDir() * speed * dt;
        }
    }

    private void UseStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina - v, 0f, m_maxStamina);
    }
}

/// <summary>What a creature leaves when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    /// <summary>Rolls each drop: its chance, then an amount between its bounds.</summary>
    private List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance) continue;
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    /// <summary>The rolled drops appear where the creature fell.</summary>
    internal void OnDeath()
    {
        Vector3 center = m_character != null ? m_character.GetCenterPoint() : transform.position;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            for (int i = 0; i < drop.Value; i++)
            {
                GameObject go = Instantiate(drop.Key, center + Random.insideUnitSphere * 0.5f, Quaternion.identity);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item == null) continue;
                item.m_itemData.m_stack = Mathf.Min(drop.Value - i, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize));
                i += item.m_itemData.m_stack - 1;
            }
        }
    }
}

/// <summary>A table of what a container, rock or tree may give, rolled a number of times.</summary>
[System.Serializable]
public class DropTable
{
    [System.Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>Each roll picks one entry by weight; an entry gives its stack of copies.</summary>
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return list;
        int rolls = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls; i++)
        {
            DropData data = Pick();
            if (data.m_item == null) continue;
            int stack = Random.Range(data.m_stackMin, data.m_stackMax + 1);
            for (int n = 0; n < stack; n++) list.Add(data.m_item);
        }
        return list;
    }

    /// <summary>The same rolls, as item stacks.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var list = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return list;
        int rolls = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls; i++)
        {
            DropData data = Pick();
            ItemDrop drop = data.m_item != null ? data.m_item.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = data.m_item;
            item.m_stack = Mathf.Max(1, Random.Range(data.m_stackMin, data.m_stackMax + 1));
            list.Add(item);
        }
        return list;
    }

    private DropData Pick()
    {
        float total = 0f;
        foreach (DropData d in m_drops) total += d.m_weight;
        float roll = Random.Range(0f, total);
        foreach (DropData d in m_drops)
        {
            roll -= d.m_weight;
            if (roll <= 0f) return d;
        }
        return m_drops[m_drops.Count - 1];
    }
}

/// <summary>The valkyrie that flies a new player to the world's start.</summary>
public class Valkyrie : MonoBehaviour
{
    public Transform m_attachPoint;
    public Vector3 m_attachOffset;
    public float m_flyTime = 5f;

    private float m_timer;

    private void Awake()
    {
        m_timer = 0f;
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer > m_flyTime) Destroy(gameObject);
    }
}
