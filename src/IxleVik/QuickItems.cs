using System.Collections.Generic;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// The quick-item carousel the pad's item buttons work: the health and eitr flasks with the
    /// Elden Ring flasks, otherwise the potions on the hotbar (the top inventory row). ErPad.Items
    /// decides which; EquipHud shows it.
    /// </summary>
    public static class QuickItems
    {
        /// <summary>One place in the carousel, with what the HUD shows of it.</summary>
        public class Entry
        {
            public Sprite Icon;
            public string Count;
            public string Name;
            /// <summary>The hotbar item, or null for a flask.</summary>
            public ItemDrop.ItemData Item;
            public bool Eitr;
        }

        private const string Crimson = "Flask of Crimson Tears", Cerulean = "Flask of Cerulean Tears";

        /// <summary>
        /// Bumped each time the choice moves, so the HUD knows to roll the carousel.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// The chosen entry by name, so it stays chosen while counts change and items move around
        /// the bag.
        /// </summary>
        private static string chosen;

        public static List<Entry> Entries(Player p)
        {
            var list = new List<Entry>();
            if (p == null) return list;
            if (ErPad.Items == ErPad.ItemMode.Flasks)
            {
                // The flasks show the bottles they pour.
                list.Add(new Entry { Name = Crimson, Icon = Icon("MeadHealthMedium"), Count = Flask.Left.ToString() });
                // With no charges given to eitr there is no eitr flask to switch to.
                if (Flask.MaxEitrCharges > 0)
                    list.Add(new Entry { Name = Cerulean, Icon = Icon("MeadEitrMinor"), Count = Flask.EitrLeft.ToString(), Eitr = true });
                return list;
            }
            // The hotbar's consumables, left to right; the weapons there are the weapon button's.
            var items = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
                if (i.m_gridPos.y == 0 && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) items.Add(i);
            items.Sort((a, b) => a.m_gridPos.x.CompareTo(b.m_gridPos.x));
            foreach (ItemDrop.ItemData i in items)
                list.Add(new Entry
                {
                    Item = i,
                    Icon = i.GetIcon(),
                    Count = i.m_stack.ToString(),
                    Name = Localization.instance != null ? Localization.instance.Localize(i.m_shared.m_name) : i.m_shared.m_name,
                });
            return list;
        }

        /// <summary>The chosen entry's index: the first when the chosen one is gone, -1 when the list is empty.</summary>
        public static int Chosen(List<Entry> list)
        {
            if (list.Count == 0) return -1;
            int i = list.FindIndex(e => e.Name == chosen);
            return i < 0 ? 0 : i;
        }

        /// <summary>Drinks the chosen flask, or uses the chosen item as the game's own hotbar does.</summary>
        public static void Use(Player p)
        {
            var list = Entries(p);
            int i = Chosen(list);
            if (i < 0) return;
            Entry e = list[i];
            if (e.Item == null) Flask.PadDrink(p, e.Eitr);
            else p.UseItem(p.GetInventory(), e.Item, false);
        }

        /// <summary>Moves the choice one place on, wrapping to the first.</summary>
        public static void Next(Player p)
        {
            var list = Entries(p);
            // With one entry or none there is nothing to move to.
            if (list.Count < 2) return;
            chosen = list[(Chosen(list) + 1) % list.Count].Name;
            Version++;
        }

        /// <summary>The icon of a game item by prefab name, or null before the game's items exist.</summary>
        private static Sprite Icon(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            return d != null ? d.m_itemData.GetIcon() : null;
        }
    }
}
