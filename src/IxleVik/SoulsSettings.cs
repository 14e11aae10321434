/*
 * Builds the mod's settings pages through RhSettings: each builder gets a page from AddPage by id,
 * category and sort order, then adds sections, info lines and rows bound to config entries.
 * Register builds the difficulty page, the systems page and the PadLayout page, after hooking the
 * server watch and the local level. SystemsPage and RegisterCombatOnly both build under the id
 * "rs_systems", and PageWatch polls CombatOnly.On and whether the balance preset exists, then
 * reruns whichever of them matches. Most rows take delegates for Get, Set and Active, so values
 * and locks are read again each time the row asks, not fixed when the page is built. The
 * difficulty rows show the live value the chosen tier sets, and only an admin on Custom can edit
 * them.
 */
using System;
using BepInEx.Configuration;
using RuneheimCore;
using UnityEngine;
using static RuneheimCore.RhSettings;

namespace IxleVik
{
    /// <summary>
    /// The mod's settings pages: world difficulty and enemy scaling (admin-only), the systems page with the
    /// balance presets, and the Path of Valheiman compatibility page.
    /// </summary>
    public static class SoulsSettings
    {
        /// <summary>
        /// Appended to the description of every Custom and Switch row on the difficulty page,
        /// because those rows only take edits while the tier is Custom.
        /// </summary>
        const string Note = " Set by the difficulty: choose Custom to change it.";

        /// <summary>
        /// Checks twice a second whether Souls Combat Only or the balance preset became available and rebuilds
        /// the matching page when that changes.
        /// </summary>
        public class PageWatch : MonoBehaviour
        {
            /// <summary>
            /// Signature from the last check, 0 to 3. It starts at -1, meaning no check has run
            /// yet, which Update uses to treat its first pass differently.
            /// </summary>
            int last = -1;

            void Update()
            {
                // Time.unscaledTime ignores Time.timeScale, so the half-second throttle keeps
                // running even while the game is paused.
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 0.5f;
                // Bit 0 is CombatOnly.On and bit 1 is the balance preset being present. For
                // example, combat-only with the preset gives 1|2 = 3, and the normal mode without
                // the preset gives 0.
                int sig = (CombatOnly.On ? 1 : 0) | (CaldeNia.Settings.BalancePreset != null ? 2 : 0);
                if (sig == last) return;
                // On the first pass, a page is rebuilt only when the preset is present (sig 3 in
                // combat-only mode, 2 otherwise), because PresetSection adds rows only then. After
                // that, any change of the signature rebuilds the page that matches CombatOnly.On.
                bool first = last < 0;
                last = sig;
                if (CombatOnly.On)
                {
                    if (!first || sig == 3) RegisterCombatOnly();
                }
                else if (!first || sig == 2) SystemsPage();
            }
            /// <summary>
            /// Starts at 0, so the first Update runs the check at once.
            /// </summary>
            float next;
        }

        /// <summary>
        /// Entry point for the normal mode. It registers the config with RhServer.Watch and sets
        /// the local level hook before any page rows are added.
        /// </summary>
        public static void Register()
        {
            RhServer.Watch(Plugin.Instance.Config);
            // Reports level 1 whenever SoulsData.Ensure() returns false, so callers always get a
            // usable level.
            RhPlayers.LocalLevel = () => SoulsData.Ensure() ? SoulsData.Level : 1;

            DifficultyPage();
            SystemsPage();
            PadLayout.Page();
        }

        /// <summary>
        /// In combat-only mode the mod is the combat moveset and nothing else: no world admin page, only the
        /// combat, preset and weapon effect rows.
        /// </summary>
        public static void RegisterCombatOnly()
        {
            // Uses the same id, title, category and sort order as SystemsPage, so both modes build
            // the one "IxleVik" entry under Mods.
            var page = AddPage("rs_systems", "IxleVik", "Mods", 100);
            page.Info("Souls Combat Only is on: only the combat animations, power stance (a weapon in each hand) and the Y weapon toggle run, plus the elemental weapon effects.");
            CombatOnly.Rows(page);
            PadLayout.Page();
            page.Section("Elden Ring combat");
            page.Info(ErBuild.StatusLine);
            // Active is a delegate, so the button enables and disables itself as ErBuild.CanBuild
            // changes, without a rebuild.
            page.Button("Build Elden Ring data", "Builds the Elden Ring moves, animations and sounds from your own Elden Ring install (about a minute the first time and a few seconds after, in the background; the game keeps running). Press it once, and again after an Elden Ring update.", "Build", ErBuild.Rebuild)
                .Active = () => ErBuild.CanBuild;
            LockScroll.Rows(page);
            PresetSection(page);
            page.Section("Weapon effects");
            page.Choice(MeshFx.Style, "Weapon effects", "How elemental weapons' auras look.",
                v => v == MeshFx.Look.Mesh ? "New" : "Classic",
                v => v == MeshFx.Look.Mesh
                    ? "Elemental weapons (blood, lightning, poison, frost, fire and holy) wear Runeheim's own effect on their blade or head."
                    : "Valheim's own weapon auras.");
            // The mesh effect rows are active only while the style is Mesh; with Classic chosen
            // they have nothing to tune.
            MeshFxSettings.Rows(page, () => MeshFx.Style.Value == MeshFx.Look.Mesh);
        }

