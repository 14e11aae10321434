using System;
using System.Reflection;
using HarmonyLib;

namespace IxleVik
{
    /// <summary>
    /// Path of Valheiman's extras on the pad: its item actions, mass planting and its tree, reached
    /// by name through its API (Valheiman.Api.Pad, beside the Valheiman.Api.Stats that PovCompat
    /// reads). Without the plug-in, or with an API that lacks a member, that member does nothing.
    /// </summary>
    public static class PovPad
    {
        /// <summary>The pad actions Path of Valheiman answers; each is a method of that name.</summary>
        public enum Action { Hugin, QuickStack, SortBag, QuickMark, Reload }

        private static Type api;
        private static bool massPlant;

        /// <summary>True when Path of Valheiman is loaded and its pad API was found.</summary>
        public static bool Available => api != null;

        /// <summary>Looks up the API once, when the pad layout is set up.</summary>
        public static void Init()
        {
            api = PovCompat.PovInstalled ? AccessTools.TypeByName("Valheiman.Api.Pad") : null;
        }

        public static void Press(Action a) => Call(a.ToString());

        /// <summary>
        /// Placing with Guard held plants a whole row. Only a change is passed on, as this is
        /// called every frame the pad is read.
        /// </summary>
        public static void MassPlant(bool on)
        {
            if (on == massPlant) return;
            massPlant = on;
            Call("MassPlant", on);
        }

        /// <summary>Lets go of whatever the pad holds down in Path of Valheiman when the pad stops being read.</summary>
        public static void Release()
        {
            MassPlant(false);
        }

        /// <summary>Equips the next kind of ammunition the current bow or crossbow takes.</summary>
        public static void CycleArrows(Player p)
        {
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w == null || string.IsNullOrEmpty(w.m_shared.m_ammoType)) return;
            var ammo = p.GetInventory().GetAllItems().FindAll(i => i.m_shared.m_ammoType == w.m_shared.m_ammoType
                && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo);
            if (ammo.Count < 2) return;
            // Wraps past the last kind to the first; with none equipped FindIndex gives -1, so the first is taken.
            p.EquipItem(ammo[(ammo.FindIndex(i => i.m_equipped) + 1) % ammo.Count]);
        }

        /// <summary>Opens or closes Path of Valheiman's tree.</summary>
        internal static void Tree(bool open) => Call("Tree", open);

        private static void Call(string name, params object[] args)
        {
            if (api == null) return;
            try
            {
                Type[] types = Array.ConvertAll(args, a => a.GetType());
                api.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, types, null)?.Invoke(null, args);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }
}
