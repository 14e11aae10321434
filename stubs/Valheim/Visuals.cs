// Stand-in for the game's effects and visuals: EffectList (prefabs spawned for an event), VisEquipment
// (the item models a character shows), CharacterAnimEvent (animation events and hit pauses), FootStep,
// WeaponLoadState, MeleeWeaponTrail, and Projectile. Plain: rendering and animation only hold
// their values; effects and item models are spawned as objects; a projectile flies and hits what it meets.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        if (m_effectPrefabs == null) return false;
        foreach (EffectData e in m_effectPrefabs)
            if (e != null && e.m_enabled && e.m_prefab != null) return true;
        return false;
    }

    /// <summary>Spawns each enabled prefab at the spot, under the parent when it asks to be attached.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (e.m_scale) go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>Shows the models of the items a character holds and wears.</summary>
public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_backTool;
    public SkinnedMeshRenderer m_bodyModel;

    private int m_leftItem;
    private int m_rightItem;
    private int m_leftItemVariant;
    private int m_rightItemQuality;
    private int m_leftItemQuality;
    private int m_currentLeftItemHash;
    private int m_currentRightItemHash;
    private int m_currentLeftItemVariant;
    private int m_currentLeftItemQuality;
    private int m_currentRightItemQuality;
    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
    private GameObject m_leftBackItemInstance;
    private GameObject m_rightBackItemInstance;
    private bool m_weaponTrails = true;

    /// <summary>What the hands should hold: the hash of each item's prefab name, 0 for none.</summary>
    internal void SetHandItems(ItemDrop.ItemData right, ItemDrop.ItemData left)
    {
        m_rightItem = right != null && right.m_dropPrefab != null ? right.m_dropPrefab.name.GetStableHashCode() : 0;
        m_rightItemQuality = right != null ? right.m_quality : 0;
        m_leftItem = left != null && left.m_dropPrefab != null ? left.m_dropPrefab.name.GetStableHashCode() : 0;
        m_leftItemVariant = left != null ? left.m_variant : 0;
        m_leftItemQuality = left != null ? left.m_quality : 0;
        UpdateVisuals();
    }

    private void LateUpdate()
    {
        UpdateVisuals();
    }

    private void UpdateVisuals()
    {
        if (m_currentRightItemHash != m_rightItem || m_currentRightItemQuality != m_rightItemQuality)
        {
            if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
            m_currentRightItemHash = m_rightItem;
            m_currentRightItemQuality = m_rightItemQuality;
            m_rightItemInstance = m_rightItem != 0 ? AttachItem(m_rightItem, 0, m_rightHand != null ? m_rightHand : transform) : null;
        }
        if (m_currentLeftItemHash != m_leftItem || m_currentLeftItemVariant != m_leftItemVariant || m_currentLeftItemQuality != m_leftItemQuality)
        {
            if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
            m_currentLeftItemHash = m_leftItem;
            m_currentLeftItemVariant = m_leftItemVariant;
            m_currentLeftItemQuality = m_leftItemQuality;
            m_leftItemInstance = m_leftItem != 0 ? AttachItem(m_leftItem, m_leftItemVariant, m_leftHand != null ? m_leftHand : transform) : null;
        }
    }

    /// <summary>A copy of the item's "attach" model (or an empty holder) under the joint.</summary>
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        Transform model = prefab.transform.Find("attach");
        GameObject go = model != null ? Instantiate(model.gameObject, joint) : new GameObject(prefab.name);
        if (model == null) go.transform.SetParent(joint, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }

    /// <summary>The item hung on the back, as a sheathed weapon is.</summary>
    private GameObject AttachBackItem(int hash, int variant, bool rightHand, int quality)
    {
        GameObject go = AttachItem(hash, variant, m_backTool != null ? m_backTool : transform, false, true);
        if (rightHand)
        {
            if (m_rightBackItemInstance != null) Destroy(m_rightBackItemInstance);
            m_rightBackItemInstance = go;
        }
        else
        {
            if (m_leftBackItemInstance != null) Destroy(m_leftBackItemInstance);
            m_leftBackItemInstance = go;
        }
        return go;
    }

    public void SetWeaponTrails(bool enabled)
    {
        m_weaponTrails = enabled;
        foreach (MeleeWeaponTrail trail in GetComponentsInChildren<MeleeWeaponTrail>(true)) trail.Emit = enabled;
    }
}

/// <summary>Takes the animator's events for a character, and holds a hit's pause.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;
    private float m_pauseTimer;
    private float m_pauseSpeed = 1f;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>While paused the animator stands still; then it runs on.</summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_animator == null) return;
        if (m_pauseTimer > 0f)
        {
            m_pauseTimer -= fixedDeltaTime;
            m_animator.speed = 0f;
            if (m_pauseTimer <= 0f) m_animator.speed = m_pauseSpeed;
        }
    }

    public void FreezeFrame(float delay)
    {
        if (m_pauseTimer <= 0f && m_animator != null) m_pauseSpeed = m_animator.speed;
        m_pauseTimer = delay;
    }

    /// <summary>
    /// An empty body in this stub, so no inverse kinematics runs; the game's class uses this hook
    /// to turn the character's head toward where it looks and to place its feet.
    /// </summary>
    private void OnAnimatorIK(int layerIndex) { }

    private void UpdateHeadRotation(float dt) { }
}

