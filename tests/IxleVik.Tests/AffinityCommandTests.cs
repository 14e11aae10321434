using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>What a player does in the booted game for the combat tests: take a weapon, face a creature.</summary>
    internal static class Play
    {
        /// <summary>Puts a vanilla item in the local player's inventory and uses it from there (equips it).</summary>
        public static ItemDrop.ItemData Equip(string prefab)
        {
            Player p = Player.m_localPlayer;
            Assert.True(p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1));
            ItemDrop.ItemData item = p.GetInventory().GetAllItems().Last();
            p.UseItem(null, item, true);
            Assert.True(item.m_equipped);
            return item;
        }

        /// <summary>Puts on a chest piece of the given weight and armour (no such prefab is in the game's data here).</summary>
        public static ItemDrop.ItemData Wear(float weight, float armor)
        {
            var chest = new ItemDrop.ItemData();
            chest.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "test chest", m_itemType = ItemDrop.ItemData.ItemType.Chest, m_weight = weight, m_armor = armor, m_useDurability = true,
            };
            Player p = Player.m_localPlayer;
            Assert.True(p.GetInventory().AddItem(chest));
            p.UseItem(null, chest, true);
            Assert.True(chest.m_equipped);
            return chest;
        }

        /// <summary>A creature's hit on the local player, as its attack deals it.</summary>
        public static HitData Hit(Character attacker, float blunt, bool blockable = false)
        {
            var hit = new HitData { m_point = Player.m_localPlayer.GetCenterPoint(), m_dir = Vector3.back, m_blockable = blockable };
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(attacker);
            Player.m_localPlayer.Damage(hit);
            return hit;
        }

        /// <summary>What the game printed (console, messages, damage texts) while the lines ran.</summary>
        public static string Shown(params string[] lines) => Shown(() => { foreach (string line in lines) Host.Game.Run(line); });

        /// <summary>What the game printed while the action ran.</summary>
        public static string Shown(System.Action action)
        {
            System.IO.TextWriter was = System.Console.Out;
            var output = new System.IO.StringWriter();
            System.Console.SetOut(output);
            try { action(); }
            finally { System.Console.SetOut(was); }
            return output.ToString();
        }

        /// <summary>Takes the item off and out of the inventory again.</summary>
        public static void Drop(ItemDrop.ItemData item)
        {
            Player.m_localPlayer.UnequipItem(item);
            Player.m_localPlayer.GetInventory().RemoveItem(item);
        }

        /// <summary>Spawns a creature through the console and returns it, in reach in front of the player.</summary>
        public static Character Spawn(string prefab)
        {
            Player p = Player.m_localPlayer;
            var before = Character.GetAllCharacters().ToList();
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            Host.Game.Run("spawn " + prefab);
            if (!cheats) Host.Game.Run("devcommands");
            Character c = Character.GetAllCharacters().Except(before).Single();
            c.transform.position = p.transform.position + p.transform.forward * 1.5f;  // it lands and comes up (nothing falls here)
            return c;
        }

        /// <summary>Removes a spawned creature at once.</summary>
        public static void Remove(Character c)
        {
            if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            Host.Game.Run("wait 0.02");
        }

        /// <summary>Closes a pause menu another test left open (the game takes no controls while it shows).</summary>
        public static void CloseMenu()
        {
            if (Menu.IsVisible()) Menu.instance.Hide();
        }

        public static string LastLine => global::Console.instance.m_chatBuffer[^1];
    }

    /// <summary>rs_affinity typed in the console gives the equipped weapon an affinity, or takes it off.</summary>
    [Collection("Host")]
    public class AffinityCommandTests
    {
        public AffinityCommandTests(BootedGame game) { }

        [Fact]
        public void RsAffinity_SetsAndRemovesTheEquippedWeaponsAffinity()
        {
            ItemDrop.ItemData sword = Play.Equip("SwordIron");
            try
            {
                Host.Game.Run("rs_affinity Blood");
                Assert.Equal("$item_sword_iron now has the Blood affinity.", Play.LastLine);
                Assert.Equal("Blood", sword.m_customData[StatusBuildup.AffinityKey]);
                Host.Game.Run("rs_affinity Holy");
                Assert.StartsWith("Affinities: Blood, Cold", Play.LastLine);
                Host.Game.Run("rs_affinity none");
                Assert.Equal("Affinity removed.", Play.LastLine);
                Assert.False(sword.m_customData.ContainsKey(StatusBuildup.AffinityKey));
            }
            finally { Play.Drop(sword); }
        }
    }
}
