// Stand-in for the game's ItemDrop: an item lying in the world, and its ItemData (one stack of an item,
// as it sits in an inventory) with the SharedData every copy of the item shares. Plain: fields hold the
// item's values; the getters read them.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    private float m_spawnTime;

    private void Awake()
    {
        m_spawnTime = Time.time;
        // A copy's drop prefab that points at itself (Instantiate remaps the prefab's own reference) is unset too.
        if ((m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject) && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name)) ?? m_itemData.m_dropPrefab;
    }

    private void Update()
    {
        SlowUpdate();
    }

    /// <summary>An empty stack is gone.</summary>
    private void SlowUpdate()
    {
        if (m_itemData.m_stack <= 0) Destroy(gameObject);
    }

    private static string PrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    /// <summary>A new drop can't be picked up by itself for half a second.</summary>
    public bool CanPickup(bool autoPickupDelay = true) => !autoPickupDelay || Time.time - m_spawnTime >= 0.5f;

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        m_itemData.m_durability = m_itemData.GetMaxDurability();
    }

    /// <summary>Takes one off the stack; the last one takes the drop away.</summary>
    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 1)
        {
            Destroy(gameObject);
            return true;
        }
        m_itemData.m_stack--;
        return true;
    }

    /// <summary>Puts a copy of the item (the whole stack, or the amount given) into the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft, AmmoNonEquipable,
        }

        public enum AnimationState
        {
            Unarmed,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public HitData.DamageTypes m_damages;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public bool m_dodgeable;
            public bool m_blockable;
            public int m_toolTier;
            public bool m_tamedOnly;
            public float m_movementModifier;
            public PieceTable m_buildPieces;
            public float m_backstabBonus = 1f;
            public float m_attackForce;
            public string m_ammoType = "";
            public float m_timedBlockBonus = 1.5f;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public AnimationState m_animationState;
            public bool m_isDrink;
            public bool m_teleportable = true;
            public float m_weight = 1f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_foodEatAnimTime = 1f;
            public float m_foodRegen;
            public float m_eitrRegenModifier;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_fullAdrenalineSE;
            public int m_value;
            public string m_description = "";
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool: case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft: case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet:
                case ItemType.Chest: case ItemType.Legs: case ItemType.Shoulder: case ItemType.Ammo:
                case ItemType.Torch: case ItemType.Utility:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.Bow: case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft: case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public float GetNonStackedWeight() => m_shared.m_weight;

        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max > 0f ? Mathf.Clamp01(m_durability / max) : 1f;
        }

        public float GetArmor() => GetArmor(m_quality, m_worldLevel);

        /// <summary>
        /// worldLevel is ignored here. The game adds armor for each world level.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);

        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        public float GetBlockPower(int quality, float skillFactor) => GetBaseBlockPower(quality) * (1f + skillFactor * 0.5f);

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>How long a weapon that needs reloading takes to reload.</summary>
        public float GetWeaponLoadingTime() => m_shared.m_attack.m_reloadTime;

        /// <summary>The base damage, plus the per-level damage for each quality above the first.</summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // worldLevel is ignored here. The game raises gear damage with it.
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }

        /// <summary>The text shown over an item: name, description and its main numbers.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showDurability = true)
        {
            var text = new System.Text.StringBuilder();
            text.Append(item.m_shared.m_description);
            float weight = item.GetNonStackedWeight() * (stackOverride > 0 ? stackOverride : item.m_stack);
            text.Append("\n$item_weight: ").Append(weight.ToString("0.0"));
            if (item.m_shared.m_useDurability && showDurability)
                text.Append("\n$item_durability: ").Append(Mathf.CeilToInt(item.m_durability)).Append('/').Append(Mathf.CeilToInt(item.GetMaxDurability(qualityLevel)));
            float damage = item.GetDamage(qualityLevel, worldLevel).GetTotalDamage();
            if (damage > 0f) text.Append("\n$item_damage: ").Append(damage.ToString("0"));
            float armor = item.GetArmor(qualityLevel, worldLevel);
            if (armor > 0f) text.Append("\n$item_armor: ").Append(armor.ToString("0"));
            float block = item.GetBaseBlockPower(qualityLevel);
            if (block > 0f) text.Append("\n$item_blockpower: ").Append(block.ToString("0"));
            return text.ToString();
        }
    }
}

