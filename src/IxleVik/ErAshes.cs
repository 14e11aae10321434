/*
 * Holds a fixed, in-memory table of named entries, each with an integer File value, three integer
 * costs and a list of the weapon category strings it may be mounted on. The table is one static
 * array built by a type initializer the first time the class is touched, so nothing has to be
 * loaded or called first. No lookup code sits here: callers read All directly and find entries by
 * scanning it, matching either the File value or the Name. Because each entry is a mutable class
 * instance held by reference, every caller sees the same objects, and a change made through one
 * reference is seen by all later readers.
 */
using System;
using System.IO;

namespace IxleVik
{
    namespace ErPort
    {
        /// <summary>
        /// A static class with no methods. It cannot be instantiated and exists only to hold the
        /// nested entry type and the shared table. Everything in it is public, so any code in the
        /// program can read it and can also change fields on the entries.
        /// </summary>
        public static class ErAshes
        {
            /// <summary>
            /// One row of the table. It has public fields and no constructor, so rows are built
            /// with object initializers. A field left out of an initializer keeps its default: zero
            /// for the integers and null for Name and Mounts. Every row in All sets all six fields,
            /// so code reading All never meets those defaults. An Ash created elsewhere without
            /// them would, and a Mounts lookup on it would then dereference null.
            /// </summary>
            public class Ash
            {
				/// <summary>
				/// The display text of the entry. It is matched as an exact string, so the
				/// apostrophes, colons and parentheses are part of it. "Stamp (Upward Cut)" and
				/// "Stamp (Sweep)" are two separate rows. Their costs and mount lists are the same,
				/// but their File values differ, 606 and 607. In the table as built, no two rows
				/// share a Name.
				/// </summary>
				public string Name;
				/// <summary>
				/// The integer key of the entry. Values in All run from 600 to 964 with gaps, and
				/// no value appears twice. The array is not in strict File order: the row with 858
				/// comes before the row with 856. Code that finds a row by File must therefore scan
				/// the whole array and cannot use a binary search unless it sorts a copy first.
				/// Nothing here checks that a value lies in a range or stays unique, so a new row
				/// with a repeated File makes a first-match scan return the earlier row.
				/// </summary>
				public int File;
				/// <summary>
				/// The base cost of the entry. Values in All lie between 0 and 30. It is 0 in four
				/// rows: Unsheathe, Square Off, Overhead Stance and Wing Stance. Each of those is
				/// mounted on exactly one category and carries nonzero light and heavy costs
				/// instead, for example Unsheathe with 0, 10 and 15. Code that treats a zero here
				/// as "free" without also reading FpLight and FpHeavy will misreport those rows.
				/// </summary>
				public int FpUse;
				/// <summary>
				/// A second cost kept apart from FpUse. It is 0 in most rows. Where it is set, the
				/// values are 6, 8 or 10: Square Off has 6; Overhead Stance and Wing Stance have 8;
				/// and Unsheathe, Wild Strikes, Spinning Strikes and Ghostflame Call have 10.
				/// Ghostflame Call is the only row with all three costs nonzero (15, 10 and 10). A
				/// total across all three fields for that row would come to 35.
				/// </summary>
				public int FpLight;
				/// <summary>
				/// A third cost, set in more rows than FpLight. Values in All lie between 0 and 15.
				/// It can be nonzero while FpLight is 0: Spinning Slash has 6, 0 and 12. Its value
				/// is also not derived from FpUse: Double Slash has FpUse 6 with FpHeavy 3, while
				/// Flaming Strike has FpUse 4 with FpHeavy 10. Each of the three costs has to be
				/// read and stored on its own.
				/// </summary>
				public int FpHeavy;
				/// <summary>
				/// The weapon category strings this entry may be attached to. Every row in All has
				/// a non-null array with at least one element, and some rows have only one, such as
				/// Dryleaf Whirlwind with "Hand-to-Hand Art". Matching is by exact text, so a
				/// caller checking "Beast Claw" must use that spelling and case. With the default
				/// ordinal string equality, "beast claw" matches nothing. These arrays are separate
				/// instances per row, so editing one row's array leaves rows with the same contents
				/// unchanged.
				/// </summary>
				public string[] Mounts;
            }
			/// <summary>
			/// The whole table. The readonly modifier only stops the field from being pointed at a
			/// different array. Elements can still be replaced and their fields edited, and such
			/// changes last for the life of the process and affect every reader. The array is built
			/// once in the type initializer, in the order written. An index into it is stable only
			/// as long as rows are not added, removed or reordered here, so a stored reference to
			/// an entry is better kept by File or Name than by position.
			/// </summary>
			public static readonly Ash[] All = new Ash[] {
				new Ash { Name = "Lion's Claw", File = 600, FpUse = 20, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Straight Sword", "Greatsword", "Colossal Sword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Colossal Weapon", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Impaling Thrust", File = 601, FpUse = 9, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Spear", "Halberd", "Claw", "Throwing Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Piercing Fang", File = 602, FpUse = 16, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Straight Sword", "Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Spear", "Halberd", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Spinning Slash", File = 603, FpUse = 6, FpLight = 0, FpHeavy = 12, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Axe", "Greataxe", "Spear", "Halberd", "Reaper", "Throwing Blade", "Backhand Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Charge Forth", File = 605, FpUse = 16, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Twinblade", "Heavy Thrusting Sword", "Spear", "Halberd" } },
				new Ash { Name = "Stamp (Upward Cut)", File = 606, FpUse = 5, FpLight = 0, FpHeavy = 8, Mounts = new string[] { "Greatsword", "Colossal Sword", "Curved Greatsword", "Heavy Thrusting Sword", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Colossal Weapon", "Great Katana" } },
				new Ash { Name = "Stamp (Sweep)", File = 607, FpUse = 5, FpLight = 0, FpHeavy = 8, Mounts = new string[] { "Greatsword", "Colossal Sword", "Curved Greatsword", "Heavy Thrusting Sword", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Colossal Weapon", "Great Katana" } },
				new Ash { Name = "Blood Tax", File = 608, FpUse = 14, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Spear", "Halberd", "Throwing Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Repeating Thrust", File = 609, FpUse = 7, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Spear", "Halberd", "Throwing Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Wild Strikes", File = 610, FpUse = 2, FpLight = 10, FpHeavy = 15, Mounts = new string[] { "Greatsword", "Curved Sword", "Curved Greatsword", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Great Katana" } },
				new Ash { Name = "Spinning Strikes", File = 611, FpUse = 2, FpLight = 10, FpHeavy = 15, Mounts = new string[] { "Spear", "Halberd", "Reaper" } },
				new Ash { Name = "Double Slash", File = 612, FpUse = 6, FpLight = 0, FpHeavy = 3, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Halberd", "Reaper", "Throwing Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Prelate's Charge", File = 613, FpUse = 7, FpLight = 0, FpHeavy = 7, Mounts = new string[] { "Greataxe", "Great Hammer", "Colossal Weapon" } },
				new Ash { Name = "Unsheathe", File = 614, FpUse = 0, FpLight = 10, FpHeavy = 15, Mounts = new string[] { "Katana" } },
				new Ash { Name = "Square Off", File = 615, FpUse = 0, FpLight = 6, FpHeavy = 8, Mounts = new string[] { "Straight Sword" } },
				new Ash { Name = "Giant Hunt", File = 616, FpUse = 16, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Greatsword", "Colossal Sword", "Twinblade", "Heavy Thrusting Sword", "Spear", "Halberd", "Great Katana" } },
				new Ash { Name = "Loretta's Slash", File = 618, FpUse = 14, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Twinblade", "Spear", "Halberd", "Reaper" } },
				new Ash { Name = "Poison Moth Flight", File = 619, FpUse = 7, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Curved Sword", "Katana", "Thrusting Sword", "Throwing Blade", "Backhand Blade", "Light Greatsword" } },
				new Ash { Name = "Spinning Weapon", File = 620, FpUse = 12, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Curved Sword", "Katana", "Twinblade", "Thrusting Sword", "Axe", "Hammer", "Flail", "Spear", "Halberd", "Reaper", "Throwing Blade", "Backhand Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Storm Assault", File = 622, FpUse = 22, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Twinblade", "Heavy Thrusting Sword", "Spear", "Halberd" } },
				new Ash { Name = "Stormcaller", File = 623, FpUse = 9, FpLight = 0, FpHeavy = 11, Mounts = new string[] { "Straight Sword", "Greatsword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Spear", "Halberd", "Reaper", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Sword Dance", File = 624, FpUse = 6, FpLight = 0, FpHeavy = 6, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Axe", "Greataxe", "Spear", "Halberd", "Reaper", "Throwing Blade", "Backhand Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Glintblade Phalanx", File = 650, FpUse = 10, FpLight = 0, FpHeavy = 4, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Spear", "Halberd", "Throwing Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Sacred Blade", File = 651, FpUse = 19, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Colossal Sword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Spear", "Halberd", "Reaper", "Colossal Weapon", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Ice Spear", File = 652, FpUse = 15, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Twinblade", "Spear", "Halberd" } },
				new Ash { Name = "Glintstone Pebble", File = 653, FpUse = 8, FpLight = 0, FpHeavy = 4, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Spear", "Halberd", "Throwing Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Lifesteal Fist", File = 655, FpUse = 14, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Fist", "Claw", "Hand-to-Hand Art", "Beast Claw" } },
				new Ash { Name = "Eruption", File = 656, FpUse = 14, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Greatsword", "Colossal Sword", "Curved Greatsword", "Heavy Thrusting Sword", "Greataxe", "Great Hammer", "Colossal Weapon", "Great Katana" } },
				new Ash { Name = "Prayerful Strike", File = 657, FpUse = 20, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Colossal Weapon" } },
				new Ash { Name = "Gravitas", File = 658, FpUse = 13, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Straight Sword", "Greatsword", "Colossal Sword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Spear", "Halberd", "Reaper", "Colossal Weapon", "Backhand Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Storm Blade", File = 659, FpUse = 10, FpLight = 0, FpHeavy = 6, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Curved Sword", "Curved Greatsword", "Katana", "Thrusting Sword", "Heavy Thrusting Sword", "Throwing Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Earthshaker", File = 661, FpUse = 10, FpLight = 0, FpHeavy = 5, Mounts = new string[] { "Colossal Sword", "Greataxe", "Great Hammer", "Colossal Weapon" } },
				new Ash { Name = "Golden Land", File = 662, FpUse = 16, FpLight = 0, FpHeavy = 5, Mounts = new string[] { "Colossal Sword", "Greataxe", "Great Hammer", "Colossal Weapon" } },
				new Ash { Name = "Flaming Strike", File = 663, FpUse = 4, FpLight = 0, FpHeavy = 10, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Spear", "Halberd", "Reaper", "Fist", "Claw", "Backhand Blade", "Light Greatsword", "Great Katana", "Beast Claw" } },
				new Ash { Name = "Lightning Slash", File = 665, FpUse = 10, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Colossal Sword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Colossal Weapon", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Vacuum Slice", File = 668, FpUse = 14, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Colossal Sword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Axe", "Greataxe", "Throwing Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Black Flame Tornado", File = 669, FpUse = 30, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Twinblade", "Spear", "Halberd", "Reaper" } },
				new Ash { Name = "Sacred Ring of Light", File = 670, FpUse = 9, FpLight = 0, FpHeavy = 9, Mounts = new string[] { "Spear", "Halberd", "Reaper" } },
				new Ash { Name = "Blood Blade", File = 672, FpUse = 3, FpLight = 0, FpHeavy = 3, Mounts = new string[] { "Dagger", "Straight Sword", "Curved Sword", "Katana", "Twinblade", "Thrusting Sword", "Throwing Blade", "Backhand Blade", "Light Greatsword" } },
				new Ash { Name = "Phantom Slash", File = 673, FpUse = 8, FpLight = 0, FpHeavy = 8, Mounts = new string[] { "Twinblade", "Spear", "Halberd", "Reaper" } },
				new Ash { Name = "Chilling Mist", File = 675, FpUse = 14, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Colossal Sword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Spear", "Halberd", "Reaper", "Colossal Weapon", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Poisonous Mist", File = 676, FpUse = 14, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Colossal Sword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Spear", "Halberd", "Reaper", "Colossal Weapon", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Waves of Darkness", File = 717, FpUse = 16, FpLight = 0, FpHeavy = 5, Mounts = new string[] { "Colossal Sword", "Greataxe", "Great Hammer", "Colossal Weapon" } },
				new Ash { Name = "Cragblade", File = 737, FpUse = 16, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Colossal Sword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Spear", "Halberd", "Reaper", "Fist", "Claw", "Colossal Weapon", "Backhand Blade", "Light Greatsword", "Great Katana", "Beast Claw" } },
				new Ash { Name = "Troll's Roar", File = 743, FpUse = 22, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Greatsword", "Colossal Sword", "Curved Greatsword", "Heavy Thrusting Sword", "Greataxe", "Great Hammer", "Colossal Weapon", "Great Katana" } },
				new Ash { Name = "Dryleaf Whirlwind", File = 858, FpUse = 9, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Hand-to-Hand Art" } },
				new Ash { Name = "Aspects of the Crucible: Wings", File = 856, FpUse = 22, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Colossal Sword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Spear", "Halberd", "Throwing Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Spinning Gravity Thrust", File = 860, FpUse = 26, FpLight = 0, FpHeavy = 12, Mounts = new string[] { "Greatsword", "Colossal Sword", "Curved Greatsword", "Heavy Thrusting Sword", "Great Katana" } },
				new Ash { Name = "Raging Beast", File = 873, FpUse = 7, FpLight = 0, FpHeavy = 7, Mounts = new string[] { "Beast Claw" } },
				new Ash { Name = "Savage Claws", File = 874, FpUse = 13, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Beast Claw" } },
				new Ash { Name = "Swift Slash", File = 877, FpUse = 16, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Backhand Blade" } },
				new Ash { Name = "Overhead Stance", File = 878, FpUse = 0, FpLight = 8, FpHeavy = 10, Mounts = new string[] { "Great Katana" } },
				new Ash { Name = "Wing Stance", File = 879, FpUse = 0, FpLight = 8, FpHeavy = 10, Mounts = new string[] { "Light Greatsword" } },
				new Ash { Name = "Flame Skewer", File = 881, FpUse = 18, FpLight = 0, FpHeavy = 8, Mounts = new string[] { "Straight Sword", "Greatsword", "Colossal Sword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Spear", "Halberd", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Savage Lion's Claw", File = 882, FpUse = 20, FpLight = 0, FpHeavy = 10, Mounts = new string[] { "Straight Sword", "Greatsword", "Colossal Sword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Axe", "Greataxe", "Hammer", "Great Hammer", "Flail", "Colossal Weapon", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Flame Spear", File = 884, FpUse = 19, FpLight = 0, FpHeavy = 0, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Colossal Sword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Spear", "Halberd", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Carian Sovereignty", File = 885, FpUse = 30, FpLight = 0, FpHeavy = 12, Mounts = new string[] { "Dagger", "Straight Sword", "Greatsword", "Curved Sword", "Curved Greatsword", "Katana", "Twinblade", "Thrusting Sword", "Heavy Thrusting Sword", "Throwing Blade", "Light Greatsword", "Great Katana" } },
				new Ash { Name = "Ghostflame Call", File = 964, FpUse = 15, FpLight = 10, FpHeavy = 10, Mounts = new string[] { "Straight Sword", "Greatsword", "Colossal Sword", "Curved Sword", "Curved Greatsword", "Katana", "Thrusting Sword", "Heavy Thrusting Sword", "Spear", "Halberd", "Light Greatsword", "Great Katana" } }
			};
        }
    }
}
