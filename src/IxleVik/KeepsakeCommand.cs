/*
 * Implements a cheat-only console command that lists keepsakes, sets craft skill levels, and
 * equips or clears keepsake slots. Run stops silently when there is no console or local player or
 * SoulsData.Ensure fails, and prints a hint when devcommands are off. It then dispatches on the
 * first argument. "list" and "level" return straight away, while "equip", "unequip" and "worn"
 * fall through to a printout of every slot. Pick turns the typed name into matching keepsake
 * definitions for "equip".
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace IxleVik
{
    public class KeepsakeCommand : ConsoleCommand
    {
        public override string Name { get { return "rs_keepsake"; } }
        public override bool IsCheat { get { return true; } }
        public override string Help { get { return "(devcommands) list | level <skill|all> <0-50> | equip <slot 1-8> <name> | unequip <slot|all> | worn"; } }

        private static readonly string[] Modes = { "list", "level", "equip", "unequip", "worn" };
        /// <summary>
        /// Offers the mode words, each keepsake's short name, each craft skill name in lower case,
        /// and "all" as completion options.
        /// </summary>
        public override List<string> CommandOptionList() { return Modes.Concat(Keepsakes.All.Select(Short)).Concat(CraftSkills.Names.Select(delegate(string n) { return n.ToLowerInvariant(); })).Concat(new string[] { "all" }).ToList(); }

        // The id without its prefix.
        private static string Short(Keepsakes.Def d) { return d.Id.Replace("RS_Ks_", ""); }

        public override void Run(string[] args)
        {
            Console c = Console.instance;
            Player p = Player.m_localPlayer;
            if (c == null || p == null || !SoulsData.Ensure()) return;
            if (!c.IsCheatsEnabled()) { c.Print("Enable devcommands first."); return; }

            // With no arguments the command behaves as "list".
            string mode = args.Length == 0 ? "list" : args[0].ToLowerInvariant();
            switch (mode)
            {
                case "list":
                    foreach (Keepsakes.Def d in Keepsakes.All)
                        c.Print(string.Format("{0} {1,-22} {2,-13} {3}", Keepsakes.Owns(d.Id) ? "+" : " ", Short(d), d.Works, d.Name));
                    return;
                case "level":
                    if (args.Length < 3 || !int.TryParse(args[2], out int v)) { c.Print(string.Format("Usage: {0} level <skill|all> <0-{1}>", Name, CraftSkills.Max)); return; }
                    // The new levels are built on a copy of the current values and written back as
                    // a whole array. An unknown skill name matches no index, so the levels stay
                    // the same and are printed unchanged.
                    int[] lv = (int[])SoulsData.CraftValues.Clone();
                    for (int i = 0; i < CraftSkills.Count; i++)
                        if (args[1].ToLowerInvariant() == "all" || CraftSkills.Names[i].ToLowerInvariant() == args[1].ToLowerInvariant()) lv[i] = v;
                    SoulsData.SetCraftValues(lv);
                    c.Print("Craft skills: " + string.Join(", ", CraftSkills.Names.Select(delegate(string n, int i) { return string.Format("{0} {1}", n, SoulsData.CraftValues[i]); })));
                    return;
                case "equip":
                {
                    // Slots are typed as 1 to MaxSlots and passed to Keepsakes.Equip as 0-based,
                    // so slot 1 becomes index 0.
                    if (args.Length < 3 || !int.TryParse(args[1], out int slot) || slot < 1 || slot > Keepsakes.MaxSlots) { c.Print(string.Format("Usage: {0} equip <1-{1}> <name>", Name, Keepsakes.MaxSlots)); return; }
                    List<Keepsakes.Def> hits = Pick(c, string.Join(" ", args.Skip(2)));
                    // With no match Pick has already printed the reason, or nothing for an empty
                    // name; with several matches at most 8 short names are shown.
                    if (hits.Count != 1) { if (hits.Count > 1) c.Print("Name one keepsake: " + string.Join(", ", hits.Take(8).Select(Short))); return; }
                    // A keepsake that isn't owned is refused, with what unlocks it.
                    if (!Keepsakes.Owns(hits[0].Id)) { c.Print(hits[0].Name + " unlocks at " + hits[0].Works + "."); return; }
                    Keepsakes.Equip(p, slot - 1, hits[0].Id);
                    break;
                }
                case "unequip":
                {
                    string target = string.Join(" ", args.Skip(1));
                    // Clearing means equipping the empty id into a slot; "all" does this for every
                    // slot.
                    if (target == "all") { for (int i = 0; i < Keepsakes.MaxSlots; i++) Keepsakes.Equip(p, i, ""); }
                    else if (int.TryParse(target, out int slot) && slot >= 1 && slot <= Keepsakes.MaxSlots) Keepsakes.Equip(p, slot - 1, "");
                    else { c.Print(string.Format("Usage: {0} unequip <1-{1}|all>", Name, Keepsakes.MaxSlots)); return; }
                    break;
                }
                // Only reaches the slot printout below, without changing anything.
                case "worn":
                    break;
                default:
                    c.Print(Help);
                    return;
            }

            // Where every slot stands afterwards - and whether its piece is actually working.
            for (int i = 0; i < Keepsakes.MaxSlots; i++)
            {
                Keepsakes.Def d = Keepsakes.Find(Keepsakes.InSlot(i));
                c.Print(string.Format("{0}: {1}", i + 1, d == null ? "empty" : d.Name + (Keepsakes.Has(d.Id) ? "" : " (not working)")));
            }
        }

        // An exact short name wins outright; otherwise every keepsake whose short or full name contains the query.
        private static List<Keepsakes.Def> Pick(Console c, string q)
        {
            // Spaces are removed and case is lowered, so "A b" becomes "ab"; full names get the
            // same treatment before they are compared.
            q = (q ?? "").Trim().ToLowerInvariant().Replace(" ", "");
            if (q == "") return new List<Keepsakes.Def>();
            List<Keepsakes.Def> hits = Keepsakes.All.Where(delegate(Keepsakes.Def d) { return Short(d).ToLowerInvariant() == q; }).ToList();
            if (hits.Count > 0) return hits;
            // A query of "ab" matches every keepsake whose short name or space-stripped full name
            // contains "ab".
            hits = Keepsakes.All.Where(delegate(Keepsakes.Def d) { return Short(d).ToLowerInvariant().Contains(q) || d.Name.ToLowerInvariant().Replace(" ", "").Contains(q); }).ToList();
            if (hits.Count == 0) c.Print("No keepsake matches " + q);
            return hits;
        }
    }
}