/// <summary>Footsteps: the feet, and a step when one lands.</summary>
public class FootStep : MonoBehaviour
{
    public Transform[] m_feet = new Transform[0];

    private int m_steps;
    private float m_lastStepTime;

    /// <summary>
    /// This stub only counts the step and records its time. The game's FootStep spawns step
    /// effects, sound and particles, that match the ground the foot lands on.
    /// </summary>
    private void OnFoot(Transform foot)
    {
        m_steps++;
        m_lastStepTime = Time.time;
    }
}

/// <summary>A weapon that is loaded before it fires (a crossbow): its loaded and unloaded models.</summary>
public class WeaponLoadState : MonoBehaviour
{
    public GameObject m_loaded;
    public GameObject m_unloaded;
}

/// <summary>The trail behind a swung weapon, from its base to its tip.</summary>
public class MeleeWeaponTrail : MonoBehaviour
{
    public static List<MeleeWeaponTrail> Instances = new List<MeleeWeaponTrail>();

    [SerializeField] private bool _emit = true;
    [SerializeField] private float _emitTime;
    [SerializeField] private Material _material;
    [SerializeField] private float _lifeTime = 1f;
    [SerializeField] private Color[] _colors = new Color[0];
    [SerializeField] private float[] _sizes = new float[0];
    [SerializeField] private float _minVertexDistance = 0.1f;
    [SerializeField] private float _maxVertexDistance = 10f;
    [SerializeField] private float _maxAngle = 3f;
    [SerializeField] private int subdivisions = 4;
    [SerializeField] private Transform _base;
    [SerializeField] private Transform _tip;

    private readonly List<Vector3> m_points = new List<Vector3>();

    public bool Emit
    {
        get => _emit;
        set => _emit = value;
    }

    private void OnEnable() { Instances.Add(this); }

    private void OnDisable() { Instances.Remove(this); }

    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>While emitting, the tip's path is kept.</summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!_emit || _tip == null)
        {
            m_points.Clear();
            return;
        }
        if (m_points.Count == 0 || Vector3.Distance(m_points[m_points.Count - 1], _tip.position) >= _minVertexDistance)
            m_points.Add(_tip.position);
    }
}

/// <summary>A thrown or shot object: it flies, falls, and hits the first character it reaches.</summary>
public class Projectile : MonoBehaviour, IProjectile
{
    public float m_gravity;
    public float m_rayRadius;
    public float m_ttl = 4f;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public ItemDrop.ItemData m_spawnItem;
    public bool m_respawnItemOnHit = true;

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private bool m_didHit;
    private bool m_didBounce;
    private float m_timer;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (item != null && m_respawnItemOnHit) m_spawnItem = item.Clone();
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    /// <summary>
    /// In this stub a hit is only a character whose centre lies within m_rayRadius plus its own
    /// radius, so ground, buildings and water are never hit and a fast projectile can pass through
    /// a target between steps. The game's projectile casts a ray of m_rayRadius along its path
    /// against colliders.
    /// </summary>
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_didHit) return;
        m_timer += dt;
        if (m_timer > m_ttl)
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        m_vel += Vector3.down * (m_gravity * dt);
        transform.position += m_vel * dt;
        UpdateVisual();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_owner || c.IsDead()) continue;
            if (Vector3.Distance(c.GetCenterPoint(), transform.position) > m_rayRadius + c.GetRadius()) continue;
            OnHit(c.GetComponent<Collider>(), transform.position, false, -m_vel.normalized);
            break;
        }
    }

    private void UpdateVisual() { }

    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        GameObject hitObject = collider != null ? FindHitObject(collider) : null;
        Character character = hitObject != null ? hitObject.GetComponent<Character>() : null;
        if (character != null && m_originalHitData != null)
        {
            HitData hit = m_originalHitData.Clone();
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_hitCollider = collider;
            hit.SetAttacker(m_owner);
            character.Damage(hit);
        }
        m_didHit = true;
        SpawnOnHit(hitObject, collider);
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>What the projectile leaves where it lands: its spawn prefab, and its item as a drop.</summary>
    private void SpawnOnHit(GameObject go, Collider collider)
    {
        if (m_spawnOnHit != null && Random.Range(0f, 1f) <= m_spawnOnHitChance)
            Instantiate(m_spawnOnHit, transform.position, transform.rotation);
        if (m_spawnItem != null)
            ItemDrop.DropItem(m_spawnItem, 0, transform.position, transform.rotation);
    }

    /// <summary>The object a collider belongs to: its networked root if it has one.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view != null ? view.gameObject : collider.gameObject;
    }
}
