/*
 * Holds the table of starting classes and the one-time choice that turns a class's stats into
 * extra stat points, plus the screen for picking one. ClassScreen lists every class and previews
 * the selected one's resulting stats and level. On confirm it calls Classes.Choose, which adds the
 * class bonus to the current stats, records the class name and asks for a save; then the level
 * screen opens. The recorded name also marks that a choice was made, so Choose does nothing once
 * it is set. Declining closes the screen, releases input and calls GraceRest.End.
 */
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using RuneheimCore;
namespace IxleVik
{
    // Starting classes modeled on Elden Ring's. You choose one once; its points
    // above 10 become free levels up front.
    public static class Classes
    {
        /// <summary>
        /// Name is shown to the player; ErName appears only in the log. Er is read by index against
        /// the Stats table, so each array needs at least Stats.Count entries.
        /// </summary>
        public class Def
        {
            public string Name, ErName, Blurb;
            public int[] Er; // Vigor, Mind, Endurance, Strength, Dexterity, Intelligence, Faith, Arcane
        }
        public static readonly Def[] All =
        {
            new Def { Name = "Vanguard of Eikthyr", ErName = "Vagabond", Blurb = "A shield-bearing warrior who answered the stag's call. Sturdy, and strong with sword and shield.", Er = new[] { 15, 10, 11, 14, 13, 9, 9, 7 } },
            new Def { Name = "Twinblade of Skoll and Hati", ErName = "Warrior", Blurb = "Quick hands and quicker feet. Fights with a blade in each hand.", Er = new[] { 11, 12, 11, 10, 16, 10, 8, 9 } },
            new Def { Name = "Berserkir", ErName = "Hero", Blurb = "A raider who lives for the axe. Hits hard and takes a beating.", Er = new[] { 14, 9, 12, 16, 9, 7, 8, 11 } },
            new Def { Name = "Fuling Raider", ErName = "Bandit", Blurb = "Lives by the knife and the bow, and by luck. Strikes first from the shadows.", Er = new[] { 10, 11, 10, 9, 13, 9, 8, 14 } },
            new Def { Name = "Dvergr Runecaster", ErName = "Astrologer", Blurb = "Taught the old runes deep in the Mistlands. Commands eitr from afar.", Er = new[] { 9, 15, 9, 8, 12, 16, 7, 9 } },
            new Def { Name = "Bog Witch Acolyte", ErName = "Prophet", Blurb = "Raised among the swamp's brews and prayers. Heals and wards with faith.", Er = new[] { 10, 14, 8, 11, 10, 7, 16, 10 } },
            new Def { Name = "Ashlands Duelist", ErName = "Samurai", Blurb = "A disciplined fighter from beyond the burning sea. Precise with blade and bow.", Er = new[] { 12, 11, 13, 12, 15, 9, 8, 8 } },
            new Def { Name = "Crypt Prisoner", ErName = "Prisoner", Blurb = "Escaped the sunken crypts with a cage still on the head. Mixes steel and sorcery.", Er = new[] { 11, 12, 11, 11, 14, 14, 6, 9 } },
            new Def { Name = "Hugin's Confessor", ErName = "Confessor", Blurb = "Sworn to the all-seeing raven. A spy who fights with both sword and faith.", Er = new[] { 10, 13, 10, 12, 12, 9, 14, 9 } },
            new Def { Name = "Fallen Viking", ErName = "Wretch", Blurb = "Dropped into this world with nothing at all. Every point is yours to earn.", Er = new[] { 10, 10, 10, 10, 10, 10, 10, 10 } },
        };
        /// <summary>
        /// Each stat's bonus is its class value above Stats.Base, clamped to 0..ClassMaxPerStat.
        /// For example, a value 5 above base with a cap of 3 gives 3, and values at or under base
        /// give 0.
        /// </summary>
        public static int[] Bonus(Def d)
        {
            var b = new int[Stats.Count];
            for (int i = 0; i < Stats.Count; i++)
                b[i] = Mathf.Clamp(d.Er[i] - Stats.Base, 0, Plugin.ClassMaxPerStat.Value);
            return b;
        }

