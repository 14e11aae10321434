// Stand-in for the game's Humanoid: a character with an inventory, equipment slots and attacks.
// Plain: EquipItem/UnequipItem set the slots, UseItem equips or consumes, StartAttack runs an Attack, what is
// held or worn wears by its drain over time (a torch burns down),
// and a blocking character takes a blockable hit on its shield (or weapon): what the block power leaves still lands,
// what it stops fills the stagger meter, and a guard raised within a quarter second parries the hit; out of stamina
// the hit goes through. A creature takes up its own attacks (its default items) when it starts, and aims its shots at
// the creature it hunts.
using UnityEngine;

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected Attack m_previousAttack;
    protected float m_timeSinceLastAttack = 999f;
    protected float m_blockTimer = 9999f;
    private bool m_guardWasUp;
    protected float m_useItemTime;
    protected GameObject m_useItemVisual;
    protected ItemDrop.ItemData.AnimationState m_animationState;
    protected GameObject m_hoverObject;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected virtual void Start()
    {
        if (!IsPlayer()) GiveDefaultItems();
    }

    /// <summary>Each default item goes into the inventory and is equipped.</summary>
    protected void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (m_inventory.AddItem(item)) EquipItem(item, false);
        }
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        UpdateEquipment(dt);
        m_timeSinceLastAttack += dt;
        if (m_currentAttack != null)
        {
            if (m_staggering) m_currentAttack.Stop();     // a stagger cuts the swing off
            m_currentAttack.Update(m_animator != null ? dt * m_animator.speed : dt);    // the swing goes at its animation's pace
            if (m_currentAttack.IsDone())
            {
                m_previousAttack = m_currentAttack;
                m_currentAttack = null;
                m_timeSinceLastAttack = 0f;
                if (m_animator != null) m_animator.speed = 1f;     // what plays next plays at its own pace
            }
        }
        // The block timer counts from when the guard goes up: by the block control, or (none held) as IsBlocking reports it.
        bool guard = IsBlocking();
        if (guard && !m_guardWasUp && !m_blocking) m_blockTimer = 0f;
        m_guardWasUp = guard;
        if (m_blocking || guard) m_blockTimer += dt;
    }

    public Inventory GetInventory() => m_inventory;

    public GameObject GetHoverObject() => m_hoverObject;

    /// <summary>Where a shot from the point goes: a creature's at the creature it hunts, a player's where it looks.</summary>
    public Vector3 GetAimDir(Vector3 fromPoint)
    {
        Character target = m_baseAI != null ? m_baseAI.GetTargetCreature() : null;
        return target != null ? (target.GetCenterPoint() - fromPoint).normalized : GetLookDir();
    }

    public override bool InAttack() => m_currentAttack != null;

    /// <summary>The weapon in hand: the right-hand item, else a left-hand weapon, else the bare fist.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    protected ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return GetCurrentWeapon();
    }

    public override bool IsBlocking() => m_blocking && !InAttack() && !m_staggering;

    /// <summary>
    /// A blocked hit is taken off the shield's block power, which adds what it stopped to the stagger meter; true when
    /// there was something to block with and the hit came from the front. A player left without stamina by the block
    /// takes the hit whole.
    /// </summary>
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0f) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        float power = blocker.GetBlockPower(blocker.m_quality, 0f);
        float damage = hit.GetTotalDamage();
        if (this is Player player)
        {
            float use = 10f;
            m_seman.ModifyBlockStaminaUsage(10f, ref use);
            player.UseStamina(use);
            if (!player.HaveStamina()) return true;
        }
        if (m_blockTimer < 0.25f)
        {
            // A guard raised just before the hit parries it: nothing lands and the attacker staggers.
            hit.m_damage.Modify(0f);
            if (attacker != null) attacker.Stagger(-hit.m_dir);
            if (this is Player parrier) parrier.m_perfectBlockEffect.Create(transform.position, transform.rotation, transform);
            return true;
        }
        hit.m_damage.Modify(damage <= power ? 0f : (damage - power) / damage);
        // What the guard stops fills its stagger meter: a full one breaks the guard.
        AddStaggerDamage(damage - hit.GetTotalDamage(), hit.m_dir, hit);
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem);
    }

    /// <summary>Puts the item in its slot (unequipping what was there) and marks it equipped.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects) TriggerEquipEffect(item);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (!IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false);
        UnequipItem(m_helmetItem, false);
        UnequipItem(m_shoulderItem, false);
        UnequipItem(m_utilityItem, false);
        UnequipItem(m_ammoItem, false);
    }

    /// <summary>The hands' models follow the hand slots.</summary>
    protected void SetupEquipment()
    {
        if (m_visEquipment != null) m_visEquipment.SetHandItems(m_rightItem, m_leftItem);
        SetupAnimationState();
    }

    protected void SetupAnimationState()
    {
        ItemDrop.ItemData weapon = m_rightItem ?? m_leftItem;
        SetAnimationState(weapon != null ? weapon.m_shared.m_animationState : ItemDrop.ItemData.AnimationState.Unarmed);
    }

    protected void SetAnimationState(ItemDrop.ItemData.AnimationState state)
    {
        m_animationState = state;
    }

    protected void TriggerEquipEffect(ItemDrop.ItemData item)
    {
        item.m_shared.m_equipEffect.Create(transform.position, transform.rotation, transform, 1f, -1, GetZDOID());
    }

    /// <summary>Puts the hand items away, keeping them to show again.</summary>
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null)
        {
            m_hiddenRightItem = m_rightItem;
            UnequipItem(m_rightItem, false);
        }
        if (!onlyRightHand && m_leftItem != null)
        {
            m_hiddenLeftItem = m_leftItem;
            UnequipItem(m_leftItem, false);
        }
    }

    protected void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (right != null) EquipItem(right, animation);
        if (onlyRightHand) return;
        m_hiddenLeftItem = null;
        if (left != null) EquipItem(left, animation);
    }

    /// <summary>The held item shown while an item is being used, for the given time.</summary>
    protected void SetUseHandVisual(GameObject item, float time)
    {
        m_useItemVisual = item;
        m_useItemTime = time;
    }

    /// <summary>Equips or unequips an equipable item; consumes a consumable one.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
    }

    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false) => false;

    /// <summary>Takes an item lying in the world into the inventory.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (item.m_dropPrefab == null) item.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go)) : null;
        int stack = item.m_stack;
        if (!m_inventory.AddItem(item)) return false;
        if (IsPlayer()) Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, stack, item.GetIcon());
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(go); else Destroy(go);
        if (autoequip && item.IsWeapon() && m_rightItem == null) EquipItem(item);
        return true;
    }

    /// <summary>Swings the current weapon; false when busy or it can't start.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        if (secondaryAttack && !weapon.HaveSecondaryAttack()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, m_timeSinceLastAttack, 0f))
            return false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    /// <summary>A player's things wear over time while they are held or worn, each by its own drain (a torch burns).</summary>
    private void UpdateEquipment(float dt)
    {
        if (!IsPlayer() || IsDead()) return;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (item != null && item.m_shared.m_durabilityDrain > 0f) DrainEquipedItemDurability(item, dt);
    }

    protected void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        if (item == null || !item.m_shared.m_useDurability) return;
        item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt * Game.m_durabilityRate);
        if (item.m_durability <= 0f) UnequipItem(item);
    }

    /// <summary>The armor of everything worn.</summary>
    public override float GetBodyArmor()
    {
        float armor = 0f;
        if (m_chestItem != null) armor += m_chestItem.GetArmor();
        if (m_legItem != null) armor += m_legItem.GetArmor();
        if (m_helmetItem != null) armor += m_helmetItem.GetArmor();
        if (m_shoulderItem != null) armor += m_shoulderItem.GetArmor();
        return armor;
    }

    public override float GetEquipmentMovementModifier()
    {
        float mod = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (item != null) mod += item.m_shared.m_movementModifier;
        return mod;
    }
}
