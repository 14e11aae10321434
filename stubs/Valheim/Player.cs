// Stand-in for the game's Player: the humanoid a person plays (stamina, eitr, food, controls, the hotbar, auto pickup, dodge,
// a crossbow's reload, building where it looks, crafting requirements, shelter, weather and rest, emotes, teleport) and the list of players. Plain:
// state in fields; controls set by SetControls drive attacks, blocking, dodges and walking; running and jumping cost
// stamina; food and regeneration tick each physics step.
using System.Collections.Generic;
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;

public class Player : Humanoid
{
    /// <summary>One food eaten: what it gives and how long it lasts.</summary>
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        /// <summary>A food may be eaten again once half its time is gone.</summary>
        public bool CanEatAgain() => m_item == null || m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public enum RequirementMode
    {
        CanBuild, IsKnown,
    }

    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_eiterRegen = 5f;
    public float m_runStaminaDrain = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_encumberedStaminaDrain = 10f;
    public float m_deepSnowSlowMax = 0.5f;
    public float m_deepSnowSlowStartHeight = 0.3f;
    public float m_deepSnowSlowMaxHeight = 1f;
    public GameObject m_deepSnowWalkObj;
    public float m_deepSnowWalkObjDist = 1f;
    public float m_skatingControl = 0.1f;
    public float m_skatingControlRun = 0.05f;
    public float m_skatingBreaking = 0.99f;
    public float m_slipperyControl = 0.2f;
    public float m_slipperyControlRun = 0.1f;
    public float m_slipperyBreaking = 0.95f;
    public float m_snowWalkPieceDist = 1f;
    public float m_snowWalkPieceRadius = 0.5f;
    public float m_snowWalkPieceMin = 0.1f;
    public float m_snowWalkPieceRemove = 0.1f;
    public EffectList m_snowWalkPiecelEffect = new EffectList();
    public EffectList m_dodgeEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public EffectList m_perfectBlockEffect = new EffectList();
    public EffectList m_consumeItemEffects = new EffectList();
    public SoftReference<GameObject> m_valkyrie;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private Skills m_skills;
    private long m_playerID;
    private string m_playerName = "";
    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private string m_beardItem = "";
    private string m_hairItem = "";

    private float m_stamina = 50f;
    private float m_maxStamina = 50f;
    private float m_staminaRegenTimer;
    private float m_eitr;
    private float m_maxEitr;
    private float m_foodRegenTimer;
    private readonly List<Food> m_foods = new List<Food>();

    private Vector2 m_mouseLook;
    private float m_lookPitch;
    private bool m_attack;
    private bool m_attackHold;
    private bool m_secondaryAttack;
    private bool m_crouchToggled;
    private bool m_autoRun;
    private bool m_inDodge;
    private float m_dodgeTimer;
    private float m_queuedDodgeTimer;
    private Vector3 m_queuedDodgeDir;
    private float m_attackDrawTime;
    private ItemDrop.ItemData m_weaponLoaded;
    private float m_reloadTimer;

