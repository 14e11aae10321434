using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;

namespace IxleVik
{
    // Two deaths that can't be undone, both off by default. Hardcore drops everything you carried. Permadeath also deletes the character on death - back at the menu - and the player's own world too, backups included. On someone else's server only the character goes; the world is theirs, not the dead player's.
    internal static class HardDeath
    {
        public static ConfigEntry<bool> Hardcore;
        public static ConfigEntry<bool> Permadeath;

        // Both are switched on only after an explicit confirm.
        private static bool pendingHardcore;
        /// <summary>
        /// Pending flags live only in memory, so an unconfirmed choice is dropped on restart and
        /// the config stays off.
        /// </summary>
        private static bool pendingPermadeath;

        // Written at the moment of death, acted on once back at the main menu, because the save files are still held while the world is up.
        private static string PendingFile { get { return Path.Combine(Paths.ConfigPath, "IxleVik.Permadeath.txt"); } }

        public static void Bind(ConfigFile cfg)
        {
            Hardcore = cfg.Bind("Death", "Hardcore death", false,
                "Everything you carry is lost for good when you die: items, worn gear, runes and craft runes. No grave. Your skills, levels and the world stay.");
            Permadeath = cfg.Bind("Death", "Permadeath", false,
                "When you die your character is deleted, and so is the world if it's your own (backups included). On someone else's server only your character is deleted. This can't be undone.");
        }

        public static void Rows(global::RuneheimCore.RhSettings.Page p)
        {
            p.Section("Death");
            Armed(p, Hardcore, delegate() { return pendingHardcore; }, delegate(bool v) { pendingHardcore = v; }, "Hardcore death",
                "Off by default. On: everything you carry is lost forever when you die (items, worn gear, runes and craft runes). No grave, nothing to recover.",
                "Every item you carry, your worn gear, your runes and craft runes are lost FOREVER when you die. Press Confirm to turn Hardcore death on.");
            Armed(p, Permadeath, delegate() { return pendingPermadeath; }, delegate(bool v) { pendingPermadeath = v; }, "Permadeath",
                "Off by default. On: when you die your character is deleted, and so is this world if it's your own, backups included.",
                "Your character AND this world (if it's yours) will be DELETED when you die, backups included. This can't be undone. Press Confirm to turn Permadeath on.");
        }

        // A death that can't be undone stays behind a two-step confirm. Turning it off is allowed straight away - only turning one on is a choice that takes reading. The warning and the confirm button appear only while pending.
        private static void Armed(RhSettings.Page p, ConfigEntry<bool> e, Func<bool> pending, Action<bool> setPending, string title, string desc, string warning)
        {
            p.Add(new RhSettings.Row {
                Kind = RhSettings.Kind.Check, Title = title, Desc = desc,
                Get = delegate() { return e.Value || pending(); },
                Set = delegate(bool v) {
                    // Unticking clears both the setting and any pending confirm, with no extra
                    // step.
                    if (!v) { e.Value = false; setPending(false); return; }
                    // Already on: ticking again changes nothing and arms no confirm.
                    if (e.Value) return;
                    // Ticking only arms the confirm; the config entry is written only by the
                    // Confirm button.
                    setPending(true);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, title + ": press Confirm to turn it on");
                },
                IsDefault = delegate() { return !e.Value && !pending(); },
                Reset = delegate() { e.Value = false; setPending(false); }
            });
            // The title is empty and the red warning text appears only while a confirm is pending.
            p.Add(new RhSettings.Row { Kind = RhSettings.Kind.Info, Title = "", DynamicTitle = delegate() { return pending() ? "<color=#e05a4a>" + warning + "</color>" : ""; }, Indent = true });
            RhSettings.Row g = p.Button("Confirm " + title, "Turns " + title + " on. Read the warning above first.", "Confirm", delegate() {
                // Does nothing if the pending state was cleared between showing the button and
                // pressing it.
                if (!pending()) return;
                e.Value = true;
                setPending(false);
                Plugin.Log.LogWarning(title + " turned ON.");
            });
            g.Indent = true;
            // The button is shown only while pending.
            g.Active = pending;
        }

        // Both deaths take the runes.
        public static bool LoseRunes()
        {
            // Permadeath takes the runes even with Hardcore off.
            return Hardcore.Value || Permadeath.Value;
        }