        /// <summary>A yes/no toggle that may only change on the main menu and asks for confirmation before switching on.</summary>
        static void ConfirmedToggle(Page p, ConfigEntry<bool> e, string title, string desc)
        {
            // Built as a raw Row instead of page.Toggle so that Set can refuse the change or defer
            // it to the confirmation popup. Get still reads e.Value, so the toggle shows off until
            // Yes is pressed.
            p.Add(new Row
            {
                Kind = RhSettings.Kind.Bool, Title = title, Desc = desc,
                Get = () => e.Value,
                Set = v =>
                {
                    // Repeated sets of the current value do nothing, so they never raise the
                    // prompt or the main-menu message.
                    if (v == e.Value) return;
                    // A local player means a world is loaded, and a null FejdStartup.instance
                    // means the start scene isn't up. Either case blocks the change. The message
                    // uses ?. so with no player it is simply skipped.
                    if (Player.m_localPlayer != null || FejdStartup.instance == null)
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, title + " can only be switched on the main menu", 0, null);
                        return;
                    }

                    // Switching off needs no confirmation and takes effect at once.
                    if (!v) { e.Value = false; return; }
                    try
                    {
                        // When no popup can be shown, the value stays unchanged instead of
                        // switching on unconfirmed.
                        if (!UnifiedPopup.IsAvailable())
                        {
                            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, title + " can't be confirmed here", 0, null);
                            return;
                        }

                        // Set returns before the player answers. Only the Yes callback writes true
                        // and logs a warning, while No just closes the popup. Any exception while
                        // pushing it is caught and logged below, leaving the value as it was.
                        UnifiedPopup.Push(new YesNoPopup(title + ": experimental",
                            title + " is VERY experimental and not recommended. Only switch it on before starting a world, never in a world you've already played: it removes portals, spawns Sites of Grace across the world and replaces potions with flasks.\n\nTurn it on anyway?",
                            () => { UnifiedPopup.Pop(); e.Value = true; Plugin.Log.LogWarning(title + " turned ON (confirmed)."); },
                            () => { UnifiedPopup.Pop(); }, false, false));
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning(title + " prompt: " + ex.Message); }
                },
                IsDefault = () => !e.Value,
                Reset = () => e.Value = false
            });
        }

        /// <summary>
        /// The values the balance preset applies, next to the toggle: picking a preset sets all of them (sliders
        /// and all), and moving a slider makes it Custom. Locked for players while the server's preset is on, so
        /// nobody deals different damage or costs different stamina from the rest.
        /// </summary>
        static void PresetSection(Page p)
        {
            // Adds nothing when BalancePreset is null; PageWatch rebuilds the page once the preset
            // appears.
            if (CaldeNia.Settings.BalancePreset == null) return;
            var S = CaldeNia.Settings.BalancePreset;
            // Every row in this section is gated by this, so while the server's preset locks the
            // values, players can only read them.
            var editable = new Func<bool>(() => !CaldeNia.BalanceSync.Locked);
            // Balance sliders need both the preset toggle on and the section editable.
            Func<bool> on = () => S.Value && editable();
            // Formats the bonus sliders, for example 25 as "+25%".
            Func<float, string> pct = v => string.Format("+{0:0}%", v);
            var G = CaldeNia.Settings.StaggerPreset;
            // StaggerPreset may be null. The stagger sliders are then inactive, because gon checks
            // G before reading G.Value.
            Func<bool> gon = () => G != null && G.Value && editable();

            p.Section("Presets");
            // A delegate line, so its text follows BalanceSync as it changes: locked first, then
            // admin writing to the server, otherwise local values.
            p.Info(() =>
                CaldeNia.BalanceSync.Locked ? "Set by the server: only an admin can change these here (your saved presets are still yours)."
                : CaldeNia.BalanceSync.UsingServer ? "You are an admin: changes here go to the server and every player."
                : "These are yours; on a server you host, every player uses them.");

            // Optional entry: the row is added only when the setting exists.
            if (CaldeNia.Settings.RequireCombatOnly != null)
                p.Toggle(CaldeNia.Settings.RequireCombatOnly, "Require Souls Combat Only",
                    "For servers you run: players must play with Souls Combat Only. Anyone joining with it off has it switched on for their next game start and is told to restart.",
                    editable);
            p.Toggle(S, "Balance preset", "On by default. On: the damage, stamina and attack speed values below apply. Off: every attack does its weapon's own damage and costs its own stamina, as in Elden Ring's moveset.", editable);
            if (G != null)
            {
                p.Toggle(G, "Stagger preset", "On by default. On: the stagger values below apply (how much more a hit fills the enemy's stagger bar). Off: every attack staggers as its moveset does.", editable);
            }
            // Stays null when PresetMenu doesn't exist, which also skips the renaming loop below.
            Row pick = null;
            // The label comes from PresetName, and the tooltip from the switch. For a saved slot
            // the number is (int)v - 5 + 1, so the enum value 5 is "My preset 1" and 7 is "My
            // preset 3". Any other value gets the plain slider text.
            if (CaldeNia.Settings.PresetMenu != null)
                pick = p.Choice(CaldeNia.Settings.PresetMenu, "Preset values",
                    "Which values the damage, stamina, attack speed and stagger sections below use. Picking one sets every slider; moving a slider makes it Custom.",
                    v => CaldeNia.Settings.PresetName(v),
                    v => v switch
                    {
                        CaldeNia.Settings.PresetStyle.Recommended => "Fair: rewards committing moves (charging, jumping, two-handing) and makes power stance pay in stamina.",
                        CaldeNia.Settings.PresetStyle.Original => "The first release's values.",
                        CaldeNia.Settings.PresetStyle.Rewarding => "Bigger damage and stagger bonuses, lighter stamina costs.",
                        CaldeNia.Settings.PresetStyle.Punishing => "Smaller bonuses, heavier stamina costs: every swing is a commitment.",
                        CaldeNia.Settings.PresetStyle.PathOfValheiman => "For Path of Valheiman: its skill tree already scales your damage, so no damage bonus is added on top (no runaway power creep). Charging and jumping still cost stamina and break stance.",
                        _ => CaldeNia.Settings.IsMine(v)
                            ? string.Format("Your own saved values (Save as My preset {0} below). Picking it while it's still empty saves the current sliders into it.", (int)v - 5 + 1)
                            : "Your own slider values."
                    },
                    editable);
            // For each saved slot, hooks its name entry so a rename updates that slot's label in
            // the Preset values list.
            for (int i = 0; i < CaldeNia.Settings.MyPresetCount && pick != null; i++)
            {
                var field = CaldeNia.Settings.MyPresetNames[i];
                string[] options = pick.Options;
                var slot = CaldeNia.Settings.MySlot(i);
                // Finds the slot's position in the enum's value list and uses it as its index into
                // the options. For example, a slot that is the sixth PresetStyle value writes
                // options[5].
                int at = Array.IndexOf((CaldeNia.Settings.PresetStyle[])Enum.GetValues(typeof(CaldeNia.Settings.PresetStyle)), slot);
                field.SettingChanged += (_, __) =>
                {
                    // The range check keeps a slot beyond the options array from throwing inside
                    // the SettingChanged handler.
                    if (at >= 0 && at < options.Length) options[at] = CaldeNia.Settings.PresetName(slot);
                };
            }
            // Added through NameField, so a failure to add the field doesn't stop the rest of this
            // section from building.
            NameField(p, CaldeNia.Settings.NewPresetName);
            // SaveNew returns the message to show, and Say skips an empty one.
            p.Button("Save preset", "Saves every slider below as your own preset. With one of your presets picked in Preset values, it saves over that one (and renames it if you typed a name); otherwise into a free one (you have 3).", "Save",
                () => Say(CaldeNia.Settings.SaveNew()));
            // Deleting is possible only for a picked preset of the player's own and only while the
            // section is editable.
            p.Button("Delete preset", "Deletes the preset of yours picked in Preset values and picks Recommended again.", "Delete",
                () => Say(CaldeNia.Settings.DeletePicked()))
                .Active = () => editable() && CaldeNia.Settings.PresetMenu != null && CaldeNia.Settings.IsMine(CaldeNia.Settings.PresetMenu.Value);

            // Caps differ per group: power stance and two-handing allow up to +50% damage and +50%
            // stamina. The charged attack allows 100% on both, and the jump and running groups
            // allow 50% damage and 100% stamina.
            Group("Power stance", "attacks while you hold a weapon in each hand (or a paired weapon such as Skoll and Hati; two-handing a weapon doesn't count)", CaldeNia.Settings.PowerStanceDamage, 50f, CaldeNia.Settings.PowerStanceStamina, 50f, CaldeNia.Settings.PowerStanceStagger);
            // Signed format: 12 shows "+12%", -5 shows "-5%", and 0 shows "0%" with no sign.
            p.Slider(CaldeNia.Settings.PowerStanceSpeed, "Attack speed", "Attack speed in power stance: above 0 faster, below 0 slower (0 = the moveset's own speed). Balance preset.", -30f, 30f,
                v => string.Format("{0:+0;-0;0}%", v), on, true);
            Group("Two-handing", "attacks while you hold one weapon in both hands (a one-handed weapon two-handed, or a two-handed weapon with nothing in the other hand; paired weapons don't count)", CaldeNia.Settings.TwoHandDamage, 50f, CaldeNia.Settings.TwoHandStamina, 50f, CaldeNia.Settings.TwoHandStagger);
            p.Slider(CaldeNia.Settings.TwoHandSpeed, "Attack speed", "Attack speed while two-handing: above 0 faster, below 0 slower (0 = the moveset's own speed). Balance preset.", -30f, 30f,
                v => string.Format("{0:+0;-0;0}%", v), on, true);
            Group("Charged attack", "a fully charged heavy attack over an uncharged one (holding it part of the way gives part of it)", CaldeNia.Settings.ChargeDamage, 100f, CaldeNia.Settings.ChargeStamina, 100f, CaldeNia.Settings.ChargeStagger);
            Group("Jumping light: two-handed", "light jump attacks with two-handed weapons", CaldeNia.Settings.JumpLightTwoHanded, 50f, CaldeNia.Settings.JumpLightTwoHandedStamina, 100f, CaldeNia.Settings.JumpLightTwoHandedStagger);
            Group("Jumping light: one-handed", "light jump attacks with one-handed weapons, power stance included", CaldeNia.Settings.JumpLightOneHanded, 50f, CaldeNia.Settings.JumpLightOneHandedStamina, 100f, CaldeNia.Settings.JumpLightOneHandedStagger);
            Group("Jumping heavy", "heavy jump attacks", CaldeNia.Settings.JumpHeavy, 50f, CaldeNia.Settings.JumpHeavyStamina, 100f, CaldeNia.Settings.JumpHeavyStagger);
            Group("Running heavy", "running heavy attacks", CaldeNia.Settings.RunningHeavy, 50f, CaldeNia.Settings.RunningHeavyStamina, 100f, CaldeNia.Settings.RunningHeavyStagger);

            // One block per attack kind: a heading, then damage and stamina sliders gated by the
            // balance preset. A stagger slider gated by the stagger preset is added only when its
            // entry isn't null.
            void Group(string title, string what, ConfigEntry<float> dmg, float dmgMax, ConfigEntry<float> stam, float stamMax, ConfigEntry<float> stag)
            {
                p.Heading(title);
                p.Slider(dmg, "Damage", "Extra damage of " + what + ". Balance preset.", 0f, dmgMax, pct, on, true);
                p.Slider(stam, "Stamina", "Extra stamina cost of " + what + ". Balance preset.", 0f, stamMax, pct, on, true);
                if (stag != null)
                    p.Slider(stag, "Stagger", "Extra stagger of " + what + ": how much more it fills the enemy's stagger bar. Stagger preset.", 0f, 100f, pct, gon, true);
            }
        }

        static void Say(string text)
        {
            // Nothing is shown for null or empty text, or while MessageHud.instance is null.
            if (!string.IsNullOrEmpty(text)) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }

        /// <summary>
        /// The name field exists with Runeheim Core 1.3.5+; an older install keeps working with the slot names only.
        /// </summary>
        static void NameField(Page p, ConfigEntry<string> e)
        {
            // Any exception from AddField is logged by its type name only, and the page goes on
            // without the name field.
            try { AddField(p, e); }
            catch (Exception ex) { Plugin.Log.LogInfo("Preset names need Runeheim Core 1.3.5 or newer: " + ex.GetType().Name); }
        }

        /// <summary>
        /// NoInlining keeps the call to Page.Field in its own method. If the loaded RuneheimCore
        /// lacks that method, the missing-member error is raised when AddField is compiled, inside
        /// NameField's try, and not when NameField itself is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void AddField(Page p, ConfigEntry<string> e)
            => p.Field(e, "Preset name",
                string.Format("The name for the preset you save next (up to {0} letters). Empty: My preset 1, 2 or 3.", 24),
                null, false, 24);

        /// <summary>
        /// Builds the compatibility page only when PovCompat is active and its Leap entry exists;
        /// with sort 101 it follows the IxleVik page.
        /// </summary>
        public static void RegisterPov()
        {
            if (!PovCompat.Active || PovCompat.Leap == null) return;
            var page = AddPage("rs_pov", "Souls x Path of Valheiman", "Mods", 101);
            page.Info("How Path of Valheiman's moves play with the Elden Ring animations in Souls Combat Only.");
            page.Section("Jotun Heir");
            // Any value other than JumpingHeavy is labelled "Lion's Claw". Both describer and
            // tooltip are null.
            page.Choice(PovCompat.Leap, "Colossus Leap animation",
                "How the Colossus Leap heavy plays. Jumping heavy (default): you jump and land in the Elden Ring jumping heavy attack; Path of Valheiman's leap distance carries you and its slam fires as you land. Lion's Claw: the flip into a heavy slam (not added yet: it plays the jumping heavy until then).",
                v => v == PovCompat.LeapStyle.JumpingHeavy ? "Jumping heavy" : "Lion's Claw", null, null);
        }

        /// <summary>
        /// Checks RhServer.IsAdmin on each call. Both pages pass it as a delegate, so the line
        /// updates when admin rights change.
        /// </summary>
        static string AdminLine()
            => RhServer.IsAdmin ? "You are an admin: changes here apply to every player." : "Set by the server admin (read only).";

        /// <summary>
        /// Builds the admin difficulty page: the tier choice, the Custom value rows, then the enemy
        /// scaling sliders.
        /// </summary>
        static void DifficultyPage()
        {
            var page = AddPage("rs_difficulty", "Difficulty", "Runeheim", 5);
            page.Info(AdminLine);
            page.Section("Difficulty");
            // Tip supplies the hover text per tier, listing what each tier sets.
            page.Choice(Difficulty.Setting, "Difficulty",
                "How hard the world is: enemy strength, regeneration, meads and how many Sites of Grace you can build.\nHover a difficulty to see what it sets.",
                null, Tip);

            // Custom values need both admin rights and the Custom tier. Any other tier shows its
            // own live values read-only.
            Func<bool> editable = () => RhServer.IsAdmin && IsCustom();

            // The lambda gives the value currently in force. Outside Custom, the row shows it
            // times 100, so an enemy damage rate of 1.4 reads as 140%.
            Custom(Difficulty.CustomEnemyHealth, "Enemy health", "How much health enemies have (the scaling below adds to it).", 25f, 400f, () => Difficulty.EnemyHealth);
            Custom(Difficulty.CustomEnemyDamage, "Enemy damage", "How hard enemies hit.", 25f, 300f, () => Game.m_enemyDamageRate);
            Custom(Difficulty.CustomPlayerDamage, "Your damage", "How hard players hit.", 25f, 300f, () => Game.m_playerDamageRate);
            Custom(Difficulty.CustomSpeedSize, "Enemy speed and size", "Enemies' movement speed and size.", 80f, 130f, () => Game.m_enemySpeedSize);
            Custom(Difficulty.CustomStars, "Star chance", "Chance for enemies to spawn with stars.", 0f, 300f, () => Game.m_enemyLevelUpRate);
            // The live flags are negated because Difficulty stores them as "No..." values, while
            // the rows show "on" meaning regeneration or meads are allowed.
            Switch(Difficulty.CustomHealthRegen, "Health regen",
                "Health regenerates from food, meads and items. Off: only the flask heals.",
                () => !Difficulty.NoHealthRegen);
            Switch(Difficulty.CustomEitrRegen, "Eitr regen",
                "Eitr regenerates. Off: only the eitr flask refills it.",
                () => !Difficulty.NoEitrRegen);
            Switch(Difficulty.CustomMeads, "Vanilla meads",
                "The vanilla health and eitr meads can be made and drunk (applies on the next world load).",
                () => !Difficulty.NoMeads);

            // Shows up to one decimal: 2.5 gives "+2.5%", 30 gives "+30%".
            string Plus(float v) => string.Format("+{0:0.#}%", v);
            page.Section("Enemy scaling");
            page.Toggle(EnemyScaling.Players, "Players nearby",
                "Each extra player within 100 m of a fight makes enemies tougher (replaces the game's own player-count scaling).");
            // Each scaling slider is active only while the toggle above it is on.
            page.Slider(EnemyScaling.PlayerHealth, "Health per extra player", "Extra enemy health for each player after the first (the game's own: 30%).", 0f, 200f, Plus, () => EnemyScaling.Players.Value, true);
            page.Slider(EnemyScaling.PlayerDamage, "Damage per extra player", "Extra enemy damage for each player after the first (the game's own: 4%).", 0f, 100f, Plus, () => EnemyScaling.Players.Value, true);
            page.Toggle(EnemyScaling.Level, "Player level", "Enemies get tougher as the Runeheim level of the strongest player nearby rises.");
            page.Slider(EnemyScaling.LevelHealth, "Health per level", "Extra enemy health per level above 1.", 0f, 10f, Plus, () => EnemyScaling.Level.Value, true);
            page.Slider(EnemyScaling.LevelDamage, "Damage per level", "Extra enemy damage per level above 1.", 0f, 10f, Plus, () => EnemyScaling.Level.Value, true);
            page.Slider(EnemyScaling.LevelCap, "Level bonus cap", "The most health or damage the level can add.", 0f, 500f, Plus, () => EnemyScaling.Level.Value, true);
            page.Toggle(EnemyScaling.Bosses, "Bosses defeated", "Every boss defeated in the world makes all enemies tougher.");
            page.Slider(EnemyScaling.BossHealth, "Health per boss", "Extra enemy health per boss defeated.", 0f, 100f, Plus, () => EnemyScaling.Bosses.Value, true);
            page.Slider(EnemyScaling.BossDamage, "Damage per boss", "Extra enemy damage per boss defeated.", 0f, 100f, Plus, () => EnemyScaling.Bosses.Value, true);

            // A percent row for a custom difficulty value; outside Custom it shows the value the difficulty sets.
            void Custom(ConfigEntry<float> e, string name, string desc, float min, float max, Func<float> live)
            {
                // GetF shows the stored custom value in Custom, otherwise the live value from the
                // active tier. SetF rounds to whole percents.
                page.Add(new Row
                {
                    Kind = RhSettings.Kind.Slider, Title = name, Desc = desc + Note, Min = min, Max = max, Whole = true, Indent = true, Server = true,
                    Active = editable,
                    Fmt = v => string.Format("{0}%", Mathf.RoundToInt(v)),
                    GetF = () => IsCustom() ? e.Value : live() * 100f,
                    SetF = v =>
                    {
                        // Set and Reset check editable again, so a non-admin or a non-Custom tier
                        // never writes the entry.
                        if (!editable()) return;
                        e.Value = Mathf.Round(v);
                    },
                    IsDefault = () => !IsCustom() || Mathf.Abs(e.Value - (float)e.DefaultValue) < 0.5f,
                    Reset = () => { if (editable()) e.Value = (float)e.DefaultValue; }
                });
            }

            // A boolean row for a flag the active difficulty drives (its player setting may differ).
            void Switch(ConfigEntry<bool> e, string name, string desc, Func<bool> liveOn)
            {
                // Get shows on whenever the flask system is off, since regeneration and meads are
                // then normal whatever the stored flag says. The row is also inactive in that
                // case.
                page.Add(new Row
                {
                    Kind = RhSettings.Kind.Bool, Title = name,
                    Desc = desc + Note + " Only with the flask system on (IxleVik page); with it off, regeneration and meads are normal.",
                    Indent = true, Server = true,
                    Active = () => editable() && Plugin.FlaskSystem.Value,
                    Get = () => !Plugin.FlaskSystem.Value || (IsCustom() ? e.Value : liveOn()),
                    Set = v => { if (editable()) e.Value = v; },
                    IsDefault = () => !IsCustom() || e.Value == (bool)e.DefaultValue,
                    Reset = () => { if (editable()) e.Value = (bool)e.DefaultValue; }
                });
            }
        }

        static string Tip(Difficulty.Tier tier)
        {
            // Builds one tooltip line with the label in a grey rich-text color tag, followed by
            // the value.
            string L(string label, string value) => "\n<color=#8a8478>" + label + "</color>  " + value;
            switch (tier)
            {
                case Difficulty.Tier.Story:
                    return "For the story and exploring: enemies are weak and you heal on your own.\n"
                        + L("Enemy health", "75%") + L("Enemy damage", "50%") + L("Your damage", "150%")
                        + L("Enemy stars", "half as often") + L("Health regen", "on") + L("Eitr regen", "on")
                        + L("Vanilla meads", "on");
                case Difficulty.Tier.Easy:
                    return "Normal fights, a little forgiveness: eitr refills and meads are allowed.\n"
                        + L("Enemies", "100%") + L("Your damage", "100%") + L("Health regen", "off (flask only)")
                        + L("Eitr regen", "on") + L("Vanilla meads", "on");
                case Difficulty.Tier.Normal:
                    return "The intended Runeheim game: the flasks are your only healing.\n"
                        + L("Enemies", "100%") + L("Your damage", "100%") + L("Health regen", "off")
                        + L("Eitr regen", "off") + L("Vanilla meads", "off");
                case Difficulty.Tier.Hard:
                    return "Enemies are tougher, faster and hit much harder.\n"
                        + L("Enemy health", "150%") + L("Enemy damage", "140%") + L("Your damage", "85%")
                        + L("Enemy speed and size", "+10%") + L("Enemy stars", "1.5x as often")
                        + L("Health regen", "off") + L("Eitr regen", "off") + L("Vanilla meads", "off");
                case Difficulty.Tier.Nightmare:
                    return "Every fight can kill you. No building graces: find them.\n"
                        + L("Enemy health", "200%") + L("Enemy damage", "175%") + L("Your damage", "70%")
                        + L("Enemy speed and size", "+20%") + L("Enemy stars", "2x as often")
                        + L("Health regen", "off") + L("Eitr regen", "off") + L("Vanilla meads", "off");
                case Difficulty.Tier.Custom:
                    return "Set every value yourself with the settings below this row (admins).";
                case Difficulty.Tier.Off:
                    return "Runeheim leaves combat to the world's own modifiers (chosen when the world was made).\nRegen, meads and built graces follow the Custom settings.";
            }

            // Reached for any tier the switch doesn't list, which then gets no tooltip.
            return null;
        }

        /// <summary>
        /// Shared by the difficulty rows to decide whether they show and write the stored custom
        /// values or show the tier's live ones.
        /// </summary>
        internal static bool IsCustom()
        {
            return Difficulty.Setting.Value == Difficulty.Tier.Custom;
        }

        /// <summary>
        /// Builds the normal-mode page: system toggles, combat style, the build button, the
        /// presets, world options, visuals and player options.
        /// </summary>
        static void SystemsPage()
        {
            var page = AddPage("rs_systems", "IxleVik", "Mods", 100);
            page.Info(() => AdminLine());
            page.Info("Difficulty and enemy scaling have their own page (Runeheim > Difficulty).");
            page.Section("Systems");
            // Uses ConfirmedToggle, so it can only be switched on at the main menu and after a Yes
            // in the popup.
            ConfirmedToggle(page, Plugin.EldenRingMode,
                "Elden Ring mode",
                "Experimental, not recommended. Can only be switched on the main menu, before starting a world (not one you've already played). Off by default. On: no portals (travel from graces), the Site of Grace system (graces spawn across the world) and the flasks (heal with the Flask of Crimson Tears, refill eitr with the Flask of Cerulean Tears; the difficulty decides regen and the vanilla meads). Off: portals work, no new world graces, no grace build limit, no flasks, normal potions and regeneration (fully after reloading the world), no travel between graces, and you respawn at your bed. On, you respawn at the last grace you rested at. Resting and levels work either way.");
            // Slider range -1 to 20: a value rounding below 0 shows "Unlimited", 0 shows "None",
            // and 7 shows "7". It is active only with EldenRingMode on.
            page.Slider(Plugin.GraceBuildLimit, "Built graces per world",
                "How many Sites of Grace can be built with the hammer per world, shared by everyone (left end: unlimited). Only with Elden Ring mode on; off, building them is never limited.",
                -1, 20,
                v => Mathf.RoundToInt(v) < 0 ? "Unlimited" : (Mathf.RoundToInt(v) == 0 ? "None" : Mathf.RoundToInt(v).ToString()),
                () => Plugin.EldenRingMode.Value, true);
            // EldenheimCompat.Pretty names the styles. In the tooltip switch, the default branch
            // covers every style other than the first two.
            page.Choice(Plugin.Combat, "Combat style",
                "Which combat runs. Switches live. Levels, stats, flasks and graces stay in every style.",
                EldenheimCompat.Pretty,
                v => v switch
                {
                    CombatStyle.IxleVik => "Runeheim's own combat: equip load rolls, poise and hyper armor, guard, charged and running attacks, power stance and lock-on. Valheim's animations.",
                    CombatStyle.EldenRing => "Elden Ring's own moves, rolls and animations, built when you press Build Elden Ring data, from your own Elden Ring install (or Eldenheim, if installed). Runeheim keeps criticals, parries, stance breaks, Elden Ring damage and status buildup.",
                    _ => "Runeheim combat and the Elden Ring engine both off, so Goo's Combat Overhaul can run. Lock-on stays."
                });
            page.Info(ErBuild.StatusLine);
            // Same build button as the combat-only page, enabled only while ErBuild.CanBuild is
            // true.
            page.Button("Build Elden Ring data", "Builds the Elden Ring moves, animations and sounds from your own Elden Ring install (about a minute the first time and a few seconds after, in the background; the game keeps running). It never runs by itself: press it once to use the Elden Ring combat style, and again after an Elden Ring update or if Elden Ring combat looks wrong. Only for IxleVik' built-in Elden Ring combat, not for Eldenheim.", "Build", ErBuild.Rebuild)
                .Active = () => ErBuild.CanBuild;
            LockScroll.Rows(page);
            PresetSection(page);
            page.Section("World");
            page.Toggle(DungeonRespawn.Enabled, "Respawning dungeons",
                "Off by default. On: every few in-game days a dungeon fills up again: creatures, chests with fresh loot, pots, ore and pickups, and its doors lock again. Never while someone is inside. What players built, graves and dropped items stay.");
            // A raw Row so the slider can round to whole days before storing. The default of 10 is
            // written out in both IsDefault and Reset, so both must change together.
            page.Add(new RuneheimCore.RhSettings.Row
            {
                Kind = RuneheimCore.RhSettings.Kind.Slider, Title = "Days between respawns",
                Desc = "In-game days before a dungeon fills up again.", Indent = true,
                Min = 1, Max = 30, Whole = true,
                GetF = () => DungeonRespawn.Days.Value,
                SetF = v => DungeonRespawn.Days.Value = Mathf.RoundToInt(v),
                Fmt = v => string.Format("{0:0} days", v),
                Active = () => DungeonRespawn.Enabled.Value,
                IsDefault = () => DungeonRespawn.Days.Value == 10,
                Reset = () => DungeonRespawn.Days.Value = 10
            });
            // Its description states the effects of turning it off; this row only binds
            // Spirits.Enabled.
            page.Toggle(Spirits.Enabled, "Summons",
                "On by default. The Calling Bell (crafted at a forge from bronze and core wood) calls the spirit you wear at a Site of Grace. Spirits are sold by traders: the Mimic Veil by Hildir once her three chests are returned. Off: the bell does nothing, spirits aren't sold and the grace's Spirits tab is hidden.");
            // The combat-only rows appear in both modes, so the mode can be switched from either
            // page.
            CombatOnly.Rows(page);
            page.Section("More");
            page.Toggle(Plugin.SmithingStones, "Smithing stones", "Not in the game yet: does nothing until smithing stones are added.");
            page.Section("Title screen");
            page.Toggle(TitleLogo.Enabled, "IxleVik logo",
                "The title screen shows the IxleVik logo in place of Valheim's. Not with Path of Valheiman installed: it has its own.");
            // Stored as 0 to 1 and shown as a percent, so 0.35 reads "35%". It is active only
            // while the logo is on.
            page.Slider(TitleLogo.Glow, "Logo glow", "How strongly the logo glows (0 = none).", 0f, 1f,
                v => string.Format("{0:0}%", v * 100f), () => TitleLogo.Enabled.Value, true);
            page.Section("Affliction effects");
            // Shares MeshFx.Style with the combat-only page's "Weapon effects" choice, so setting
            // either sets both.
            page.Choice(MeshFx.Style, "Affliction effects",
                "How afflictions look on the afflicted body, a greased weapon and an elemental weapon.",
                v => v == MeshFx.Look.Mesh ? "New" : "Classic",
                v => v == MeshFx.Look.Mesh
                    ? "Each affliction covers the body it strikes, a greased weapon and an elemental weapon (in place of its aura) with its own effect."
                    : "The earlier effects: flames, auras and marks around the target, particles on the greased blade, Valheim's own weapon auras.");
            page.Section("Weapon effects");
            MeshFxSettings.Rows(page, () => MeshFx.Style.Value == MeshFx.Look.Mesh);
            page.Section("Status buildup bars");
            // The three bar options are independent toggles with no gating.
            page.Toggle(BuildupFx.Ease, "Smooth bars", "Buildup bars glide as they build and drain instead of stepping.");
            page.Toggle(BuildupFx.Glow, "Near-full glow", "A bar above 80% glows in its status color.");
            page.Toggle(BuildupFx.Burst, "Burst on proc", "When a bar fills, it bursts bright and drains away quickly instead of vanishing.");
            page.Section("Player");
            // A null Active delegate and false for the last argument; the row shows 0 to 100 of
            // the game's own fall damage.
            page.Slider(FallDamage.Percent, "Fall damage", "How much fall damage you take, as a share of the game's.", 0f, 100f,
                v => string.Format("{0:0}%", v), null, false);
            // HardDeath adds its own rows last, under the Player section.
            HardDeath.Rows(page);
        }
    }
}
