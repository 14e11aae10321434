// Stand-in for the game's inventories: Inventory (a grid of item stacks), InventoryGui (the inventory and
// crafting window), InventoryGrid (one grid shown in it) and UIInputHandler (a UI object's clicks). Plain: items are
// added, stacked, moved and removed; the window opens and closes with its keys, holds its state, lists the recipes
// that can be made where the player stands and crafts the one picked when its craft button is pressed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Inventory
{
    public Action m_onChanged;

    private readonly string m_name;
    private int m_width;
    private int m_height;
    private float m_totalWeight;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        // The background sprite is dropped in this stub, while the game's Inventory keeps it for
        // its grid to draw.
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public void SetHeight(int height)
    {
        m_height = height;
        Changed();
    }

    public int NrOfItems() => m_inventory.Count;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
    {
        var items = new List<ItemDrop.ItemData>(m_inventory);
        items.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        return items;
    }

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);

    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) worn.Add(item);
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public float GetTotalWeight() => m_totalWeight;

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    private int FreeStackSpace(ItemDrop.ItemData like)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == like.m_shared.m_name && item.m_quality == like.m_quality)
                space += item.m_shared.m_maxStackSize - item.m_stack;
        return space;
    }

    private int EmptySlots() => m_width * m_height - m_inventory.Count;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = FreeStackSpace(item) + EmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize);
        return stack <= room;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack > 0 ? stack : drop.m_itemData.m_stack);
    }

    /// <summary>Fills the stacks of the same item first, then takes free cells; false if it doesn't all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (have.m_shared.m_name != item.m_shared.m_name || have.m_quality != item.m_quality) continue;
            int move = Mathf.Min(have.m_shared.m_maxStackSize - have.m_stack, item.m_stack);
            if (move <= 0) continue;
            have.m_stack += move;
            item.m_stack -= move;
        }
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        while (item.m_stack > 0)
        {
            Vector2i? cell = FindEmptySlot();
            if (cell == null) break;
            if (item.m_stack <= maxStack)
            {
                item.m_gridPos = cell.Value;
                m_inventory.Add(item);
                break;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = maxStack;
            part.m_gridPos = cell.Value;
            item.m_stack -= maxStack;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality
                || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>Adds a fresh stack of the prefab's item.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    /// <summary>Moves a whole stack from another inventory into this one.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.ContainsItem(item) || !CanAddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return AddItem(item);
    }

    private void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
    }
}

/// <summary>A UI object's clicks, handed to who hears them.</summary>
public class UIInputHandler : MonoBehaviour, IPointerClickHandler
{
    public Action<UIInputHandler> m_onRightClick;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right) m_onRightClick?.Invoke(this);
    }
}

/// <summary>One inventory's grid in the window: a cell for each slot of the inventory.</summary>
public class InventoryGrid : MonoBehaviour
{
    /// <summary>A cell: its slot and its UI object.</summary>
    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
    }

    private Inventory m_inventory;
    private readonly List<Element> m_elements = new List<Element>();

    /// <summary>Who hears a right click on one of the grid's cells.</summary>
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    /// <summary>Shows the inventory: the grid gets a cell for each of its slots.</summary>
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        int cells = inventory != null ? inventory.GetWidth() * inventory.GetHeight() : 0;
        if (m_elements.Count == cells) return;
        foreach (Element e in m_elements) Destroy(e.m_go);
        m_elements.Clear();
        for (int i = 0; i < cells; i++)
        {
            var element = new Element { m_pos = new Vector2i(i % inventory.GetWidth(), i / inventory.GetWidth()), m_go = new GameObject("cell", typeof(RectTransform)) };
            element.m_go.transform.SetParent(transform, false);
            element.m_go.AddComponent<UIInputHandler>().m_onRightClick = OnRightClick;
            m_elements.Add(element);
        }
    }

    public Element GetElement(int x, int y, int width) => m_elements[y * width + x];

    /// <summary>A right click on a cell: the item there (or none) goes to who hears it.</summary>
    private void OnRightClick(UIInputHandler element)
    {
        Vector2i pos = m_elements.Find(e => e.m_go == element.gameObject).m_pos;
        m_onRightClick?.Invoke(this, m_inventory?.GetItemAt(pos.x, pos.y), pos);
    }

    public Inventory GetInventory() => m_inventory;
}