        /// <summary>
        /// Read from the saved data on each access.
        /// </summary>
        public static string Chosen => SoulsData.GetString("Class");
        public static bool HasChosen => !string.IsNullOrEmpty(Chosen);

        public static void Choose(Def d)
        {
            // If Ensure fails or a class is already recorded, nothing changes.
            if (!SoulsData.Ensure() || HasChosen) return;
            var bonus = Bonus(d);
            // Works on a copy of the stored values and hands the whole array to SetStats.
            var stats = (int[])SoulsData.StatValues.Clone();
            // Adds Stats.Base as well as the bonus to each stored value, capped at Stats.Max;
            // Select previews the same formula.
            for (int i = 0; i < Stats.Count; i++) stats[i] = Mathf.Min(Stats.Max, stats[i] + Stats.Base + bonus[i]);
            SoulsData.SetStats(stats);
            // Once the name is set, HasChosen is true, which blocks any later Choose.
            SoulsData.SetString("Class", d.Name);
            SoulsSave.Soon();
            Plugin.Log.LogInfo($"Class chosen: {d.Name} ({d.ErName}), level {SoulsData.Level}");
        }
    }

    // The class pick. Picking is optional: "Decide later" closes it.
    public class ClassScreen : MonoBehaviour
    {
        /// <summary>
        /// One screen is built on first Open and reused after that.
        /// </summary>
        static ClassScreen instance;
        public static bool IsOpen => instance != null && instance.panel != null && instance.panel.activeSelf;

        public static void Open()
        {
            if (!SoulsData.Ensure()) return;
            if (instance == null || instance.panel == null)
            {
                var front = Jotunn.Managers.GUIManager.CustomGUIFront;
                // If there is no custom GUI layer, the level screen opens instead of this one.
                if (front == null) { LevelScreen.Open(true); return; }
                var go = new GameObject("IxleVik_ClassScreen", typeof(RectTransform));
                go.transform.SetParent(front.transform, false);
                instance = go.AddComponent<ClassScreen>();
                instance.Build();
            }
            bool was = instance.panel.activeSelf;
            instance.panel.SetActive(true);
            instance.panel.transform.SetAsLastSibling();
            // Input is blocked only when the screen changes from closed to open, matching the
            // single unblock in Confirm or Later.
            if (!was) Jotunn.Managers.GUIManager.BlockInput(true);
            // Every open starts on the first class.
            instance.Select(0);
        }

        GameObject panel;
        Text title, blurb, stats;
        int selected;
        /// <summary>
        /// One button per class, indexed like Classes.All.
        /// </summary>
        readonly Button[] rows = new Button[Classes.All.Length];

        void Build()
        {
            var ctr = new Vector2(0.5f, 0.5f);
            // Wood panel anchored right of centre, at 74% of the screen width, sized 760 by 640.
            panel = Jotunn.Managers.GUIManager.Instance.CreateWoodpanel(transform, new Vector2(0.74f, 0.5f), new Vector2(0.74f, 0.5f), Vector2.zero, 760f, 640f, true);
            Pad.Add((RectTransform)panel.transform, () => IsOpen, Later);
            var rt = (RectTransform)panel.transform;

            Label(rt, "CHOOSE YOUR ORIGIN", 30, new Vector2(0, 280), Jotunn.Managers.GUIManager.Instance.ValheimOrange, 700);
            Label(rt, "Chosen once. Your class gives free stat points.", 16, new Vector2(0, 248), new Color(0.75f, 0.72f, 0.65f), 700);

            // Class list on the left
            for (int i = 0; i < Classes.All.Length; i++)
            {
                // The click handler needs its own copy of the index: a lambda capturing i would
                // see the loop's final value, which is past the end of the array.
                int idx = i;
                var b = OneClick.Fix(Jotunn.Managers.GUIManager.Instance.CreateButton(Classes.All[i].Name, rt, ctr, ctr,
                    new Vector2(-190, 200 - i * 44), 330, 38)
                    .GetComponent<Button>());
                rows[i] = b;
                b.onClick.AddListener(() => Select(idx));
            }
            // Detail panel on the right
            title = Label(rt, "", 24, new Vector2(175, 200), Jotunn.Managers.GUIManager.Instance.ValheimOrange, 360);
            blurb = Label(rt, "", 16, new Vector2(175, 140), new Color(0.9f, 0.85f, 0.7f), 340, 80);
            stats = Label(rt, "", 18, new Vector2(175, -50), Color.white, 340, 260);
            stats.alignment = TextAnchor.UpperLeft;

            var choose = OneClick.Fix(Jotunn.Managers.GUIManager.Instance.CreateButton("Choose", rt, ctr, ctr, new Vector2(95, -280), 170, 40)
                .GetComponent<Button>());
            choose.onClick.AddListener(Confirm);
            var later = OneClick.Fix(Jotunn.Managers.GUIManager.Instance.CreateButton("Decide later", rt, ctr, ctr, new Vector2(275, -280), 170, 40)
                .GetComponent<Button>());
            later.onClick.AddListener(Later);
            panel.SetActive(false);
        }

