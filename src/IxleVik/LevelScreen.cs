/*
 * Builds and runs a tabbed panel under Jotunn's CustomGUIFront. Its pages spend runes on stats and
 * craft skills, split flask charges, pick talismans, keepsakes and a spirit, and list discovered
 * graces to travel to. Open or Prebuild create one shared instance, and Build lays out every page
 * once. After that, SetMode switches which page root is active and calls Refresh, which redraws
 * the header labels, rows, footers and the Confirm state for that page. Edits only collect as
 * pending state (Page.Pending, pendingTal, pendingKs, pendingSpirit) until Confirm writes them
 * through SoulsData, Talismans, Keepsakes or Spirits, and Open clears that state on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace IxleVik
{
    /// <summary>
    /// One component on a GameObject under the custom GUI. The static members reach it through
    /// instance, so until Open or Prebuild has built it they do nothing or return defaults.
    /// </summary>
    public class LevelScreen : MonoBehaviour
    {
        /// <summary>
        /// The panel that all static entry points share. It is replaced only when it or its panel
        /// is null.
        /// </summary>
        private static LevelScreen instance;
        private GameObject panel;
        /// <summary>
        /// Header and footer labels shared by every page. Each Refresh branch rewrites all of them,
        /// so switching pages leaves no stale text.
        /// </summary>
        private Text titleText, levelText, heldText, costText, footer1, footer2;
        private Button confirmButton;
        /// <summary>
        /// One page of rows. Names, Values, Blurbs and Pending all use the row index and get the
        /// length that BuildPage takes from its names array.
        /// </summary>
        private class Page
        {
            public GameObject Root;
            public Text[] Names, Values, Blurbs;
            /// <summary>
            /// Uncommitted change per row. On the stat and craft pages it counts the points picked.
            /// On the flask page row 1 holds the charges moved to eitr and row 0 holds the negative
            /// of that.
            /// </summary>
            public int[] Pending;
        }

        /// <summary>
        /// The numeric values index the tabs array, so Build must create the tab buttons in this
        /// same order. FlaskTab's (int)Mode indices and SetMode's interactable loop both
        /// rely on it. TabOrder only sets the on-screen order.
        /// </summary>
        private enum Mode
        {
            Combat = 0,
            Craft = 1,
            Flask = 2,
            Talisman = 3,
            Travel = 4,
            Spirit = 5,
            Keepsake = 6,
        }

        /// <summary>
        /// Indexed by (int)Mode, so the button at index 2 is the Flask tab no matter where TabOrder
        /// places it on the bar.
        /// </summary>
        private Button[] tabs;
        /// <summary>
        /// One page per mode except Travel, which has its own widgets built by BuildTravel.
        /// </summary>
        private Page combat, craft, flask, talisman, spirit, keepsake;
        /// <summary>
        /// null keeps the worn spirit. Any non-null value, including "" for none, is a pick that
        /// waits for Confirm.
        /// </summary>
        private string pendingSpirit;

        // the chosen talisman for each slot. null = leave it alone; "" = empty
        private readonly string[] pendingTal = new string[Talismans.MaxSlots];

        // keepsakes worn, one per keepsake slot. null = leave alone; "" = empty
        private readonly string[] pendingKs = new string[Keepsakes.MaxSlots];

        /// <summary>
        /// Row 0 is health and row 1 is eitr. This matches the pair Owned returns for the flask
        /// page and the row test in ShiftFlask.
        /// </summary>
        private static readonly string[] FlaskNames = { "Health flask charges", "Eitr flask charges" };
        private static readonly string[] FlaskBlurbs =
        {
            "+ takes a charge from the eitr flask, - gives one to it",
            "+ takes a charge from the health flask, - gives one to it"
        };
        /// <summary>
        /// BuildPage takes its row count from this array, so the talisman page gets four rows. The
        /// blurbs start empty and RefreshTalismans fills them.
        /// </summary>
        private static readonly string[] SlotNames = { "Slot 1", "Slot 2", "Slot 3", "Slot 4" };
        private static readonly string[] SlotBlurbs = { "", "", "", "" };

        // the order of the tabs on the bar, and the order TAB steps through them
        private static readonly Mode[] TabOrder =
        {
            Mode.Combat, Mode.Craft, Mode.Flask, Mode.Talisman, Mode.Keepsake, Mode.Spirit, Mode.Travel
        };

        /// <summary>
        /// Kept between opens, because Open calls SetMode with the mode that was last shown.
        /// </summary>
        private Mode mode;

        private const float PanelW = 800f;
        /// <summary>
        /// Number of graces listed per travel page. It also sets the size of the three travel
        /// widget arrays below.
        /// </summary>
        private const int TravelRows = 8;
        private readonly Text[] travelNames = new Text[TravelRows];
        private readonly Text[] travelInfo = new Text[TravelRows];
        private readonly Button[] travelButtons = new Button[TravelRows];
        private GameObject travelRoot;
        private Text travelPageText;
        /// <summary>
        /// Rebuilt on every RefreshTravel. TravelTo looks a row up as travelPage * TravelRows +
        /// row, so it has to be the same list that was last drawn.
        /// </summary>
        private List<Vector3> travelList = new List<Vector3>();
        private int travelPage;

        /// <summary>
        /// The current mode's name while the panel is visible, otherwise "".
        /// </summary>
        public static string OpenPage => IsOpen ? instance.mode.ToString() : "";

        private readonly static CultureInfo Ci = CultureInfo.InvariantCulture;
        private readonly static Color Soft = new Color(0.9f, 0.85f, 0.7f);
        private readonly static Color Dim = new Color(0.75f, 0.72f, 0.65f);

        /// <summary>
        /// True only once the panel exists and is active, so Close and Hide are no-ops before the
        /// first Open.
        /// </summary>
        public static bool IsOpen => instance != null && instance.panel != null && instance.panel.activeSelf;

        public static void Open(bool atGrace = false)
        {
            // Returns before anything is built or shown when there is no character data.
            if (!SoulsData.Ensure()) return;              // no character loaded
            // Builds on demand when Prebuild has not already done so, or when the earlier panel
            // has been destroyed.
            if (instance == null || instance.panel == null)
            {
                GameObject gui = GUIManager.CustomGUIFront;
                // Without the GUI root there is nowhere to parent the panel, so it logs and gives
                // up.
                if (gui == null) { Plugin.Log.LogWarning("CustomGUIFront not available; level-up screen not opened."); return; }
                GameObject root = new GameObject("IxleVik_LevelScreen", typeof(RectTransform));
                root.transform.SetParent(gui.transform, false);
                instance = root.AddComponent<LevelScreen>();
                instance.Build();
            }

            // nothing pending from last time
            foreach (Page p in new[] { instance.combat, instance.craft, instance.flask, instance.talisman, instance.keepsake })
                Array.Clear(p.Pending, 0, p.Pending.Length);
            // Clearing to null means every slot shows what is worn until a new pick is made.
            Array.Clear(instance.pendingTal, 0, instance.pendingTal.Length);
            Array.Clear(instance.pendingKs, 0, instance.pendingKs.Length);
            instance.pendingSpirit = null;

            RectTransform rt = (RectTransform)instance.panel.transform;
            // At a grace the panel is anchored at 74% of the screen width instead of the centre.
            // The anchoredPosition reset below keeps it exactly on that anchor.
            Vector2 a = new Vector2(atGrace ? 0.74f : 0.5f, 0.5f);
            rt.anchorMin = a;
            rt.anchorMax = a;
            rt.anchoredPosition = Vector2.zero;

            // Read before SetActive so BlockInput(true) runs only when the panel goes from hidden
            // to shown. This pairs it with the single BlockInput(false) in Close or Hide.
            bool reopened = instance.panel.activeSelf;
            instance.panel.SetActive(true);
            // Moves the panel to the end of its parent's children so it draws above the other
            // custom GUI elements.
            instance.panel.transform.SetAsLastSibling();
            if (!reopened) GUIManager.BlockInput(true);
            // Shows the page that was last open, and its Refresh also runs FlaskTab to update tab
            // visibility.
            instance.SetMode(instance.mode);
        }

        // step to the next shown tab in direction d; Travel and hidden tabs are skipped
        private void CycleTab(int d)
        {
            // Travel is left out because its button starts GraceTravel rather than opening a page.
            // Hidden tabs are left out too.
            var shown = new List<Mode>();
            foreach (Mode m in TabOrder)
                if (m != Mode.Travel && tabs[(int)m].gameObject.activeSelf) shown.Add(m);
            if (shown.Count == 0) return;
            // If the current mode is not in the list, for example Travel, stepping starts from the
            // first shown tab.
            int i = shown.IndexOf(mode);
            if (i < 0) i = 0;
            // Adding Count keeps the value positive when d is -1. With four shown tabs, going back
            // from index 0 gives (0 - 1 + 4) % 4 = 3, the last one.
            SetMode(shown[(i + d + shown.Count) % shown.Count]);
        }

        // build the panel up front, at game start, so the first E press has nothing to build
        public static void Prebuild()
        {
            // Same construction as in Open, but with no character check and nothing shown. It does
            // nothing if the panel already exists or the GUI root is missing.
            if (instance != null && instance.panel != null) return;
            GameObject gui = GUIManager.CustomGUIFront;
            if (gui == null) return;
            GameObject root = new GameObject("IxleVik_LevelScreen", typeof(RectTransform));
            root.transform.SetParent(gui.transform, false);
            instance = root.AddComponent<LevelScreen>();
            instance.Build();
        }

        /// <summary>
        /// These helpers open the panel at the grace anchor and then jump straight to one page.
        /// </summary>
        public static void TestTalismans() { Open(true); if (instance != null) instance.SetMode(Mode.Talisman); }
        public static void TestKeepsakes() { Open(true); if (instance != null) instance.SetMode(Mode.Keepsake); }
        public static void TestSpirits() { Open(true); if (instance != null) instance.SetMode(Mode.Spirit); }

        public static void Close()
        {
            // Because of this guard, GraceRest.End runs only when a visible panel is closed.
            if (!IsOpen) return;
            instance.panel.SetActive(false);
            GUIManager.BlockInput(false);
            GraceRest.End();
        }

        // put it away without ending the rest at the grace
        public static void Hide()
        {
            // Same as Close but without GraceRest.End. Grace travel uses it to put the panel away
            // while staying at the grace.
            if (!IsOpen) return;
            instance.panel.SetActive(false);
            GUIManager.BlockInput(false);
        }

        private void Build()
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            // An 800 by 770 wood panel centred on this object. Every other widget is a child of
            // it.
            panel = GUIManager.Instance.CreateWoodpanel(transform, mid, mid, Vector2.zero, PanelW, 770f, true);
            RectTransform p = (RectTransform)panel.transform;

            // TAB cycles through the tabs; ESC closes
            Pad.Add(p, () => IsOpen, Close, CycleTab);

            // the tabs sit on one row; Confirm and Close are lower
            tabs = new[]
            {
                Button(p, "Level Up",   new Vector2(0f, 345f), 126f, delegate { SetMode(Mode.Combat); }),
                Button(p, "Craft Skills",  new Vector2(0f, 345f), 126f, delegate { SetMode(Mode.Craft); }),
                Button(p, "Flasks",     new Vector2(0f, 345f), 126f, delegate { SetMode(Mode.Flask); }),
                Button(p, "Talismans",  new Vector2(0f, 345f), 126f, delegate { SetMode(Mode.Talisman); }),
                Button(p, "Travel",     new Vector2(0f, 345f), 126f, GraceTravel.Begin),
                Button(p, "Spirits",      new Vector2(0f, 345f), 126f, delegate { SetMode(Mode.Spirit); }),
                Button(p, "Keepsakes",   new Vector2(0f, 345f), 126f, delegate { SetMode(Mode.Keepsake); }),
            };
            // The tab buttons above are all created at the same point. FlaskTab spreads them
            // across the bar and resizes them on every Refresh.
            titleText = Label(p, "", 32, new Vector2(0f, 298f), GUIManager.Instance.ValheimOrange, 500f);
            levelText = Label(p, "", 22, new Vector2(0f, 260f), Color.white, 560f);
            heldText = Label(p, "", 18, new Vector2(0f, 228f), Soft, 520f);
            costText = Label(p, "", 18, new Vector2(0f, 204f), Soft, 520f);

            // Each page's row count comes from its names array. The blurb array is only read at
            // those indices, so it must be at least as long.
            combat = BuildPage(p, Stats.Names, Stats.Blurbs);
            craft = BuildPage(p, CraftSkills.Names, CraftSkills.Blurbs);
            flask = BuildPage(p, FlaskNames, FlaskBlurbs);
            talisman = BuildPage(p, SlotNames, SlotBlurbs);
            // The spirit page has a single row, and its text is filled in by RefreshSpirits.
            spirit = BuildPage(p, new[] { "Spirit" }, new[] { "" });
            string[] ksNames = new string[Keepsakes.MaxSlots];
            for (int i = 0; i < Keepsakes.MaxSlots; i++) ksNames[i] = "Keepsake " + (i + 1);
            // Keepsake rows use a 44 spacing instead of 46, so row i sits at y = 152 - 44i. A
            // fresh string array of nulls becomes empty blurbs through the ?? in BuildPage.
            keepsake = BuildPage(p, ksNames, new string[Keepsakes.MaxSlots], 44f);
            BuildTravel(p);

            footer1 = Label(p, "", 15, new Vector2(0f, -226f), Soft, 640f);
            footer2 = Label(p, "", 15, new Vector2(0f, -252f), Soft, 640f);
            // Confirm acts only on the page that is current when it is pressed.
            confirmButton = Button(p, "Confirm", new Vector2(0f, -320f), 170f, Confirm);
            Button(p, "Close", new Vector2(190f, -320f), 170f, Close);
            // Built hidden. Open is what shows it.
            panel.SetActive(false);

        }

        private Page BuildPage(RectTransform parent, string[] names, string[] blurbs, float rowH = 46f)
        {
            // All four arrays get the same length, so later loops can index any of them with a row
            // number.
            var page = new Page { Names = new Text[names.Length], Values = new Text[names.Length], Blurbs = new Text[names.Length], Pending = new int[names.Length] };
            page.Root = new GameObject("Page", typeof(RectTransform));
            RectTransform pr = (RectTransform)page.Root.transform;
            pr.SetParent(parent, false);
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
            // A zero-size root centred on the panel, so each row's position is an offset from the
            // panel centre.
            pr.sizeDelta = Vector2.zero;

            for (int i = 0; i < names.Length; i++)
            {
                // The loop variable is copied because the button closures below capture a
                // variable. Without the copy they would all share the final value of i.
                int row = i;
                // With the default 46 spacing, row 0 is at y 152 and row 3 is at 152 - 138 = 14.
                float y = 152f - i * rowH;

                // the blurb below each name says what the row does
                page.Names[i] = Label(pr, names[i], 20, new Vector2(-100f, y + 7f), Color.white, 430f);
                // The name sits 7 above the row centre and the blurb 12 below it, both
                // left-aligned in a column to the left of the value.
                page.Names[i].alignment = TextAnchor.MiddleLeft;
                // A null blurb becomes "", which is how the keepsake page's null array is
                // accepted.
                page.Blurbs[i] = Label(pr, blurbs[i] ?? "", 12, new Vector2(-100f, y - 12f), Dim, 430f);
                page.Blurbs[i].alignment = TextAnchor.MiddleLeft;
                page.Values[i] = Label(pr, "", 20, new Vector2(100f, y), Color.white, 150f);
                // The page is decided when the button is clicked, not when it is built. flask,
                // talisman and the other fields are assigned only after BuildPage returns, but
                // they are set by the time anyone clicks.
                Button(pr, "-", new Vector2(205f, y), 40f, delegate
                {
                    // The flask, talisman, keepsake and spirit pages have their own rules. Stat
                    // and craft rows can only take back points that are still pending.
                    if (page == flask) ShiftFlask(row, -1);
                    else if (page == talisman) CycleTalisman(row, -1);
                    else if (page == keepsake) CycleKeepsake(row, -1);
                    else if (page == spirit) CycleSpirit(-1);
                    else if (CanRemove(page, row)) { page.Pending[row]--; Refresh(); }
                    else Hint("Nothing to take back: - only removes points you haven't confirmed yet.");
                });
                // On the stat and craft pages, + adds one pending point when CanAdd allows it.
                // Otherwise it explains whether the row is at its maximum or the wallet cannot
                // cover the total.
                Button(pr, "+", new Vector2(255f, y), 40f, delegate
                {
                    // The not-enough hint shows PendingCost plus the next point's cost. This is
                    // the same sum that CanAdd checks against the wallet.
                    if (page == flask) ShiftFlask(row, +1);
                    else if (page == talisman) CycleTalisman(row, +1);
                    else if (page == keepsake) CycleKeepsake(row, +1);
                    else if (page == spirit) CycleSpirit(+1);
                    else if (CanAdd(page, row)) { page.Pending[row]++; Refresh(); }
                    else if (Owned(page)[row] + page.Pending[row] >= Max(page, row)) Hint("Already at the maximum.");
                    else Hint("Not enough " + (page == craft ? "craft runes" : "runes") + ": the next point costs " +
                              (PendingCost(page) + NextCost(page, row, 0)).ToString("N0", Ci) + " in total, you have " +
                              Wallet(page).ToString("N0", Ci) + ".");
                });
            }
            // Returned with Root active; SetMode hides every page except the current one.
            return page;
        }

        // the spirit to show on the spirit page: the pending pick, else the one worn
        public static string ShownSpirit => instance != null && instance.pendingSpirit != null ? instance.pendingSpirit : Spirits.Worn;

        // make a spirit the pending choice. only worn once the panel's Confirm is pressed, so backing
        // out of the panel does not silently change which spirit the bell calls. "" takes none off
        public static void ChooseSpirit(string id)
        {
            // Does nothing until the panel has been built.
            if (instance == null) return;
            id = id ?? "";
            // Picking the spirit already worn clears the pick, which disables Confirm on this
            // page.
            instance.pendingSpirit = id == Spirits.Worn ? null : id;
            instance.Refresh();
        }

        private void CycleSpirit(int dir)
        {
            // The first offer is always "", so - and + can reach taking the spirit off.
            var offers = new List<string> { "" };                      // "" is leaving the bell empty
            foreach (Spirits.Def d in Spirits.All)
                if (Spirits.Owns(d.Id)) offers.Add(d.Id);

            // Only the empty offer is present, which means no spirit is owned.
            if (offers.Count <= 1)
            {
                Hint("You don't have any spirits yet. Traders sell them (Hildir: the Mimic Veil).");
                return;
            }
            // If the shown spirit is not in the offers (IndexOf gives -1), stepping starts from
            // the empty offer.
            int i = Mathf.Max(0, offers.IndexOf(ShownSpirit));
            ChooseSpirit(offers[(i + dir + offers.Count) % offers.Count]);
        }

        private void RefreshSpirits()
        {
            titleText.text = "SPIRITS";
            // Find is given "" when no spirit is worn or picked. A null result shows as none.
            Spirits.Def d = Spirits.Find(ShownSpirit);
            int have = Spirits.Owned().Count;
            // For example, one owned gives "1 spirit unlocked" and three give "3 spirits
            // unlocked".
            levelText.text = $"{have} spirit{(have == 1 ? "" : "s")} unlocked";
            heldText.text = pendingSpirit != null ? "Press Confirm to wear your pick" : "Pick the spirit your Calling Bell calls with - / +, then Confirm";
            costText.text = "";

            string note = pendingSpirit != null ? "  <color=#8a8070>(not confirmed)</color>" : "";
            spirit.Names[0].text = (d != null ? "Spirit: " + d.Name : "Spirit: none") + note;
            // Cooldown is divided by 60 to show minutes and Life is shown as seconds. The format
            // "0" rounds each value to a whole number.
            spirit.Blurbs[0].text = d != null ? $"{d.Blurb} {d.Eitr:0} eitr, {d.Life:0} s, {d.Cooldown / 60f:0} min to answer again." : "";
            spirit.Values[0].text = "";

            footer1.text = "Ring the Calling Bell (crafted at a forge) to call the spirit you wear.";
            footer2.text = "Spirits are sold by traders and unlocked on this character.";
        }

        private static void Hint(string text)
        {
            // With no local player the hint is dropped silently.
            var p = Player.m_localPlayer;
            p?.Message(MessageHud.MessageType.Center, text);
        }

        private void CycleTalisman(int slot, int dir)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;

            // Slots at or beyond the number of open slots are locked and cannot be cycled.
            if (slot >= Talismans.Slots)
            {
                Hint("This slot is locked. Use a Talisman Pouch to open it.");
                return;
            }

            // The options also depend on the pending picks in other slots, through ShownInSlot.
            var opts = ChoiceOptions(p, slot);
            // Only the empty choice is on offer and the slot is empty, so there is nothing to
            // cycle to.
            if (opts.Count <= 1 && ShownInSlot(slot) == "")
            {
                Hint("You haven't learned any talismans yet. Talisman Scrolls teach them.");
                return;
            }

            // Same wrap-around step as CycleTab. If the shown talisman is not in the list,
            // stepping starts from the empty choice.
            int i = Mathf.Max(0, opts.IndexOf(ShownInSlot(slot)));
            Choose(p, slot, opts[(i + dir + opts.Count) % opts.Count]);
        }

        // what a slot will hold once you press Confirm: the pending choice if you have made one, otherwise what is worn
        public static string ShownInSlot(int slot)
        {
            // Out-of-range slots, or a panel that was never built, fall through to what is worn.
            string pending = instance != null && slot >= 0 && slot < instance.pendingTal.Length ? instance.pendingTal[slot] : null;
            return pending ?? Talismans.InSlot(slot);
        }

        // what the panel offers for a slot: empty, plus every talisman you have learned that is not already
        // in another slot. you can leave a slot empty or put the same talisman in only one place
        public static System.Collections.Generic.List<string> ChoiceOptions(Player p, int slot)
        {
            // The order is the empty choice, then the slot's current talisman, then the others in
            // Talismans.All order. That keeps cycling stable.
            var opts = new System.Collections.Generic.List<string> { "" };
            string shown = ShownInSlot(slot);
            if (shown != "") opts.Add(shown);             // a talisman you already have in this slot
            foreach (Talismans.Def d in Talismans.All)
            {
                // Skips talismans that are already listed (the one shown here) and talismans that
                // are not owned.
                if (opts.Contains(d.Id) || !Talismans.Owns(d.Id)) continue;
                bool taken = false;
                // Only open slots are checked, using pending-or-worn values. A talisman picked out
                // of another slot but not yet confirmed is therefore offered here again.
                for (int s = 0; s < Talismans.Slots; s++)
                    if (s != slot && ShownInSlot(s) == d.Id) taken = true;   // already in another slot
                if (!taken) opts.Add(d.Id);
            }
            return opts;
        }

        // choose a pending talisman (or none) for a slot; the rest is unchanged
        public static void Choose(Player p, int slot, string id)
        {
            // Does nothing before the panel exists or for an out-of-range slot.
            if (instance == null || slot < 0 || slot >= instance.pendingTal.Length) return;
            id = id ?? "";
            // If slot 0 wears "a" and "b" is picked, the pending value becomes "b". Cycling back
            // to "a" stores null, which cancels the pick instead of keeping a no-op change.
            instance.pendingTal[slot] = id == Talismans.InSlot(slot) ? null : id;   // null means "put it back"
            instance.Refresh();
        }

        private bool TalismansChanged()
        {
            // Any non-null entry, including "" for emptying a slot, counts as a change and enables
            // Confirm.
            foreach (string s in pendingTal) if (s != null) return true;
            return false;
        }


        // what a keepsake slot shows while the panel is open: the pending choice, else what is worn there
        public static string ShownInKeepsakeSlot(int slot)
        {
            // Works like ShownInSlot, but against the keepsake picks and Keepsakes.InSlot.
            string pending = instance != null && slot >= 0 && slot < instance.pendingKs.Length ? instance.pendingKs[slot] : null;
            return pending ?? Keepsakes.InSlot(slot);
        }

        // choose a pending keepsake (or none) for a slot; the rest stays as it is
        public static void ChooseKeepsake(Player p, int slot, string id)
        {
            if (instance == null || slot < 0 || slot >= instance.pendingKs.Length) return;
            id = id ?? "";
            // Picking what is already worn stores null, so a no-op pick does not count as a
            // change.
            instance.pendingKs[slot] = id == Keepsakes.InSlot(slot) ? null : id;   // back where it was
            instance.Refresh();
        }

        private bool KeepsakesChanged()
        {
            // A non-null entry, even "", counts as a change.
            foreach (string s in pendingKs) if (s != null) return true;
            return false;
        }

        private void CycleKeepsake(int slot, int dir)
        {
            // Builds its options the same way ChoiceOptions does for talismans. It checks every
            // keepsake slot, since the keepsake page has no locked slots.
            if (Player.m_localPlayer == null) return;
            var opts = new System.Collections.Generic.List<string>();
            opts.Add("");
            string shown = ShownInKeepsakeSlot(slot);
            if (shown != "") opts.Add(shown);            // a keepsake you already have in this slot
            foreach (Keepsakes.Def d in Keepsakes.All)
            {
                if (opts.Contains(d.Id) || !Keepsakes.Owns(d.Id)) continue;
                bool taken = false;
                for (int s = 0; s < Keepsakes.MaxSlots; s++)
                    if (s != slot && ShownInKeepsakeSlot(s) == d.Id) taken = true;   // already in another slot
                if (!taken) opts.Add(d.Id);
            }
            // The slot is empty and no owned keepsake is free for it.
            if (opts.Count <= 1 && shown == "")
            {
                Hint("You haven't unlocked any keepsakes yet. Raise a craft skill to 5.");
                return;
            }
            // If the shown keepsake is missing from the options, stepping starts from the empty
            // choice.
            int i = Mathf.Max(0, opts.IndexOf(shown));
            ChooseKeepsake(Player.m_localPlayer, slot, opts[(i + dir + opts.Count) % opts.Count]);
        }

        private void RefreshKeepsakes()
        {
            titleText.text = "KEEPSAKES";
            // Compares the owned count with the total defined.
            int have = Keepsakes.OwnedCount();
            levelText.text = $"{have} of {Keepsakes.All.Length} unlocked";
            // The changed text appears as soon as any slot holds a pick, including one that
            // empties it.
            heldText.text = KeepsakesChanged() ? "Press Confirm to wear your picks" : "Pick up to 8 keepsakes with - / +, then Confirm";
            costText.text = "";

            for (int i = 0; i < Keepsakes.MaxSlots; i++)
            {
                keepsake.Values[i].text = "";
                Keepsakes.Def d = Keepsakes.Find(ShownInKeepsakeSlot(i));
                string note = pendingKs[i] != null ? "  <color=#8a8070>(not confirmed)</color>" : "";
                // A keepsake shown in a slot but no longer owned is marked as locked, though it
                // still occupies the slot.
                bool locked = d != null && !Keepsakes.Owns(d.Id);
                keepsake.Names[i].text = (d != null ? $"{i + 1}: {d.ColoredName}" + (locked ? "  <color=#8a8070>(skill too low)</color>" : "") : $"{i + 1}: empty") + note;
                keepsake.Blurbs[i].text = d != null ? d.Effect : "";
            }
            footer1.text = "Two keepsakes unlock at every 5 levels of each craft skill.";
            footer2.text = "A keepsake works while its craft skill is at its level.";
        }

        // flask charges move as one pair: one more to a flask, one fewer from the other
        private void ShiftFlask(int row, int delta)
        {
            // d is the change to the eitr share. + on row 1 adds eitr, while + on row 0 adds
            // health and so takes one from eitr.
            int d = row == 1 ? delta : -delta;
            // With TotalCharges 6, EitrShare 2 and nothing pending, + on health gives d = -1 and
            // Clamp(1, 0, 6) - 2 = -1 moved. From an eitr share of 0, another health + clamps back
            // to 0, moved stays equal to Pending[1], and the hint is shown.
            int moved = Mathf.Clamp(Flask.EitrShare + flask.Pending[1] + d, 0, Flask.TotalCharges) - Flask.EitrShare;
            if (moved == flask.Pending[1])
            {
                // d > 0 means moving a charge to eitr, which fails when no health charges are
                // left. d < 0 fails when no eitr charges are left.
                Hint(d > 0 ? "No health charges left to move." : "No eitr charges left to move.");
                return;
            }
            // The two rows always sum to zero, so the total charge count never changes.
            flask.Pending[1] = moved;
            flask.Pending[0] = -moved;
            Refresh();
        }

        // show or hide the optional tabs and lay out the shown ones evenly across the bar
        private void FlaskTab()
        {
            // Guards against being called before Build has created all seven tabs.
            if (tabs == null || tabs.Length < 7) return;

            // the flask, travel and spirit tabs are only shown while their features are on
            bool flasksShown = Flask.Enabled;
            bool travelShown = Plugin.EldenRingMode.Value;
            bool spiritsShown = Spirits.On;
            // SetActive is called only when the visibility actually changes.
            if (tabs[(int)Mode.Flask].gameObject.activeSelf != flasksShown) tabs[(int)Mode.Flask].gameObject.SetActive(flasksShown);
            if (tabs[(int)Mode.Travel].gameObject.activeSelf != travelShown) tabs[(int)Mode.Travel].gameObject.SetActive(travelShown);
            if (tabs[(int)Mode.Spirit].gameObject.activeSelf != spiritsShown) tabs[(int)Mode.Spirit].gameObject.SetActive(spiritsShown);

            int shown = 0;
            foreach (Mode m in TabOrder) if (tabs[(int)m].gameObject.activeSelf) shown++;
            const float width = 760f;
            // Each tab gets at most 134 units. With 7 shown, 760 / 7 ≈ 108.6 each, so the buttons
            // are about 102.6 wide after the 6 gap. With 5 shown the 152 share is capped to 134.
            float step = Mathf.Min(134f, width / Mathf.Max(1, shown));
            const float gap = 6f;
            float w = step - gap;
            int index = 0;
            foreach (Mode m in TabOrder)
            {
                Button b = tabs[(int)m];
                if (!b.gameObject.activeSelf) continue;

                RectTransform t = (RectTransform)b.transform;
                // Centres the row of buttons. With 5 shown, index 0 is at (0 - 2) * 134 = -268 and
                // index 4 is at +268.
                Vector2 target = new Vector2((index - (shown - 1) / 2f) * step, t.anchoredPosition.y);
                // Positions and sizes are written only when they differ by more than a small
                // tolerance, so repeated Refresh calls leave settled tabs alone.
                if ((t.anchoredPosition - target).sqrMagnitude > 0.25f) t.anchoredPosition = target;
                if (Mathf.Abs(t.sizeDelta.x - w) > 0.5f) t.sizeDelta = new Vector2(w, t.sizeDelta.y);
                index++;
            }

            // the page of a hidden tab falls back to Level Up
            if ((!flasksShown && mode == Mode.Flask) || (!travelShown && mode == Mode.Travel)
                || (!spiritsShown && mode == Mode.Spirit)) SetMode(Mode.Combat);
        }

        private void SetMode(Mode m)
        {
            // Every page root is switched here, so exactly one page, or the travel root, stays
            // visible.
            mode = m;
            combat.Root.SetActive(m == Mode.Combat);
            craft.Root.SetActive(m == Mode.Craft);
            flask.Root.SetActive(m == Mode.Flask);
            talisman.Root.SetActive(m == Mode.Talisman);
            spirit.Root.SetActive(m == Mode.Spirit);
            keepsake.Root.SetActive(m == Mode.Keepsake);
            travelRoot.SetActive(m == Mode.Travel);
            // Entering Travel always starts at its first page.
            if (m == Mode.Travel) travelPage = 0;

            // The tab of the current page is disabled. This relies on tab index i being (int)Mode
            // i.
            for (int i = 0; i < tabs.Length; i++)
                tabs[i].interactable = (int)m != i;

            Refresh();
        }

        /// <summary>
        /// Travel falls through to the combat page. Refresh checks mode itself before using this
        /// value on the travel page.
        /// </summary>
        private Page Current => mode == Mode.Craft ? craft : mode == Mode.Flask ? flask : mode == Mode.Talisman ? talisman : mode == Mode.Spirit ? spirit : mode == Mode.Keepsake ? keepsake : combat;

        // the talisman, spirit and keepsake pages hold one thing per row, not a bought-for-runes value, so
        // the cost sums skip them
        private bool Equipment(Page p) => p == talisman || p == spirit || p == keepsake;

        // what is owned, in the page's own units
        private int[] Owned(Page p)
        {
            // The craft page's owned values come straight from SoulsData.CraftValues. Preview only
            // reads them into a new array.
            if (p == craft) return SoulsData.CraftValues;
            // Row 0 holds the health charges and row 1 the eitr share, in the same order as
            // FlaskNames.
            if (p == flask) return new[] { Flask.MaxCharges, Flask.EitrShare };
            // Zero arrays sized to the rows keep Preview and Refresh's value loop in step with the
            // equipment pages.
            if (p == talisman) return new int[Talismans.MaxSlots];
            if (p == keepsake) return new int[Keepsakes.MaxSlots];
            if (p == spirit) return new int[1];
            return SoulsData.StatValues;
        }

        /// <summary>
        /// The equipment pages fall through to Stats.Max, but their buttons never reach CanAdd.
        /// </summary>
        private int Max(Page p, int row) => p == craft ? CraftSkills.Max : p == flask ? Flask.TotalCharges : Stats.Max;

        /// <summary>
        /// The craft page spends craft runes. Every other page is shown against the main runes.
        /// </summary>
        private long Wallet(Page p) => p == craft ? SoulsData.CraftRunes : SoulsData.Runes;

        // points you have picked but not confirmed, across this page
        private int Total(Page p) { if (p == flask || Equipment(p)) return 0; int t = 0; foreach (int n in p.Pending) t += n; return t; }

        /// <summary>
        /// On the flask page any move shows up as non-zero entries in both rows.
        /// </summary>
        private static bool AnyChange(Page p) { foreach (int n in p.Pending) if (n != 0) return true; return false; }

        // the - button only removes what you have picked but not confirmed, so it can never reach below what you own
        private static bool CanRemove(Page p, int row) => p.Pending[row] > 0;

        /// <summary>
        /// The cost depends on the total level reached, not on the row. At level 10 with 2 points
        /// pending, the next point costs Cost(12).
        /// </summary>
        private long NextCost(Page p, int row, int extraPending)
        {
            if (p == flask || Equipment(p)) return 0;
            int level = (p == craft ? SoulsData.CraftLevel : SoulsData.Level) + Total(p) + extraPending;
            return p == craft ? CraftSkills.Cost(level) : Stats.Cost(level);
        }

        /// <summary>
        /// Adds up the cost of each pending point at the level it will be bought at. From level 10
        /// with 3 pending, that is Cost(10) + Cost(11) + Cost(12).
        /// </summary>
        private long PendingCost(Page p)
        {
            long total = 0;
            if (p == flask || Equipment(p)) return 0;
            int base_ = p == craft ? SoulsData.CraftLevel : SoulsData.Level;
            int n = Total(p);
            for (int i = 0; i < n; i++) total += p == craft ? CraftSkills.Cost(base_ + i) : Stats.Cost(base_ + i);
            return total;
        }

        private bool CanAdd(Page p, int row)
        {
            // The row's cap counts points that are still pending.
            if (Owned(p)[row] + p.Pending[row] >= Max(p, row)) return false;
            // Together with NextCost this checks Cost(base) through Cost(base + n) against the
            // wallet, where n is the number already pending.
            return PendingCost(p) + NextCost(p, row, 0) <= Wallet(p);
        }

        // what a page will look like once confirmed
        private int[] Preview(Page p)
        {
            // Owned plus Pending, row by row, in a new array. The owned values are left unchanged.
            int[] owned = Owned(p), next = new int[owned.Length];
            for (int i = 0; i < owned.Length; i++) next[i] = owned[i] + p.Pending[i];
            return next;
        }

        private void Confirm()
        {
            // Asks for a save shortly after any Confirm press, before the checks below decide
            // whether anything changes.
            SoulsSave.Soon(1f);     // save the allocation now, not at the next autosave
            Page p = Current;

            // the spirit pending pick worn with the panel's Confirm
            if (p == spirit)
            {
                // Without a pick there is nothing to wear.
                if (pendingSpirit == null) return;
                Spirits.Wear(pendingSpirit);
                Spirits.Def d = Spirits.Find(pendingSpirit);
                pendingSpirit = null;
                // A null definition means the pick was "", so the spirit was taken off.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, d != null ? d.Name + " worn" : "Spirit taken off");
                Refresh();
                return;
            }

            if (p == keepsake)
            {
                Player kp = Player.m_localPlayer;
                // Needs a player, and at least one slot must have a pick.
                if (kp == null || !KeepsakesChanged()) return;
                // take off what changed first, so a swap does not double up
                for (int i = 0; i < pendingKs.Length; i++)
                    if (pendingKs[i] != null) Keepsakes.Equip(kp, i, "");
                // Second pass: equip the new keepsakes, skipping slots picked as empty.
                for (int i = 0; i < pendingKs.Length; i++)
                    if (!string.IsNullOrEmpty(pendingKs[i])) Keepsakes.Equip(kp, i, pendingKs[i]);
                // Cleared after applying, so Refresh now shows the worn keepsakes with no
                // not-confirmed notes.
                Array.Clear(pendingKs, 0, pendingKs.Length);
                kp.Message(MessageHud.MessageType.Center, "Keepsakes worn");
                Refresh();
                return;
            }
            if (p == talisman)
            {
                Player tp = Player.m_localPlayer;
                // Needs a player, and at least one slot must have a pick.
                if (tp == null || !TalismansChanged()) return;
                // take off what changed first, so moving a talisman between slots does not double up
                for (int i = 0; i < pendingTal.Length; i++)
                    if (pendingTal[i] != null) Talismans.Equip(tp, i, "");
                // Second pass: equip the new talismans, skipping slots picked as empty.
                for (int i = 0; i < pendingTal.Length; i++)
                    if (!string.IsNullOrEmpty(pendingTal[i])) Talismans.Equip(tp, i, pendingTal[i]);
                Array.Clear(pendingTal, 0, pendingTal.Length);
                tp.Message(MessageHud.MessageType.Center, "Talismans equipped");
                Refresh();
                return;
            }

            // The stat, craft and flask pages need at least one non-zero pending row.
            if (!AnyChange(p)) return;
            // Worked out before any spending. It is 0 for the flask page.
            long cost = PendingCost(p);
            string done;

            // the split costs nothing: store it and refill the flasks
            if (p == flask)
            {
                // The new share is the old eitr share plus the charges moved to eitr.
                SoulsData.SetFlaskEitrShare(Flask.EitrShare + p.Pending[1]);
                Flask.Refill();
                Plugin.Log.LogInfo($"Flask: split set to {Flask.MaxCharges} health / {Flask.MaxEitrCharges} eitr");
                done = $"Flasks: {Flask.MaxCharges} health, {Flask.MaxEitrCharges} eitr";
            }
            else if (p == craft)
            {
                // If spending fails the method returns early, so the pending points stay on
                // screen.
                if (!SoulsData.SpendCraftRunes(cost)) return;
                // Preview still reads the old values here, so the new values are old plus pending.
                SoulsData.SetCraftValues(Preview(p));
                done = $"Craft level {SoulsData.CraftLevel}";
            }
            else
            {
                if (!SoulsData.SpendRunes(cost)) return;
                SoulsData.SetStats(Preview(p));
                done = $"Level {SoulsData.Level}";
            }

            // Clears the page's pending rows once the change is stored, so the values show the new
            // totals.
            Array.Clear(p.Pending, 0, p.Pending.Length);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, done);
            Refresh();
        }

        /// <summary>
        /// Ignores the page and row and writes the value as plain invariant digits.
        /// </summary>
        private string Shown(Page p, int row, int value) => value.ToString(Ci);

        private void Refresh()
        {
            if (!SoulsData.Ensure()) return;
            // If FlaskTab falls back to Combat it runs a full nested Refresh. This call then
            // continues with Current as the combat page.
            FlaskTab();
            Page p = Current;
            string walletName = p == craft ? "Craft runes" : "Runes";
            int total = Total(p);
            // Worked out for every page, including equipment pages, whose owned arrays are
            // zero-filled to match.
            int[] owned = Owned(p), next = Preview(p);

            // the travel page holds buttons, not levels, so it skips the level display
            if (mode == Mode.Travel)
            {
                RefreshTravel();
                // The travel page has nothing to confirm.
                confirmButton.interactable = false;
                return;
            }

            // the talisman, keepsake and spirit pages show what is worn and cost nothing
            if (p == talisman) { RefreshTalismans(); confirmButton.interactable = TalismansChanged(); return; }
            // Confirm is enabled only while some slot holds a pick.
            if (p == keepsake) { RefreshKeepsakes(); confirmButton.interactable = KeepsakesChanged(); return; }
            // Confirm is enabled only while a spirit pick is pending.
            if (p == spirit) { RefreshSpirits(); confirmButton.interactable = pendingSpirit != null; return; }

            if (p == flask)
            {
                titleText.text = "FLASKS";
                // Shows the split as it will be after Confirm, row 0 as health and row 1 as eitr.
                levelText.text = $"<color=#f07060>{next[0]} health</color>   +   <color=#7fa8e8>{next[1]} eitr</color>   ({Flask.TotalCharges} charges)";
            }
            else
            {
                int current = p == craft ? SoulsData.CraftLevel : SoulsData.Level;
                titleText.text = p == craft ? "CRAFT SKILLS" : "LEVEL UP";
                // With 2 points pending at level 10 this reads "Level 10 → 12". With none pending
                // it shows just the level.
                levelText.text = (p == craft ? "Craft level " : "Level ") + (total > 0 ? $"{current}  →  <color=#f0b45a>{current + total}</color>" : current.ToString(Ci));
            }

            // The flask page shows healing strength here. The other pages show the wallet balance.
            heldText.text = p == flask
                ? $"Health flask restores {Flask.HealFraction(SoulsData.FlaskPotencyUps, SoulsData.StatValues) * 100f:0}%, eitr flask {Flask.EitrFraction(SoulsData.FlaskPotencyUps) * 100f:0}%"
                : walletName + " held   " + Wallet(p).ToString("N0", Ci);

            if (p == flask)
                costText.text = AnyChange(p) ? "Press Confirm to keep the new split (it refills both flasks)." : "More charges can be bought from traders.";
            else if (total > 0)
                costText.text = walletName + " to pay   " + PendingCost(p).ToString("N0", Ci);
            else
            {
                // Row 0 stands in for any row, since NextCost depends only on the level.
                long cost = NextCost(p, 0, 0);
                // The cost turns red when the wallet cannot cover it.
                costText.text = "Next point costs   <color=" + (cost <= Wallet(p) ? "#ffffff" : "#e06050") + ">" + cost.ToString("N0", Ci) + "</color>";
            }

            // Rows with a pending change show "old → new". The others show only the owned value.
            for (int i = 0; i < owned.Length; i++)
                p.Values[i].text = p.Pending[i] != 0
                    ? Shown(p, i, owned[i]) + " → <color=#f0b45a>" + Shown(p, i, next[i]) + "</color>"
                    : Shown(p, i, owned[i]);

            // the craft blurbs show the actual effect once a skill has points in it
            if (p == craft)
            {
                // A skill with points owned or pending shows its effect at the previewed values.
                // Otherwise it shows its static blurb.
                for (int i = 0; i < CraftSkills.Count; i++)
                    craft.Blurbs[i].text = owned[i] > 0 || craft.Pending[i] > 0 ? CraftSkills.Effect((CraftSkill)i, next) : CraftSkills.Blurbs[i];
                footer1.text = "Earn craft runes by crafting, building, hunting, cooking, farming and exploring.";
                footer2.text = $"Each skill goes up to {CraftSkills.Max}.";
            }
            else if (p == flask)
            {
                footer1.text = $"Health flask: {Plugin.FlaskKey.Value}   ·   Eitr flask: {Plugin.EitrFlaskKey.Value}   ·   refill by resting here or respawning";
                footer2.text = $"Faith adds +{Stats.FlaskBonus(SoulsData.StatValues) * 100f:0}% healing.";
            }
            else
            {
                // The bonuses are worked out from the previewed stats, so they change as points
                // are picked before Confirm.
                footer1.text = $"Health +{Stats.BonusHealth(next):0}   Stamina +{Stats.BonusStamina(next):0}   Eitr +{Stats.BonusEitr(next):0}   Flask healing +{Stats.FlaskBonus(next) * 100f:0}%";
                var weapon = Player.m_localPlayer?.GetCurrentWeapon();
                if (weapon != null && Stats.ScalingOf(weapon).Length > 0)
                {
                    // The bonus minus the requirement penalty, as a percentage. 0.12 - 0.05 shows
                    // as "+7%".
                    float pct = (Stats.DamageBonus(weapon, next) - Stats.RequirementPenalty(weapon, next)) * 100f;
                    footer2.text = $"{Localization.instance.Localize(weapon.m_shared.m_name)}: damage {(pct >= 0 ? "+" : "")}{pct:0}%";
                }
                else footer2.text = "Equip a weapon to see its damage bonus";
            }

            confirmButton.interactable = AnyChange(p);
        }

        // a paged list of discovered graces, each with a button to travel there
        private void BuildTravel(RectTransform p)
        {
            // Built like a BuildPage root: zero size and centred, so rows are placed by offset.
            travelRoot = new GameObject("Travel", typeof(RectTransform));
            RectTransform r = (RectTransform)travelRoot.transform;
            r.SetParent(p, false);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = Vector2.zero;

            for (int i = 0; i < TravelRows; i++)
            {
                int row = i;
                // Uses the same 46 spacing as the default BuildPage rows.
                float y = 152f - i * 46f;
                travelNames[i] = Label(r, "", 18, new Vector2(-90f, y + 7f), Color.white, 460f);
                travelNames[i].alignment = TextAnchor.MiddleLeft;
                travelInfo[i] = Label(r, "", 12, new Vector2(-90f, y - 12f), Dim, 460f);
                travelInfo[i].alignment = TextAnchor.MiddleLeft;
                // row is a per-iteration copy, so each button travels to its own row on the
                // current page.
                travelButtons[i] = Button(r, "Travel", new Vector2(240f, y), 110f, delegate { TravelTo(row); });
            }

            // Stops at the first page.
            Button(r, "< Prev", new Vector2(-150f, -190f), 110f, delegate { if (travelPage > 0) { travelPage--; Refresh(); } });
            travelPageText = Label(r, "", 15, new Vector2(0f, -190f), Soft, 200f);
            // Moves on only if the next page has at least one entry. With 17 graces on the second
            // page, 2 * 8 = 16 < 17, so a third page is allowed.
            Button(r, "Next >", new Vector2(150f, -190f), 110f, delegate { if ((travelPage + 1) * TravelRows < travelList.Count) { travelPage++; Refresh(); } });

            travelRoot.SetActive(false);
        }

        private void RefreshTravel()
        {
            Player p = Player.m_localPlayer;
            // Without a player, distances are measured from the world origin.
            Vector3 here = p != null ? p.transform.position : Vector3.zero;

            // nearest first
            travelList = SoulsData.DiscoveredGraces().OrderBy(g => (g - here).sqrMagnitude).ToList();
            // The page count is rounded up and is never less than 1. 17 graces give (17 + 7) / 8 =
            // 3 pages, and none gives 1.
            int pages = Mathf.Max(1, (travelList.Count + TravelRows - 1) / TravelRows);
            // The list can shrink between refreshes, so the page index is clamped.
            travelPage = Mathf.Clamp(travelPage, 0, pages - 1);

            titleText.text = "TRAVEL";
            levelText.text = $"{travelList.Count} grace{(travelList.Count == 1 ? "" : "s")} discovered";
            // Worked out once and used for both the warning line and every travel button.
            bool teleportable = p != null && p.IsTeleportable();
            heldText.text = "Travel to any Site of Grace you have discovered";
            costText.text = teleportable ? "" : "<color=#e06050>You can't travel while carrying ore or metals</color>";

            for (int i = 0; i < TravelRows; i++)
            {
                // The index into the whole list for this row. Rows past the end are hidden.
                int g = travelPage * TravelRows + i;
                bool on = g < travelList.Count;
                travelNames[i].gameObject.SetActive(on);
                travelInfo[i].gameObject.SetActive(on);
                travelButtons[i].gameObject.SetActive(on);
                if (!on) continue;

                Vector3 grace = travelList[g];
                float dist = Vector3.Distance(grace, here);
                // Within 6 m the grace counts as where the player stands, and its button is
                // disabled.
                bool at = dist < 6f;
                travelNames[i].text = WorldGraces.NameFor(grace);
                // Under 1000 m the distance shows in whole metres, for example "420 m away".
                // Beyond that it shows in kilometres, for example 2350 gives "2.4 km away".
                travelInfo[i].text = at ? "You are here" : dist < 1000f ? $"{dist:0} m away" : $"{dist / 1000f:0.0} km away";
                travelButtons[i].interactable = teleportable && !at;
            }

            travelPageText.text = $"Page {travelPage + 1} / {pages}";
            footer1.text = "Discover graces by touching them. Each one you find is marked on your map.";
            footer2.text = "Traveling is blocked while you carry ore or metals, as with portals.";
        }

        private void TravelTo(int row)
        {
            Player p = Player.m_localPlayer;
            // The same index formula as RefreshTravel, so the row maps to the grace drawn there.
            int g = travelPage * TravelRows + row;
            if (p == null || g >= travelList.Count) return;
            // The same setting also controls whether the Travel tab is shown.
            if (!Plugin.EldenRingMode.Value) { Hint("Traveling between graces needs Elden Ring mode"); return; }
            // Checked again at click time, because the inventory can change while the panel is
            // open.
            if (!p.IsTeleportable()) { Hint("You can't travel while carrying ore or metals"); return; }

            // land a little behind the player's facing and slightly above the grace
            Vector3 target = travelList[g] + p.transform.forward * -2f + Vector3.up * 0.5f;
            // Closes before teleporting, which ends the grace rest and releases the input block.
            Close();
            p.TeleportTo(target, p.transform.rotation, true);
            Plugin.Log.LogInfo("Traveled to " + WorldGraces.NameFor(travelList[g]));
        }

        private void RefreshTalismans()
        {
            // The rows up to Talismans.MaxSlots are all drawn. Those past the open count are shown
            // as locked.
            int slots = Talismans.Slots;
            titleText.text = "TALISMANS";
            // The 4 in this text matches the four rows built from SlotNames.
            levelText.text = $"{slots} of 4 slots open";
            heldText.text = TalismansChanged() ? "Press Confirm to equip your picks" : "Pick talismans from your inventory with - / +, then Confirm";
            costText.text = "More slots: Talisman Pouches (Haldor, Hildir, the Bog Witch)";

            for (int i = 0; i < Talismans.MaxSlots; i++)
            {
                talisman.Values[i].text = "";
                // Locked slots get fixed text and skip the pending and definition lookups.
                if (i >= slots)
                {
                    talisman.Names[i].text = $"<color=#8a8070>Slot {i + 1}: locked</color>";
                    talisman.Blurbs[i].text = "Use a Talisman Pouch to open this slot";
                    continue;
                }
                var d = Talismans.Find(ShownInSlot(i));
                // The note appears even when the pick empties the slot.
                string note = pendingTal[i] != null ? "  <color=#8a8070>(not confirmed)</color>" : "";
                talisman.Names[i].text = (d != null ? $"Slot {i + 1}: {d.ColoredName}" : $"Slot {i + 1}: empty") + note;
                talisman.Blurbs[i].text = d != null ? d.Full : "";
            }

            footer1.text = "Learn talismans from Talisman Scrolls in dungeon chests; rarer ones turn up less often.";
            footer2.text = "A scroll for a talisman you already know becomes Rune Arcs.";
        }

        // close when the player dies or is gone
        private void Update()
        {
            // Checked every frame, so a death or leaving the world closes the panel and ends the
            // grace rest through Close.
            if (IsOpen && (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()))
                Close();
        }

        private static Text Label(RectTransform parent, string text, int size, Vector2 pos, Color color, float width)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            // Centre-anchored text with a dark outline. Its height is the font size plus 12.
            Text t = GUIManager.Instance.CreateText(text, parent, mid, mid, pos, GUIManager.Instance.AveriaSerifBold, size, color, true, new Color(0f, 0f, 0f, 0.8f), width, size + 12, false).GetComponent<Text>();
            t.alignment = TextAnchor.MiddleCenter;
            t.supportRichText = true;
            // Labels ignore raycasts, so text lying over a button does not block its clicks.
            t.raycastTarget = false;
            return t;
        }

        private static Button Button(RectTransform parent, string text, Vector2 pos, float width, UnityEngine.Events.UnityAction onClick)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            // Every button goes through OneClick.Fix before its click listener is added.
            Button b = OneClick.Fix(GUIManager.Instance.CreateButton(text, parent, mid, mid, pos, width, 36f).GetComponent<Button>());
            b.onClick.AddListener(onClick);
            return b;
        }
    }
}