/// <summary>The inventory and crafting window.</summary>
public class InventoryGui : MonoBehaviour
{
    /// <summary>A recipe in the list, with the item it would upgrade.</summary>
    public struct RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data)
        {
            Recipe = recipe;
            ItemData = data;
        }
    }

    /// <summary>A small dialog of the window (split stack and the like).</summary>
    public class Dialog : MonoBehaviour
    {
        public bool IsActive => gameObject.activeInHierarchy;
    }

    public static InventoryGui instance;

    public float m_craftDuration = 2f;
    public float m_autoCloseDistance = 4f;
    public GameObject m_trophiesPanel;
    public RectTransform m_achievementsPanel;
    public RectTransform m_skillsDialog;
    public RectTransform m_textsDialog;
    public RectTransform m_variantDialog;
    public Dialog m_splitDialog;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public Button m_craftButton;

    private bool m_visible;
    private Container m_currentContainer;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private RecipeDataPair m_selectedRecipe;
    private float m_craftTimer = -1f;
    private float m_multiCraftDuration = 0.5f;
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private readonly List<GameObject> m_recipeList = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        if (m_playerGrid == null) m_playerGrid = Panel("PlayerGrid").gameObject.AddComponent<InventoryGrid>();
        if (m_containerGrid == null) m_containerGrid = Panel("ContainerGrid").gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        // The window's panels and dialogs, closed.
        if (m_trophiesPanel == null) m_trophiesPanel = Panel("Trophies").gameObject;
        if (m_achievementsPanel == null) m_achievementsPanel = Panel("Achievements");
        if (m_skillsDialog == null) m_skillsDialog = Panel("Skills");
        if (m_textsDialog == null) m_textsDialog = Panel("Texts");
        if (m_variantDialog == null) m_variantDialog = Panel("Variants");
        if (m_splitDialog == null) m_splitDialog = Panel("Split").gameObject.AddComponent<Dialog>();
        // The crafting panel: the list of recipes and the craft button.
        if (m_crafting == null) m_crafting = Panel("Crafting");
        if (m_recipeListRoot == null)
        {
            m_recipeListRoot = Panel("RecipeList");
            m_recipeListRoot.SetParent(m_crafting, false);
            m_recipeListRoot.gameObject.SetActive(true);
        }
        if (m_craftButton == null) m_craftButton = GuiButton.Make(m_crafting, "$inventory_craftbutton", OnCraftPressed);
    }

    private RectTransform Panel(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        go.SetActive(false);
        return (RectTransform)go.transform;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        Player player = Player.m_localPlayer;
        if (player != null) m_playerGrid.UpdateInventory(player.GetInventory());
        m_containerGrid.UpdateInventory(container != null ? container.GetInventory() : null);
        m_crafting.gameObject.SetActive(true);
    }

    /// <summary>Closes the window; the player no longer works at a station.</summary>
    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_craftTimer = -1f;
        m_crafting.gameObject.SetActive(false);
        Player.m_localPlayer?.SetCraftingStation(null);
    }

    /// <summary>A click on a recipe in the list picks it.</summary>
    private void SetRecipe(int index, bool center) => m_selectedRecipe = m_availableRecipes[index];

    /// <summary>The craft button starts crafting the picked recipe.</summary>
    private void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // Tab opens the window and closes it again, as Escape does.
        if (!m_visible)
        {
            if (ZInput.GetButtonDown("Inventory") && !Minimap.IsOpen() && !Menu.IsVisible() && !Console.IsVisible()) Show(null);
            return;
        }
        if (ZInput.GetButtonDown("Inventory") || Input.GetKeyDown(KeyCode.Escape))
        {
            Hide();
            return;
        }
        if (m_currentContainer != null && Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
        {
            Hide();
            return;
        }
        UpdateCraftingPanel(player);
        UpdateRecipe(player, Time.deltaTime);
    }

    /// <summary>The list shows the recipes the player can make where it stands.</summary>
    private void UpdateCraftingPanel(Player player)
    {
        var recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        if (!recipes.SequenceEqual(m_availableRecipes.Select(r => r.Recipe))) UpdateRecipeList(recipes);
    }

    /// <summary>A button for each recipe: the item's name, and how many one craft makes.</summary>
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes.Clear();
        foreach (GameObject element in m_recipeList)
        {
            element.SetActive(false);
            Destroy(element);
        }
        m_recipeList.Clear();
        foreach (Recipe recipe in recipes)
        {
            int index = m_availableRecipes.Count;
            m_availableRecipes.Add(new RecipeDataPair(recipe, null));
            string name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
            m_recipeList.Add(GuiButton.Make(m_recipeListRoot, name, () => SetRecipe(index, false)).gameObject);
        }
        if (!recipes.Contains(m_selectedRecipe.Recipe)) m_selectedRecipe = default;
    }

    private void UpdateRecipe(Player player, float dt)
    {
        if (m_craftRecipe == null || m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    /// <summary>Pays the recipe's resources and adds what it makes (or raises the item's quality).</summary>
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!player.HaveRequirements(recipe, false, quality)) return;
        if (m_craftUpgradeItem != null)
        {
            if (!player.GetInventory().ContainsItem(m_craftUpgradeItem)) return;
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
        }
        else
        {
            ItemDrop.ItemData made = recipe.m_item.m_itemData.Clone();
            made.m_dropPrefab = recipe.m_item.gameObject;
            made.m_stack = recipe.m_amount;
            made.m_quality = quality;
            made.m_durability = made.GetMaxDurability();
            if (!player.GetInventory().AddItem(made)) return;
        }
        player.ConsumeResources(recipe.m_resources, quality);
        Game.instance?.IncrementPlayerStat(PlayerStatType.CraftsOrUpgrades);
        Game.instance?.IncrementPlayerStat(m_craftUpgradeItem != null ? PlayerStatType.Upgrades : PlayerStatType.ItemCraft);
    }

    private bool CanRepair(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared.m_canBeReparied && item.m_durability < item.GetMaxDurability();
    }

    /// <summary>Repairs the first worn item the player has.</summary>
    private void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        var worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        foreach (ItemDrop.ItemData item in worn)
        {
            if (!CanRepair(item)) continue;
            item.m_durability = item.GetMaxDurability();
            return;
        }
    }

    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null) return;
        if (grid.GetInventory() == player.GetInventory()) player.UseItem(player.GetInventory(), item, true);
    }
}