    private bool m_intro;
    private bool m_sleeping;
    private bool m_debugFly;
    private bool m_noPlacementCost;
    private string m_emoteState = "";
    private bool m_emoteOneshot;
    private bool m_attached;
    private Transform m_attachPoint;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private bool m_distantTeleport;
    private GameObject m_placementGhost;
    private Piece m_selectedPiece;
    private Piece m_hoveringPiece;
    public float m_maxPlaceDistance = 5f;
    public float m_placeRotationDegrees = 22.5f;
    private int m_placeRotation;
    private CraftingStation m_currentStation;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    private readonly List<Piece> m_availablePieces = new List<Piece>();
    private float m_guardianPowerCooldown;
    public float m_maxInteractDistance = 5f;
    public float m_autoPickupRange = 2f;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        m_playerID = Random.Range(1, int.MaxValue);
        m_maxHealth = m_baseHP;
        m_currentHealth = m_baseHP;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer != this) return;
        Game.instance?.GetPlayerProfile().SavePlayerData(this);
        m_localPlayer = null;
    }

    private void Update()
    {
        if (this == m_localPlayer && !IsDead())
        {
            UpdateHover();
            if (m_hoverObject != null && ZInput.GetButtonDown("Use")) Interact(m_hoverObject, false, ZInput.GetButton("AltPlace"));
            if (TakeInput())
                for (int i = 1; i <= 8; i++)
                    if (Input.GetKeyDown(KeyCode.Alpha0 + i)) UseHotbarItem(i);
            if (InPlaceMode()) UpdatePlacement(true, Time.deltaTime);
            AutoPickup(Time.deltaTime);
        }
        if (m_teleporting)
        {
            m_teleportTimer += Time.deltaTime;
            // A distant teleport waits a fixed 2 s here. The game holds the player until the area
            // at the target has loaded.
            if (m_teleportTimer > (m_distantTeleport ? 2f : 0f))
            {
                transform.position = m_teleportTargetPos;
                transform.rotation = m_teleportTargetRot;
                m_teleporting = false;
            }
        }
    }

    private void FixedUpdate()
    {
        if (IsDead()) return;
        float dt = Time.fixedDeltaTime;
        UpdateStats(dt);
        UpdateFood(dt, false);
        m_running = CheckRun(m_moveDir, dt);
        if (this == m_localPlayer) UpdateEnvStatusEffects(dt);
        UpdateActionQueue(dt);
        PlayerAttackInput(dt);
        UpdateDodge(dt);
        if (m_useItemTime > 0f) m_useItemTime -= dt;
    }

    /// <summary>The player has arrived in the world.</summary>
    public void OnSpawned(bool spawnValkyrie)
    {
        m_intro = false;
        EquipInventoryItems();
    }

    /// <summary>Items saved as equipped are put on again.</summary>
    private void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (!item.m_equipped) continue;
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }

    /// <summary>What the player looks at: here, the nearest thing it can use within reach.</summary>
    private void UpdateHover()
    {
        // The game takes the object under the crosshair from a ray along the camera's look. Here
        // the nearest interactable within reach wins, even one behind the player.
        m_hoverObject = null;
        float best = m_maxInteractDistance;
        foreach (MonoBehaviour b in FindObjectsOfType<MonoBehaviour>())
        {
            if (!(b is Interactable) || b.transform.IsChildOf(transform)) continue;
            float d = Vector3.Distance(b.transform.position, transform.position);
            if (d <= best) { best = d; m_hoverObject = b.gameObject; }
        }
    }

    /// <summary>The player's keys (its own, as the hotbar, and its controller's) are read only while no window has the input.</summary>
    internal bool TakeInput() => !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible() && !Menu.IsVisible() && !StoreGui.IsVisible();

    /// <summary>Uses the item in that slot (1-8) of the inventory's first row.</summary>
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    /// <summary>Items lying within the pickup range are drawn to the player and taken into the inventory once close.</summary>
    private void AutoPickup(float dt)
    {
        if (IsTeleporting()) return;
        Vector3 center = transform.position + Vector3.up;
        foreach (ItemDrop item in FindObjectsOfType<ItemDrop>())
        {
            if (!item.m_autoPickup || !item.CanPickup() || !m_inventory.CanAddItem(item.m_itemData)
                || item.m_itemData.GetWeight() + m_inventory.GetTotalWeight() > GetMaxCarryWeight()) continue;
            float distance = Vector3.Distance(item.transform.position, center);
            if (distance > m_autoPickupRange) continue;
            if (distance < 0.3f) Pickup(item.gameObject);
            else item.transform.position += (center - item.transform.position).normalized * 15f * dt;
        }
    }

    /// <summary>Uses what is looked at; alt for its second use.</summary>
    public void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go.GetComponentInParent<Interactable>();
        if (target != null) target.Interact(this, hold, alt);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID)
    {
        foreach (Player p in s_players)
            if (p.GetPlayerID() == playerID) return p;
        return null;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d <= bestDist)
            {
                best = p;
                bestDist = d;
            }
        }
        return best;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public override bool IsPlayer() => true;

    public long GetPlayerID() => m_playerID;

    /// <summary>The player's id and name, from the character's profile.</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public string GetPlayerName() => m_playerName;

    public override string GetHoverName() => m_playerName;

    public int GetPlayerModel() => m_modelIndex;

    public void SetPlayerModel(int index) { m_modelIndex = index; }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;

    public override Skills GetSkills() => m_skills;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- stamina and eitr

    public float GetStamina() => m_stamina;

    public float GetMaxStamina() => m_maxStamina;

    public float GetStaminaPercentage() => m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f;

    public bool HaveStamina(float amount = 0f) => m_stamina > amount;

    public void UseStamina(float v)
    {
        if (v <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public void AddStamina(float v) { m_stamina = Mathf.Min(m_maxStamina, m_stamina + v); }

    public float GetEitr() => m_eitr;

    public float GetMaxEitr() => m_maxEitr;

    public override bool HaveEitr(float amount = 0f) => m_eitr > amount;

    public void UseEitr(float v) { m_eitr = Mathf.Max(0f, m_eitr - v); }

    public void AddEitr(float v) { m_eitr = Mathf.Min(m_maxEitr, m_eitr + v); }

    /// <summary>Stamina and eitr come back, stamina once its delay after use is over.</summary>
    private void UpdateStats(float dt)
    {
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else if (m_stamina < m_maxStamina)
        {
            float regen = m_staminaRegen;
            m_seman.ModifyStaminaRegen(ref regen);
            AddStamina(regen * dt * Game.m_staminaRegenRate);
        }
        if (m_eitr < m_maxEitr) AddEitr(m_eiterRegen * dt);
    }

    // ---- food

    public List<Food> GetFoods() => m_foods;

    /// <summary>Health, stamina and eitr from the base values and every food eaten.</summary>
    private void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food f in m_foods)
        {
            hp += f.m_health;
            stamina += f.m_stamina;
            eitr += f.m_eitr;
        }
    }

    /// <summary>Foods run down and end; the maximums follow what is eaten; every 10 s health comes back by the foods' regen.</summary>
    private void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Food f in m_foods.ToArray())
        {
            f.m_time -= dt;
            if (f.m_time <= 0f) m_foods.Remove(f);
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        if (m_stamina > m_maxStamina) m_stamina = m_maxStamina;
        if (m_eitr > m_maxEitr) m_eitr = m_maxEitr;
        if (forceUpdate) return;
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer >= 10f)
        {
            m_foodRegenTimer = 0f;
            float regen = 0f;
            foreach (Food f in m_foods) regen += f.m_item.m_shared.m_foodRegen;
            float multiplier = 1f;
            m_seman.ModifyHealthRegen(ref multiplier);
            if (regen > 0f) Heal(regen * multiplier, false);
        }
    }

    private bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food f in m_foods)
        {
            if (f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name && !f.CanEatAgain())
            {
                if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore");
                return false;
            }
        }
        foreach (Food f in m_foods)
            if (f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name) return true;
        if (m_foods.Count >= 3)
        {
            if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull");
            return false;
        }
        return true;
    }

    private bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        Food food = m_foods.Find(f => f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (food == null)
        {
            food = new Food();
            m_foods.Add(food);
        }
        food.m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        UpdateFood(0f, true);
        return true;
    }

    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (item.m_shared.m_food > 0f && !CanEat(item, true)) return false;
        return true;
    }

    /// <summary>Eats or drinks one of the item: its food and its status effect.</summary>
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) return false;
        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f) EatFood(item);
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
        m_consumeItemEffects.Create(transform.position, Quaternion.identity, null, 1f, -1, GetZDOID());
        return true;
    }

    // ---- carrying and equipment

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    /// <summary>False while carrying an item that can't go through a portal.</summary>
    public bool IsTeleportable(bool showMessage = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_shared.m_teleportable) continue;
            if (showMessage) Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return false;
        }
        return true;
    }

    /// <summary>
    /// These are fixed at zero here. The game sums these modifiers over the items the player wears.
    /// </summary>
    public float GetEquipmentAttackStaminaModifier() => 0f;

    public float GetEquipmentJumpStaminaModifier() => 0f;

    public float GetEquipmentRunStaminaModifier() => 0f;

    /// <summary>Worn armor loses durability with a hit.</summary>
    protected override void DamageArmorDurability(HitData hit)
    {
        float damage = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce + hit.m_damage.m_fire
            + hit.m_damage.m_frost + hit.m_damage.m_lightning + hit.m_damage.m_poison + hit.m_damage.m_spirit;
        // Every worn piece with durability loses the whole hit here. The game takes it from one
        // worn piece picked at random.
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null && item.m_shared.m_useDurability) item.m_durability = Mathf.Max(0f, item.m_durability - damage);
    }

    // ---- controls, attacks and dodge

    /// <summary>What the controller asks for this step.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (IsDead() || InCutscene() || IsTeleporting()) movedir = Vector3.zero;
        // The keys' direction turned to where the player looks.
        Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z).normalized;
        movedir = movedir.z * look + movedir.x * Vector3.Cross(Vector3.up, look);
        m_moveDir = movedir.sqrMagnitude > 1f ? movedir.normalized : movedir;
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        if (blockHold && !m_blocking) m_blockTimer = 0f;    // the guard goes up
        m_blocking = blockHold;
        m_running = run;
        m_autoRun = autoRun;
        m_walking = movedir.sqrMagnitude > 0f && !run;
        if (crouch) SetCrouch(!m_crouchToggled);
        if (jump) Jump();
        if (dodge)
        {
            m_queuedDodgeTimer = 0.5f;
            m_queuedDodgeDir = m_moveDir.sqrMagnitude > 0f ? m_moveDir : m_lookDir;
        }
        if (m_moveDir.sqrMagnitude > 0f) StopEmote();
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_mouseLook = mouseLook;
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        SetLookDir(m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward);
    }

    private bool AlwaysRotateCamera() => m_blocking || InAttack();

    private void SetCrouch(bool crouch)
    {
        m_crouchToggled = crouch;
    }

    public override bool IsCrouching() => m_crouchToggled;

    /// <summary>Sneaking costs stamina and earns sneak skill.</summary>
    private void OnSneaking(float dt)
    {
        float use = dt * 2f;
        m_seman.ModifySneakStaminaUsage(dt * 2f, ref use);
        UseStamina(use);
        RaiseSkill(Skills.SkillType.Sneak, dt);
    }

    /// <summary>Running drains stamina (less with run skill) while moving; out of stamina the player stops running.</summary>
    private bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!m_running || moveDir.magnitude < 0.5f || IsCrouching()) return false;
        bool had = HaveStamina();
        float drain = m_runStaminaDrain * Mathf.Lerp(1f, 0.5f, GetSkillFactor(Skills.SkillType.Run)) * Game.m_moveStaminaRate;
        m_seman.ModifyRunStaminaDrain(drain, ref drain, moveDir);
        UseStamina(dt * drain);
        if (HaveStamina()) return true;
        if (had) Hud.instance?.StaminaBarEmptyFlash();
        return false;
    }

    /// <summary>A jump costs stamina; without enough the player doesn't jump.</summary>
    protected override bool OnJump()
    {
        float use = m_jumpStaminaUsage * Game.m_moveStaminaRate;
        m_seman.ModifyJumpStaminaUsage(use, ref use);
        if (!HaveStamina(use))
        {
            Hud.instance?.StaminaBarEmptyFlash();
            return false;
        }
        UseStamina(use);
        return true;
    }

    protected override float GetJogSpeedFactor() => 1f + GetEquipmentMovementModifier();

    protected override float GetRunSpeedFactor() => (1f + GetSkillFactor(Skills.SkillType.Run) * 0.25f) * (1f + GetEquipmentMovementModifier());

    /// <summary>
    /// The player's minor actions; here the reload of a weapon that needs it: held unloaded and not attacking, it is
    /// loaded once its loading time has passed.
    /// </summary>
    private void UpdateActionQueue(float dt)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded == weapon || InAttack())
        {
            m_reloadTimer = 0f;
            return;
        }
        m_reloadTimer += dt;
        if (m_reloadTimer >= weapon.GetWeaponLoadingTime()) SetWeaponLoaded(weapon);
    }

    /// <summary>Swings when the attack buttons ask for it; in place mode the attack button places the piece.</summary>
    private void PlayerAttackInput(float dt)
    {
        if (InPlaceMode())
        {
            if (m_attack && m_selectedPiece != null && m_selectedPiece.m_repairPiece) Repair(m_rightItem, m_selectedPiece);
            else if (m_attack) TryPlacePiece(m_selectedPiece);
            return;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_bowDraw)
        {
            m_attackDrawTime = m_attackHold ? m_attackDrawTime + dt : 0f;
            if (m_attackHold) return;
        }
        if (m_attack) StartAttack(null, false);
        else if (m_secondaryAttack) StartAttack(null, true);
        if (IsSneaking()) OnSneaking(dt);
    }

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        return Mathf.Clamp01(m_attackDrawTime / Mathf.Max(0.01f, weapon.m_shared.m_attack.m_drawDurationMin));
    }

    public bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();

    private void SetWeaponLoaded(ItemDrop.ItemData weapon) { m_weaponLoaded = weapon; }

    public void ResetLoadedWeapon() => SetWeaponLoaded(null);

    private float GetDodgeStaminaUse() => m_dodgeStaminaUsage;

    /// <summary>A queued dodge starts when there is stamina for it; the dodge lasts a moment.</summary>
    private void UpdateDodge(float dt)
    {
        if (m_queuedDodgeTimer > 0f)
        {
            m_queuedDodgeTimer -= dt;
            if (!InAttack() && !m_inDodge && IsOnGround() && HaveStamina(GetDodgeStaminaUse()))
            {
                m_queuedDodgeTimer = 0f;
                Dodge(m_queuedDodgeDir);
            }
        }
        if (m_inDodge)
        {
            m_dodgeTimer -= dt;
            if (m_dodgeTimer <= 0f) m_inDodge = false;
        }
    }

    private void Dodge(Vector3 dodgeDir)
    {
        UseStamina(GetDodgeStaminaUse());
        m_inDodge = true;
        m_dodgeTimer = 0.7f;
        m_dodgeEffects.Create(transform.position, Quaternion.identity, transform, 1f, -1, GetZDOID());
        RaiseSkill(Skills.SkillType.Dodge);
        AddRootMotion(dodgeDir.normalized * 3f);
    }

    public override bool InDodge() => m_inDodge;

    public override bool InAttack() => base.InAttack();

    public override bool IsDodgeInvincible() => m_inDodge;

    private void RPC_HitWhileDodging(long sender) { }

    public void OnDodgeMortal() { m_inDodge = false; }

    public bool IsKnockedBack() => false;

    protected override void OnDeath()
    {
        CreateTombStone();
        m_skills.OnDeath();
        UnequipAllItems();
        m_foods.Clear();
        base.OnDeath();
        Game.instance?.RequestRespawn(10f, true);
    }

    /// <summary>Everything carried is left in a tombstone where the player fell.</summary>
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        if (prefab == null) return;
        GameObject stone = Instantiate(prefab, GetCenterPoint(), transform.rotation);
        Container container = stone.GetComponent<Container>();
        if (container == null) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            container.GetInventory().MoveItemToThis(m_inventory, item);
    }

    /// <summary>Writes the player's data to save: its custom data, what it carries and its skills.</summary>
    public void Save(ZPackage pkg)
    {
        // This layout belongs to this stub. The game's save starts with a version number and also
        // holds foods, known recipes, stations, appearance and more, so neither can read the
        // other's data.
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        // What the player carries: each stack by its item's prefab.
        List<ItemDrop.ItemData> carried = m_inventory.GetAllItems().FindAll(i => i.m_dropPrefab != null);
        pkg.Write(carried.Count);
        foreach (ItemDrop.ItemData item in carried)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
        }
        m_skills.Save(pkg);
    }

    /// <summary>Reads the player's saved data.</summary>
    public void Load(ZPackage pkg)
    {
        m_customData = new Dictionary<string, string>();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        int stacks = pkg.ReadInt();
        for (int i = 0; i < stacks; i++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt();
            ItemDrop drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = drop.gameObject;
            item.m_stack = stack;
            item.m_quality = quality;
            m_inventory.AddItem(item);
        }
        m_skills.Load(pkg);
    }

    // ---- states

    public void SetIntro(bool intro) { m_intro = intro; }

    public bool InIntro() => m_intro;

    public bool InCutscene() => m_intro;

    public bool IsDebugFlying() => m_debugFly;

    /// <summary>
    /// Always false here. The game reports riding while the player controls a saddle.
    /// </summary>
    public bool IsRiding() => false;

    public bool IsSitting() => m_emoteState == "sit";

    public bool IsSleeping() => m_sleeping;

    /// <summary>Under shelter: a roof over the head.</summary>
    public bool InShelter() => Cover.IsUnderRoof(GetTopPoint());

    /// <summary>Rain out from under a roof, or swimming, wets the player; cold weather chills them away from a fire's
    /// heat; sheltered by a fire's warmth, the player becomes Rested.</summary>
    private void UpdateEnvStatusEffects(float dt)
    {
        bool nearFire = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 1f) != null;
        // InShelter only checks for a roof here. The game's shelter also needs enough cover around
        // the player.
        if (EnvMan.IsWet() && !InShelter() || IsSwimming()) m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
        if (EnvMan.IsCold() && !nearFire) m_seman.AddStatusEffect(SEMan.s_statusEffectCold);
        else m_seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
        // Rested comes at once here. In the game the player must rest in comfort for a while
        // before it starts.
        if (nearFire && InShelter() && !m_seman.HaveStatusEffect(SEMan.s_statusEffectRested)) m_seman.AddStatusEffect(SEMan.s_statusEffectRested);
    }

    private void SetSleeping(bool sleep) { m_sleeping = sleep; }

    public bool IsSensed()
    {
        foreach (Character c in GetAllCharacters())
        {
            BaseAI ai = c.GetBaseAI();
            if (ai != null && ai.GetTargetCreature() == this) return true;
        }
        return false;
    }

    public bool NoCostCheat() => m_noPlacementCost;

    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();

    private ShipControlls m_shipControl;

    public Ship GetControlledShip() => m_shipControl != null ? m_shipControl.GetShip() : null;

    /// <summary>The player has the helm.</summary>
    public void StartShipControl(ShipControlls shipControl) { m_shipControl = shipControl; }

    /// <summary>
    /// Always null here. The game gives the ship under the player's feet.
    /// </summary>
    public Ship GetStandingOnShip() => null;

    public bool InEmote() => !string.IsNullOrEmpty(m_emoteState);

    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (InAttack() || IsDead()) return false;
        m_emoteState = emote;
        m_emoteOneshot = oneshot;
        // The emote goes on the player's ZDO, where others (and the mod) read it.
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_emote, emote);
        return true;
    }

    private void StopEmote()
    {
        m_emoteState = "";
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_emote, "");
    }

    /// <summary>Uses the guardian power, when its cooldown is over.</summary>
    private bool StartGuardianPower()
    {
        if (m_guardianPowerCooldown > Time.time) return false;
        // Every guardian power gets a fixed 1200 s cooldown here, and no power is applied. The
        // game takes the cooldown from the power's own status effect.
        m_guardianPowerCooldown = Time.time + 1200f;
        return true;
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        SetSleeping(isBed);
        if (hideWeapons) HideHandItems();
    }

    public void AttachStop()
    {
        m_attached = false;
        m_attachPoint = null;
        SetSleeping(false);
    }

    public bool IsAttached() => m_attached;

    public Transform GetAttachPoint() => m_attachPoint;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_distantTeleport = distantTeleport;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    // ---- building and crafting

    public bool InPlaceMode()
    {
        ItemDrop.ItemData right = m_rightItem;
        return right != null && right.m_shared.m_buildPieces != null;
    }

    public Piece GetSelectedPiece() => m_selectedPiece;

    /// <summary>The piece the build menu picked.</summary>
    public void SetSelectedPiece(Piece piece)
    {
        m_selectedPiece = piece;
        SetupPlacementGhost();
    }

    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        if (m_selectedPiece == null || m_selectedPiece.m_repairPiece) return;
        // The ghost is an empty object here. The game's ghost is a see-through copy of the piece.
        m_placementGhost = new GameObject(m_selectedPiece.name + " ghost");
        UpdatePlacementGhost(false);
    }

    /// <summary>In place mode the wheel turns the piece a step and the remove button takes down what is looked at.</summary>
    private void UpdatePlacement(bool takeInput, float dt)
    {
        UpdateWearNTearHover();
        if (takeInput)
        {
            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel != 0f) m_placeRotation += wheel > 0f ? 1 : -1;
            if (ZInput.GetButtonDown("Remove")) RemovePiece();
            if (ZInput.GetButtonDown("BuildMenu") && Hud.instance != null) Hud.instance.TogglePieceSelection();
        }
        UpdatePlacementGhost(false);
    }

    /// <summary>The first solid thing on the ray from the eye along the look (within 50 m), not the player.</summary>
    private bool PieceRayTest(out Vector3 point, out Piece piece)
    {
        RaycastHit hit = Physics.SphereCastAll(GetEyePoint(), 0f, GetLookDir(), 50f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            .FirstOrDefault(h => h.distance > 0f && !h.collider.transform.IsChildOf(transform));
        point = hit.point;
        piece = hit.collider != null ? hit.collider.GetComponentInParent<Piece>() : null;
        return hit.collider != null;
    }

    private void UpdateWearNTearHover()
        => m_hoveringPiece = PieceRayTest(out Vector3 point, out Piece piece) && Vector3.Distance(GetEyePoint(), point) < m_maxPlaceDistance ? piece : null;

    public Piece GetHoveringPiece() => m_hoveringPiece;

    /// <summary>
    /// The ghost stands where the look meets something, shown only within reach, turned by the rotation steps. A level
    /// look over the flat world meets nothing: then it stands on the ground 2 m ahead.
    /// </summary>
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        bool looked = PieceRayTest(out Vector3 point, out Piece _);
        m_placementGhost.SetActive(!looked || Vector3.Distance(GetEyePoint(), point) < m_maxPlaceDistance);
        m_placementGhost.transform.position = looked ? point : transform.position + transform.forward * 2f;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
    }

    /// <summary>Places the selected piece where its ghost stands, paying its resources, near the station it needs.</summary>
    private bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || !m_placementGhost.activeSelf || !HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        Vector3 pos = m_placementGhost.transform.position;
        if (!m_noPlacementCost && piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, pos) == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        PlacePiece(piece, pos, m_placementGhost.transform.rotation, true);
        return true;
    }

    /// <summary>The remove button: the piece looked at comes down and gives back its resources.</summary>
    private bool RemovePiece()
    {
        Piece piece = GetHoveringPiece();
        if (piece == null || !piece.m_canBeRemoved) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else
        {
            piece.DropResources();
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }

    /// <summary>The hammer's repair: mends the building part looked at.</summary>
    private void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece piece = GetHoveringPiece();
        WearNTear wear = piece != null ? piece.GetComponent<WearNTear>() : null;
        if (wear != null) Message(MessageHud.MessageType.TopLeft, wear.Repair() ? "$msg_repaired " + piece.m_name : piece.m_name + " $msg_doesnotneedrepair");
    }

    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        placed.GetComponent<Piece>()?.SetCreator(GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        Game.instance?.IncrementPlayerStat(PlayerStatType.Builds);
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // IsKnown always passes here. The game asks whether the player knows the piece's
        // materials.
        if (mode == RequirementMode.IsKnown || m_noPlacementCost) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (m_noPlacementCost) return true;
        if (!RequiredCraftingStation(recipe, qualityLevel, true)) return false;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    /// <summary>Takes the resources from the inventory.</summary>
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = (qualityLevel > 0 ? req.GetAmount(qualityLevel) : req.m_amount) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount);
        }
    }

    /// <summary>
    /// A recipe that needs a station is made only at that station, of a level high enough; one that needs none, away
    /// from a station or at one that shows the basic recipes.
    /// </summary>
    private bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        CraftingStation needed = recipe.m_craftingStation;
        if (needed == null) return m_currentStation == null || m_currentStation.m_showBasicRecipies;
        if (m_currentStation == null || m_currentStation.m_name != needed.m_name) return false;
        return !checkLevel || m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>The station the player works at (set when it is used, cleared when left).</summary>
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    private bool KnowStationLevel(string name, int level)
        => m_knownStations.TryGetValue(name, out int known) && known >= level;

    private void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        // Every recipe counts as known here. The game learns a recipe only once the player has
        // found its materials.
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe != null && recipe.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    /// <summary>The recipes the crafting window lists where the player stands: known, switched on, for this station.</summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        UpdateKnownRecipesList();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && (m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name) || m_noPlacementCost)
                && RequiredCraftingStation(recipe, 1, false)) available.Add(recipe);
    }

    /// <summary>The pieces the build tool in hand offers: its table's, those it makes available.</summary>
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        PieceTable table = m_rightItem?.m_shared.m_buildPieces;
        if (table == null) return;
        table.UpdateAvailable(null, this, false, m_noPlacementCost);
        foreach (GameObject go in table.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && table.m_availablePieces.Contains(piece)) m_availablePieces.Add(piece);
        }
    }

    public List<Piece> GetBuildPieces()
    {
        UpdateAvailablePiecesList();
        return m_availablePieces;
    }
}
