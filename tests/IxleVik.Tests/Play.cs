using System.Linq;
using RuneheimCore;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>What a player does in the booted game for the tests: take a weapon, face a creature, click a screen's buttons.</summary>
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

        /// <summary>Puts on a chest piece of the given weight and armour (no prefab of the game's has just these).</summary>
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

        /// <summary>A creature's hit on the local player, as its attack deals it: from where it stands (with none, along -z).</summary>
        public static HitData Hit(Character attacker, float blunt, bool blockable = false)
        {
            Vector3 dir = attacker != null ? Player.m_localPlayer.transform.position - attacker.transform.position : Vector3.back;
            var hit = new HitData { m_point = Player.m_localPlayer.GetCenterPoint(), m_dir = new Vector3(dir.x, 0f, dir.z).normalized, m_blockable = blockable };
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(attacker);
            Player.m_localPlayer.Damage(hit);
            return hit;
        }

        /// <summary>The local player's swing (the attack key) at a creature in reach, as the game deals it: the health it took.</summary>
        public static float Swing(Character target)
        {
            Player.m_localPlayer.AddStamina(Player.m_localPlayer.GetMaxStamina());
            float before = target.GetHealth();
            Host.Game.Run("press Mouse0");
            Host.Game.Run("wait 0.8");
            return before - target.GetHealth();
        }

        /// <summary>Runs the action with the local player's skill at 100, where a swing's damage rolls no chance; then puts the skill back.</summary>
        public static void Mastered(Skills.SkillType skill, System.Action action)
        {
            Skills skills = Player.m_localPlayer.GetSkills();
            float level = skills.GetSkillLevel(skill);
            skills.CheatRaiseSkill(skill.ToString(), 100f);
            try { action(); }
            finally
            {
                skills.CheatResetSkill(skill.ToString());
                skills.CheatRaiseSkill(skill.ToString(), level);
            }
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

        /// <summary>
        /// Walks up to the thing, uses it with E and steps back: what is in reach goes by the distance from the player's
        /// feet here, so the player stands on it for the press.
        /// </summary>
        public static void Use(Component thing)
        {
            Transform p = Player.m_localPlayer.transform;
            Vector3 stood = p.position;
            p.position = thing.transform.position;
            Host.Game.Run("press E");
            Host.Game.Run("wait 0.02");         // E is let go
            p.position = stood;
        }

        /// <summary>In the open crafting window: picks the recipe from the list, presses the craft button and waits the craft out.</summary>
        public static void Craft(string recipe)
        {
            Click("Crafting", recipe);
            Click("Crafting", "$inventory_craftbutton");
            Host.Game.Run("wait 2.1");
        }

        /// <summary>With a build tool in hand: opens the build menu (right click) and picks the piece by its name.</summary>
        public static void Pick(string piece)
        {
            Host.Game.Run("press Mouse1");
            Click("PieceSelection", Localization.instance.Localize(piece));
        }

        /// <summary>With a piece picked: builds it where the player looks (left click) and gives the new piece's component.</summary>
        public static T Place<T>() where T : Component
        {
            var before = Object.FindObjectsOfType<T>();
            Host.Game.Run("press Mouse0");
            Host.Game.Run("wait 0.04");
            return Object.FindObjectsOfType<T>().Except(before).Single();
        }

        /// <summary>Looks that many degrees below level, straight ahead. Looking level meets nothing: a piece is then built on the ground 2 m in front.</summary>
        public static void LookDown(float degrees)
        {
            Player p = Player.m_localPlayer;
            HarmonyLib.Traverse.Create(p).Field("m_lookPitch").SetValue(degrees);
            p.SetLookDir(Quaternion.AngleAxis(degrees, p.transform.right) * p.transform.forward);
        }

        /// <summary>Takes the item off and out of the inventory again.</summary>
        public static void Drop(ItemDrop.ItemData item)
        {
            Player.m_localPlayer.UnequipItem(item);
            Player.m_localPlayer.GetInventory().RemoveItem(item);
        }

        /// <summary>Spawns a prefab through the console (cheats on) and gives the new object's component: the one in front
        /// of the player, where the console puts it (the world may place its own graces in the same frame).</summary>
        public static T Spawn<T>(string prefab) where T : Component
        {
            var before = Object.FindObjectsOfType<T>();
            Host.Game.Run("spawn " + prefab);
            Vector3 at = Player.m_localPlayer.transform.position;
            return Object.FindObjectsOfType<T>().Except(before).OrderBy(c => Vector3.Distance(c.transform.position, at)).First();
        }

        /// <summary>
        /// Spawns a crafting station through the console (cheats on) with a roof over it, as using it needs: wall pieces
        /// from the ground beside it up to the one that stands over it.
        /// </summary>
        public static CraftingStation Station(string prefab)
        {
            CraftingStation station = Spawn<CraftingStation>(prefab);
            foreach (Vector3 at in new[] { new Vector3(0f, -0.5f, 1f), new Vector3(0f, 0.5f, 1f), new Vector3(0f, 1.5f, 1f), new Vector3(0f, 1.5f, 0f) })
                Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), station.transform.position + at, Quaternion.identity, station.transform);
            return station;
        }

        /// <summary>Spawns a creature through the console and returns it, in reach in front of the player.</summary>
        public static Character Spawn(string prefab)
        {
            Player p = Player.m_localPlayer;
            bool cheats = global::Console.instance.IsCheatsEnabled();
            if (!cheats) Host.Game.Run("devcommands");
            Character c = Spawn<Character>(prefab);
            if (!cheats) Host.Game.Run("devcommands");
            c.transform.position = p.transform.position + p.transform.forward * 1.5f;  // it lands and comes up (nothing falls here)
            return c;
        }

        /// <summary>Removes a spawned creature at once.</summary>
        public static void Remove(Character c)
        {
            if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            Host.Game.Run("wait 0.02");
        }

        /// <summary>Closes the pause menu that the Escape closing a screen opened with it (the game takes no controls while it shows).</summary>
        public static void CloseMenu()
        {
            if (Menu.IsVisible()) Menu.instance.Hide();
        }

        /// <summary>Clicks the shown button with that label under the named screen (the nth, in the screen's order).</summary>
        public static void Click(string screen, string label, int nth = 0)
        {
            var buttons = GameObject.Find(screen).GetComponentsInChildren<Button>()
                .Where(b => b.gameObject.activeInHierarchy && b.GetComponentInChildren<Text>().text == label).ToList();
            buttons[nth].onClick.Invoke();
        }

        /// <summary>The settings page with that id.</summary>
        public static RhSettings.Page Page(string id) => RhSettings.Pages.Single(p => p.Id == id);

        /// <summary>The page's row with that title that holds a value (not its section or heading).</summary>
        public static RhSettings.Row Row(string page, string title) => Page(page).Rows.Find(r => r.Title == title && r.Value() != null);

        public static string LastLine => global::Console.instance.m_chatBuffer[^1];
    }
}
