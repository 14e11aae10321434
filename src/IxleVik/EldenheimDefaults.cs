using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;

namespace IxleVik;

/// <summary>
/// A few of Eldenheim's control defaults are replaced with Runeheim's. Each listed setting
/// is changed once, and only while it is still at its default; the decision is remembered,
/// so after that it is yours and never rewritten.
/// </summary>
internal static class EldenheimDefaults
{
    private static readonly (string section, string key, object value)[] Defaults = new (string, string, object)[]
    {
        ("3 - Keyboard & Mouse", "LockOn",       "<Keyboard>/q"),
        ("3 - Keyboard & Mouse", "Dodge",        "<Keyboard>/leftAlt"),
        ("2 - Controls",         "SeparateSprint", true),
    };

    public static void Apply(ConfigFile ours)
    {
        if (!EldenheimCompat.Installed) return;
        try
        {
            ConfigFile? hers = EldenheimCompat.Config;
            if (hers == null) return;

            // The built-in copy has a separate key, so each engine's settings are set once on
            // their own.
            ConfigEntry<string> done = ours.Bind("Eldenheim movesets", "Control defaults applied" + (EldenheimCompat.Fork ? " (built-in)" : ""), "",
                new ConfigDescription("Internal: Eldenheim settings IxleVik has already set once (never set again).",
                    null, new ConfigurationManagerAttributes { Browsable = false }));

            foreach ((string section, string key, object value) in Defaults)
            {
                string id = section + "/" + key;
                // Pipes on both ends make the match whole: "a|b" finds "b" but not part of a
                // longer id.
                if (("|" + done.Value + "|").Contains("|" + id + "|")) continue;   // already set once: yours now
                var cd = new ConfigDefinition(section, key);
                if (hers.ContainsKey(cd))
                {
                    ConfigEntryBase entry = hers[cd];
                    if (Equals(entry.BoxedValue, entry.DefaultValue))   // unchanged by you: take ours
                    {
                        entry.BoxedValue = value;
                        Plugin.Log.LogInfo($"Eldenheim: {key} set to {value} (Runeheim default).");
                    }
                    // Recorded even when you had changed it, so it is never checked again. A
                    // setting missing from her file is not recorded and is tried again next run.
                    done.Value = string.IsNullOrEmpty(done.Value) ? id : done.Value + "|" + id;
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Eldenheim control defaults: " + e.Message); }
    }
}