        public static void OnDeath(Player p)
        {
            // Only the local player's own death counts; any other character dying here is ignored.
            if (!Permadeath.Value || p != Player.m_localPlayer) return;
            try
            {
                PlayerProfile prof = Game.instance.GetPlayerProfile();
                // Stays empty unless this is the player's own non-dedicated host, and an empty
                // world name is skipped at the menu.
                string world = "";
                string source = "";
                // Only the player's own world is deleted - never someone else's server's.
                if (ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated())
                {
                    // m_world is read as a static field. If it is missing or null, the world name
                    // stays empty and only the character is deleted.
                    World w = AccessTools.Field(typeof(ZNet), "m_world")?.GetValue(null) as World;
                    if (w != null)
                    {
                        world = w.m_name;
                        source = w.m_fileSource.ToString();
                    }
                }
                // Four lines: character file name, its source, world name, world source. The world
                // lines are empty when the world isn't the player's.
                File.WriteAllLines(PendingFile, new[] { prof.m_filename, prof.m_fileSource.ToString(), world, source });
                Plugin.Log.LogWarning("Permadeath: deleting character '" + prof.m_filename + "'" + (world != "" ? " and world '" + world + "'" : "") + " once back at the main menu.");
                p.Message(MessageHud.MessageType.Center, world != "" ? "Permadeath: your character and this world are gone" : "Permadeath: your character is gone");
                // Started on the plugin instance, since a static class can't run a coroutine.
                Plugin.Instance.StartCoroutine(LogoutSoon());
            }
            catch (Exception e) { Plugin.Log.LogError("Permadeath: " + e); }
        }

        // A few seconds of "you died" before dumping to the menu.
        private static IEnumerator LogoutSoon()
        {
            yield return new WaitForSeconds(5f);
            try { Game.instance?.Logout(true, true); }
            catch (Exception e) { Plugin.Log.LogError("Permadeath logout: " + e.Message); }
        }

        private static void DeleteSave(string name, SaveDataType type)
        {
            // Clears the cached listing so the lookup sees the files on disk as they are now.
            SaveSystem.InvalidateCache();
            if (!SaveSystem.TryGetSaveByName(name, type, out SaveWithBackups save) || save == null)
            {
                Plugin.Log.LogWarning(string.Format("Permadeath: no {0} save named '{1}' found.", type, name));
                return;
            }
            int n = 0;
            // Counts only the file sets whose delete succeeded.
            foreach (global::SaveFile f in save.AllFiles) if (SaveSystem.Delete(f)) n++;
            Plugin.Log.LogWarning(string.Format("Permadeath: deleted {0} '{1}' ({2} file sets, backups included).", type, name, n));
        }

        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        private static class NoGrave
        {
            // Both deaths spawn no grave - and Hardcore must take everything off the body here, since CreateTombStone is where the vanilla path would move it into the grave.
            private static bool Prefix(Player __instance)
            {
                // Other characters, or both modes off: the normal grave is made.
                if (__instance != Player.m_localPlayer || (!Hardcore.Value && !Permadeath.Value)) return true;
                try
                {
                    // Unequipping first clears the worn slots so nothing stays equipped once the
                    // inventory is emptied.
                    __instance.UnequipAllItems();
                    __instance.GetInventory().RemoveAll();
                    Plugin.Log.LogInfo(Permadeath.Value ? "Permadeath: nothing is left behind." : "Hardcore death: everything you carried is gone.");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Hardcore death: " + e.Message); }
                // Skips the original CreateTombStone, so no grave is ever spawned.
                return false;
            }
        }

        [HarmonyPatch(typeof(Game), "RequestRespawn")]
        private static class NoRespawn
        {
            /// <summary>
            /// Blocks respawn only while a Permadeath deletion is pending. If Permadeath is turned
            /// off in the meantime, respawn works again.
            /// </summary>
            private static bool Prefix() { return !Permadeath.Value || !File.Exists(PendingFile); }
        }

        // Deletion happens on the menu - the world isn't loaded, nothing holds the files, and the character list has been read already.
        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static class AtMenu
        {
            private static void Postfix(FejdStartup __instance)
            {
                if (!File.Exists(PendingFile)) return;
                try
                {
                    string[] d = File.ReadAllLines(PendingFile);
                    if (d.Length >= 1 && d[0] != "") DeleteSave(d[0], SaveDataType.Character);
                    if (d.Length >= 3 && d[2] != "") DeleteSave(d[2], SaveDataType.World);
                    // Removed only after both deletes ran. If one throws, the file stays and the
                    // deletion is tried again the next time the menu starts.
                    File.Delete(PendingFile);
                    SaveSystem.InvalidateCache();
                    // Refresh the character and world lists.
                    foreach (string k in new[] { "UpdateCharacterList", "UpdateWorldList" })
                    {
                        MethodInfo m = AccessTools.Method(typeof(FejdStartup), k);
                        // Supports either a parameterless method or one taking a single flag,
                        // passed true. A failure in one refresh doesn't stop the other.
                        try { m?.Invoke(__instance, m.GetParameters().Length == 0 ? null : new object[] { true }); }
                        catch (Exception e) { RhSafe.Swallowed(e); }
                    }
                }
                catch (Exception e) { Plugin.Log.LogError("Permadeath: deleting failed: " + e); }
            }
        }
    }
}
