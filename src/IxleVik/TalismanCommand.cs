/*
 * Parses the first argument as a mode and dispatches it, changing talisman ownership through
 * TalismanScrolls and slots through Talismans. Give, take, equip, unequip and slots end by
 * printing the list. List, scrolls and usage errors return early. Pick turns free text into
 * talismans: empty, "all", an exact short name, then a unique partial match.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace IxleVik {
    // Talisman devcommand: list, give, take, equip and unequip talismans, set
    // how many slots you have, and get every Talisman Scroll.
    public class TalismanCommand : ConsoleCommand {
        public override string Name => "rs_talisman";
        public override bool IsCheat => true;

        // Console completion: the modes, every short name, and all.
        private static readonly string[] Modes
            = { "list", "give", "take", "equip", "unequip", "slots", "scrolls" };

        /// <summary>
        /// Offered as console completions: the modes, every short name, and "all".
        /// </summary>
        public override List<string> CommandOptionList()
            => Modes.Concat(Talismans.All.Select(Short)).Concat(new[] { "all" }).ToList();

        // The short name: the id without RS_Tal_.
        private static string Short(Talismans.Def d)
            => d.Id.Replace("RS_Tal_", "");

        public override string Help
            => "(devcommands) list | give <name|all> | take <name|all> | "
               + "equip <slot> <name> | unequip <slot|all> | slots <1-4> | scrolls";

        public override void Run(string[] args) {
            var c = Console.instance;
            var p = Player.m_localPlayer;
            if (c == null || p == null || !SoulsData.Ensure()) {
                return;
            }
            if (!c.IsCheatsEnabled()) {
                c.Print("Enable devcommands first.");
                return;
            }

            // The mode is lowercased; the other arguments are joined by spaces. No arguments means
            // "list".
            var mode = args.Length > 0 ? args[0].ToLowerInvariant() : "list";
            var rest = string.Join(" ", args.Skip(1));
            switch (mode) {
                case "list":
                    List(c);
                    return;
                case "give":
                    foreach (var d in Pick(c, rest)) {
                        TalismanScrolls.MarkFound(d.Id);
                    }
                    break;
                case "take": {
                        // Nothing picked returns without listing.
                        var gone = new HashSet<string>(Pick(c, rest).Select(d => d.Id));
                        if (gone.Count == 0) {
                            return;
                        }
                        var kept = TalismanScrolls.Found()
                            .Where(id => !gone.Contains(id));
                        // Rewrites the found list without the taken ids, then empties any of the
                        // MaxSlots slots holding one.
                        SoulsData.SetString("TalismansFound", string.Join(",", kept));
                        for (int i = 0; i < Talismans.MaxSlots; i++) {
                            if (gone.Contains(Talismans.InSlot(i))) {
                                Talismans.Equip(p, i, "");
                            }
                        }
                        break;
                    }
                case "equip": {
                        // Slots are 1-based and limited to the current Slots count; the name may
                        // span several arguments.
                        if (args.Length < 3 || !int.TryParse(args[1], out int slot)
                            || slot < 1 || slot > Talismans.Slots) {
                            c.Print($"Usage: {Name} equip <1-{Talismans.Slots}> <name>");
                            return;
                        }
                        var found = Pick(c, string.Join(" ", args.Skip(2)));
                        if (found.Count != 1) {
                            // Pick already printed for no match or an ambiguous one; more than one
                            // result here means "all" was given.
                            if (found.Count > 1) {
                                c.Print("Name one talisman.");
                            }
                            return;
                        }
                        // Equipping also marks the talisman found.
                        TalismanScrolls.MarkFound(found[0].Id);
                        // A talisman sits in one slot only.
                        for (int i = 0; i < Talismans.MaxSlots; i++) {
                            if (i != slot - 1 && Talismans.InSlot(i) == found[0].Id) {
                                Talismans.Equip(p, i, "");
                            }
                        }
                        Talismans.Equip(p, slot - 1, found[0].Id);
                        break;
                    }
                case "unequip":
                    // Unlike equip, this accepts any slot up to MaxSlots.
                    if (rest == "all") {
                        for (int i = 0; i < Talismans.MaxSlots; i++) {
                            Talismans.Equip(p, i, "");
                        }
                    } else if (int.TryParse(rest, out int slot)
                               && slot >= 1 && slot <= Talismans.MaxSlots) {
                        Talismans.Equip(p, slot - 1, "");
                    } else {
                        c.Print($"Usage: {Name} unequip <1-{Talismans.MaxSlots}|all>");
                        return;
                    }
                    break;
                case "slots":
                    if (!int.TryParse(rest, out int n) || n < 1
                        || n > Talismans.MaxSlots) {
                        c.Print($"Usage: {Name} slots <1-{Talismans.MaxSlots}>");
                        return;
                    }
                    // With n=2 and MaxSlots 4, the loop below empties 0-based slots 2 and 3, that
                    // is, slots 3 and 4.
                    Talismans.Slots = n;
                    // Slots beyond the new count are emptied.
                    for (int i = n; i < Talismans.MaxSlots; i++) {
                        Talismans.Equip(p, i, "");
                    }
                    break;
                case "scrolls":
                    TalismanScrolls.DevGiveAll();
                    c.Print("Gave one Talisman Scroll of every talisman.");
                    return;
                default:
                    // Shows the help text without its "(devcommands)" prefix.
                    c.Print($"Usage: {Name} {Help.Replace("(devcommands) ", "")}");
                    return;
            }
            List(c);
        }

        private static List<Talismans.Def> Pick(Console c, string text) {
            // Lowercased and stripped of spaces, so "Iron Skin" and "ironskin" compare equal.
            text = text.Trim().ToLowerInvariant().Replace(" ", "");
            if (text == "") {
                c.Print("Name a talisman (or all). rs_talisman list shows them.");
                return new List<Talismans.Def>();
            }
            if (text == "all") {
                return Talismans.All.ToList();
            }
            // An exact short-name match wins before any partial match is tried.
            var exact = Talismans.All
                .Where(d => Short(d).ToLowerInvariant() == text).ToList();
            if (exact.Count > 0) {
                return exact;
            }
            // Partial match on the short name or on the display name with spaces removed.
            var found = Talismans.All
                .Where(d => Short(d).ToLowerInvariant().Contains(text)
                            || d.Name.ToLowerInvariant().Replace(" ", "").Contains(text)).ToList();
            if (found.Count == 0) {
                c.Print($"No talisman matches \"{text}\".");
            } else if (found.Count > 1) {
                // Ambiguous text picks nothing, so no command acts on several talismans by
                // accident.
                c.Print("More than one matches: "
                                    + string.Join(", ", found.Select(Short)));
                return new List<Talismans.Def>();
            }
            return found;
        }

        private static void List(Console c) {
            var found = TalismanScrolls.Found();
            var slotOf = new Dictionary<string, int>();
            // Only the current Slots are tagged, so a talisman in a higher slot is shown as owned.
            for (int i = 0; i < Talismans.Slots; i++) {
                var id = Talismans.InSlot(i);
                if (id != "") {
                    slotOf[id] = i + 1;
                }
            }
            foreach (var d in Talismans.All) {
                // The slot it sits in; otherwise whether you own it.
                string tag;
                // A slot tag takes precedence over owned, and owned over "[ - ]".
                if (slotOf.TryGetValue(d.Id, out int slot)) {
                    tag = $"[slot {slot}]";
                } else if (found.Contains(d.Id)) {
                    tag = "[owned]";
                } else {
                    tag = "[ - ]";
                }
                c.Print($"{tag} {Short(d)}: {d.Name}");
            }
            c.Print($"Owned {Talismans.All.Count(d => found.Contains(d.Id))}/"
                + $"{Talismans.All.Length}, slots {Talismans.Slots}");
        }
    }
}