        Text Label(RectTransform parent, string text, int size, Vector2 pos, Color color, float width, float height = 40)
        {
            var ctr = new Vector2(0.5f, 0.5f);
            var t = Jotunn.Managers.GUIManager.Instance.CreateText(text, parent, ctr, ctr, pos,
                Jotunn.Managers.GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, width, height, false)
                .GetComponent<Text>();
            // Every label is centred; the stats label is switched to upper-left after creation.
            t.alignment = TextAnchor.MiddleCenter;
            return t;
        }

        void Select(int i)
        {
            selected = i;
            var d = Classes.All[i];
            var bonus = Classes.Bonus(d);
            int bonusTotal = 0;
            foreach (int b in bonus) bonusTotal += b;
            title.text = d.Name;
            blurb.text = d.Blurb;
            var sb = new StringBuilder();
            // keep sums the points already held, so the heading shows the level after the bonus;
            // with none held it shows only the bonus total.
            int keep = 0; foreach (int v in SoulsData.StatValues) keep += v;
            sb.AppendLine("<color=#c8b48a>" + (keep > 0
                ? $"Level {keep + bonusTotal} (your {keep} points stay)"
                : $"Starts at level {bonusTotal}") + "</color>");
            sb.AppendLine();
            for (int s = 0; s < Stats.Count; s++)
            {
                int have = SoulsData.StatValues[s], add = bonus[s];
                // Each line pads the stat name to 13 characters and shows the value Choose would
                // produce. Stats with a bonus show it in orange; the rest are greyed.
                sb.AppendLine(add > 0 ? $"{Stats.Names[s],-13} {Mathf.Min(Stats.Max, have + Stats.Base + add)}   <color=#f0b45a>+{add}</color>" : $"<color=#8a8478>{Stats.Names[s],-13} {Mathf.Min(Stats.Max, have + Stats.Base + add)}</color>");
            }
            stats.text = sb.ToString();
            for (int row = 0; row < rows.Length; row++)
            {
                var t = rows[row].GetComponentInChildren<Text>();
                // Highlights the selected row's label and resets the others to white.
                if (t != null) t.color = row == i ? Jotunn.Managers.GUIManager.Instance.ValheimOrange : Color.white;
            }
        }

        void Confirm()
        {
            // Uses the row last passed to Select, which Open resets to 0.
            Classes.Choose(Classes.All[selected]);
            var player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.Center, $"<color=#f0c060>{Classes.All[selected].Name}</color>");
            panel.SetActive(false);
            Jotunn.Managers.GUIManager.BlockInput(false);
            // After a choice the level screen opens with the same argument as the fallback in
            // Open.
            LevelScreen.Open(true);
        }

        void Later()
        {
            panel.SetActive(false);
            Jotunn.Managers.GUIManager.BlockInput(false);
            GraceRest.End();
        }

        void Update()
        {
            // Escape acts like Decide later.
            if (IsOpen && Input.GetKeyDown(KeyCode.Escape)) Later();
        }
    }
}
