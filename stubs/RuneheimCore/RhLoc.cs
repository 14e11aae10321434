// Stand-in for the author's core library (RuneheimCore): its loader of a plug-in's translation files. A folder holds
// one file per language, "<Language>.json", a JSON object of key and text; the game here runs in English.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace RuneheimCore
{
    public static class RhLoc
    {
        // Words read before the game's Localization exists wait here.
        static readonly List<KeyValuePair<string, string>> pending = new List<KeyValuePair<string, string>>();

        /// <summary>Adds the English file of the folder to the game's words; a missing folder or file adds nothing.</summary>
        public static void AddFolder(string dir)
        {
            string file = Path.Combine(dir, "English.json");
            if (!File.Exists(file)) return;
            pending.AddRange(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)));
            Runner.Ensure();
            Flush();
        }

        /// <summary>Hands the waiting words to the game's Localization once it exists.</summary>
        internal static void Flush()
        {
            if (pending.Count == 0 || Localization.instance == null) return;
            MethodInfo add = typeof(Localization).GetMethod("AddWord", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var kv in pending) add.Invoke(Localization.instance, new object[] { kv.Key, kv.Value });
            pending.Clear();
        }
    }
}
