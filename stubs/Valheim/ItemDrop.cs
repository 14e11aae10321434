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

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs,
            Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish,
            TwoHandedWeaponLeft, AmmoNonEquipable,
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
            public float m_durabilityDrain = 1f;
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
    }
}

/// <summary>A cell of an inventory grid.</summary>
[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}
