/*
 * Exports weapon and creature data from the loaded game to a JSON file, and the minimap pin icons
 * to PNG files, both under the BepInEx config folder. A Harmony postfix on ZNetScene.Awake starts
 * a coroutine on the plugin instance, which waits five seconds, calls Write, and logs any
 * exception rather than rethrowing it. Write builds the JSON by hand in a StringBuilder through
 * the Str, Num and Dmg helpers, then calls DumpEmblems, which saves each sprite through
 * SaveSprite. Str and Num end with a comma unless marked last, and Dmg never does, so callers add
 * separators around Dmg themselves.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace IxleVik;

/// <summary>
/// Writes the game's weapons and creatures as JSON, and the minimap emblems as PNGs.
/// </summary>
public static class DataDump
{
    /// <summary>
    /// Numbers are formatted with the invariant culture so decimals use a dot whatever the
    /// machine's locale, which keeps the output valid JSON.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    public static string FilePath =>
        System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "IxleVik.Dump.json");

    /// <summary>Starts the dump once the scene has woken up.</summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class OnWorld
    {
        private static void Postfix()
        {
            // Without the plugin instance there is no MonoBehaviour to run the coroutine on, so no
            // dump happens for this scene.
            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(DataDump.Later());
            }
        }
    }

    /// <summary>
    /// Waits five seconds, then writes the dump.
    /// </summary>
    private static System.Collections.IEnumerator Later()
    {
        // The dump runs after this delay, not inside Awake itself.
        yield return new UnityEngine.WaitForSeconds(5f);
        try { Write(); }
        catch (Exception e) { Plugin.Log.LogError($"Data dump failed: {e}"); }
    }

    public static void Write()
    {
        // Write returns without writing anything if either database is not yet available.
        if (ObjectDB.instance == null || ZNetScene.instance == null) return;

        var sb = new StringBuilder();
        sb.Append("{").Append("\"version\":\"0.52.6\"").Append(",\"weapons\":[");
        bool first = true;

        foreach (var go in ObjectDB.instance.m_items)
        {
            var drop = go ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;

            var data = drop.m_itemData;
            var sh = data.m_shared;
            // Only the five weapon and ammo item types pass this filter, and items with no name
            // are dropped as well.
            if (sh.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon
             && sh.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon
             && sh.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
             && sh.m_itemType != ItemDrop.ItemData.ItemType.Bow
             && sh.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
            if (string.IsNullOrEmpty(sh.m_name)) continue;
            if (go.name.Contains("Cheat")) continue;

            // This fills in a missing drop prefab on the live item data before the Stats and
            // StatusBuildup calls below read it. The change stays on the item after the dump.
            if (data.m_dropPrefab == null) data.m_dropPrefab = go;
            // Takes the first enabled recipe that makes this item. When there is none, the station
            // is written as empty and the level as 0.
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item == drop && r.m_enabled);

            if (!first) sb.Append(',');
            first = false;
            sb.Append('{');
            Str(sb, "prefab", go.name);
            Str(sb, "name", Localization.instance.Localize(sh.m_name));
            Str(sb, "type", sh.m_itemType.ToString());
            Str(sb, "skill", sh.m_skillType.ToString());
            // Dmg ends without a comma, so one is added by hand after each call.
            sb.Append("\"damage\":"); Dmg(sb, sh.m_damages);
            sb.Append(",\"perLevel\":"); Dmg(sb, sh.m_damagesPerLevel);
            sb.Append(',');
            Num(sb, "maxQuality", sh.m_maxQuality);
            Num(sb, "knockback", sh.m_attackForce);
            Num(sb, "backstab", sh.m_backstabBonus);
            Str(sb, "scaling", string.Join(" ", Stats.ScalingOf(data).Select(s => $"{Stats.Short[(int)s.Stat]} {s.Grade}")));
            Num(sb, "requirement", Stats.Requirement(data));
            // When the weapon has no scaling entries, reqStat is an empty string.
            Str(sb, "reqStat", Stats.ScalingOf(data).Length == 0 ? "" : Stats.Names[(int)Stats.RequirementStat(data)]);
            var innate = StatusBuildup.Innate(data);
            // A null innate set is written as four zeros. Otherwise the values are joined in
            // invariant-culture form.
            sb.Append("\"innate\":[").Append(innate == null ? "0,0,0,0" : string.Join(",", innate.Select(v => v.ToString(Ci)))).Append("],");
            // Affinity is marked false for ammo and for any weapon that already has an innate
            // buildup.
            sb.Append("\"affinityOk\":").Append(StatusBuildup.HasInnate(data) || sh.m_itemType == ItemDrop.ItemData.ItemType.Ammo ? "false" : "true").Append(',');
            Str(sb, "station", recipe?.m_craftingStation != null ? Localization.instance.Localize(recipe.m_craftingStation.m_name) : "");
            Num(sb, "stationLevel", recipe != null ? recipe.m_minStationLevel : 0, last: true);
            sb.Append('}');
        }

        sb.Append("],\"creatures\":[");
        first = true;
        foreach (var go in ZNetScene.instance.m_prefabs)
        {
            var ch = go ? go.GetComponent<Character>() : null;
            // Player prefabs and nameless characters are left out of the creature list.
            if (ch == null || ch is Player || string.IsNullOrEmpty(ch.m_name)) continue;
            var d = ch.m_damageModifiers;

            if (!first) sb.Append(',');
            first = false;
            sb.Append('{');
            Str(sb, "prefab", go.name);
            Str(sb, "name", Localization.instance.Localize(ch.m_name));
            Str(sb, "faction", ch.m_faction.ToString());
            Num(sb, "health", ch.m_health);
            sb.Append("\"boss\":").Append(ch.m_boss ? "true" : "false").Append(',');
            sb.Append("\"tameable\":").Append(go.GetComponent<Tameable>() != null ? "true" : "false").Append(',');
            sb.Append("\"mods\":{");
            // The names and values in these two arrays pair up by index. Each modifier is written
            // as the text of its enum value, in quotes.
            string[] types = { "blunt", "slash", "pierce", "chop", "pickaxe", "fire", "frost", "lightning", "poison", "spirit" };
            var m = new[] { d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
            for (int i = 0; i < types.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(types[i]).Append("\":\"").Append(m[i]).Append('"');
            }

            sb.Append("},");
            // A creature is bleed-immune if it is Undead, or if its prefab name contains any entry
            // of the comma-separated setting, ignoring case. With "skeleton, ghost", a prefab
            // named "Ghost_Big" matches. Blank entries are skipped so that a trailing comma
            // matches nothing.
            bool bleedImmune = ch.m_faction == Character.Faction.Undead
                || Plugin.BleedImmune.Value.ToLowerInvariant().Split(',').Any(k => k.Trim().Length > 0
                    && go.name.ToLowerInvariant().Contains(k.Trim()));
            sb.Append("\"immune\":{\"bleed\":").Append(bleedImmune ? "true" : "false")
              .Append(",\"frost\":").Append(d.m_frost == HitData.DamageModifier.Immune ? "true" : "false")
              .Append(",\"poison\":").Append(d.m_poison == HitData.DamageModifier.Immune ? "true" : "false").Append("},");

            // With a base of 100, 0.5 per health and a boss multiplier of 2, a boss with 1000
            // health gets (100 + 1000 × 0.5) × 2 = 1200.
            float built = (Plugin.ResistBase.Value + ch.m_health * Plugin.ResistPerHealth.Value)
                        * (ch.m_boss ? Plugin.BossResistMult.Value : 1f);
            Num(sb, "meter", UnityEngine.Mathf.Round(built));

            bool frost = false, poison = false, fire = false, lightning = false, spirit = false;
            // Only humanoids are scanned. A null default-item or random-weapon list counts as
            // empty, and any carried item with positive elemental damage sets that element's flag.
            if (ch is Humanoid h)
            {
                foreach (var pref in (h.m_defaultItems ?? new UnityEngine.GameObject[0])
                                     .Concat(h.m_randomWeapon ?? new UnityEngine.GameObject[0]))
                {
                    var wd = pref ? pref.GetComponent<ItemDrop>() : null;
                    if (wd == null) continue;
                    var dt = wd.m_itemData.m_shared.m_damages;
                    frost |= dt.m_frost > 0f; poison |= dt.m_poison > 0f; fire |= dt.m_fire > 0f;
                    lightning |= dt.m_lightning > 0f; spirit |= dt.m_spirit > 0f;
                }
            }

            // This is the creature's final field, so it is marked last and no trailing comma is
            // written. Creatures with no elements get an empty string.
            Str(sb, "inflicts", string.Join(" ", new[] {
                frost ? "Frost" : null, poison ? "Poison" : null, fire ? "Fire" : null,
                lightning ? "Lightning" : null, spirit ? "Spirit" : null }.Where(x => x != null)), true);
            sb.Append('}');
        }
        sb.Append("]}");
        // The file is overwritten on each dump.
        File.WriteAllText(FilePath, sb.ToString());
        Plugin.Log.LogInfo($"Data dump written: {FilePath}");

        // Emblems are written only after the JSON succeeds. An exception thrown here is still
        // caught by the coroutine's handler.
        DumpEmblems();
    }

    public static string EmblemFolder =>
        Path.Combine(BepInEx.Paths.ConfigPath, "IxleVik.Emblems");

    /// <summary>
    /// Writes every minimap emblem to a PNG named after its pin type.
    /// </summary>
    private static void DumpEmblems()
    {
        if (Minimap.instance == null) return;
        Directory.CreateDirectory(EmblemFolder);
        int wrote = 0;
        // Each icon is saved under its name, so two entries with the same name overwrite one file.
        // Only successful saves are counted.
        foreach (var sd in Minimap.instance.m_icons)
        {
            if (sd.m_icon == null) continue;
            if (SaveSprite(sd.m_icon, Path.Combine(EmblemFolder, $"{sd.m_name}.png"))) wrote++;
        }
        Plugin.Log.LogInfo($"Map emblems written: {wrote} to {EmblemFolder}");
    }

    /// <summary>
    /// A sprite is a rectangle of an atlas, so the texture cannot just be saved
    /// whole. It is drawn into a render texture first and only the sprite's
    /// rectangle is read back.
    /// </summary>
    private static bool SaveSprite(UnityEngine.Sprite s, string path)
    {
        var tex = s.texture;
        if (tex == null) return false;
        // The temporary texture matches the whole atlas so that the sprite's rectangle falls at
        // the same coordinates after the Blit.
        var rt = UnityEngine.RenderTexture.GetTemporary(tex.width, tex.height, 0,
            UnityEngine.RenderTextureFormat.ARGB32, UnityEngine.RenderTextureReadWrite.sRGB);
        var prev = UnityEngine.RenderTexture.active;
        UnityEngine.Graphics.Blit(tex, rt);
        // ReadPixels reads from the active render texture, so this texture must be made active
        // first. The previous one is restored afterwards.
        UnityEngine.RenderTexture.active = rt;
        var r = s.textureRect;
        // The size is at least 1 × 1 so that a degenerate rectangle cannot create a zero-sized
        // texture.
        var copy = new UnityEngine.Texture2D(
            UnityEngine.Mathf.Max(1, (int)r.width), UnityEngine.Mathf.Max(1, (int)r.height),
            UnityEngine.TextureFormat.RGBA32, false);
        copy.ReadPixels(new UnityEngine.Rect(r.x, r.y, r.width, r.height), 0, 0);
        copy.Apply();
        UnityEngine.RenderTexture.active = prev;
        UnityEngine.RenderTexture.ReleaseTemporary(rt);

        // EncodeToPNG is found by reflection and cached in encodeToPng. A failed lookup leaves the
        // field null, so the next call tries again. If it is never found, nothing is written and
        // false is returned.
        var enc = encodeToPng ??= Type.GetType(
                "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("EncodeToPNG", new[] { typeof(UnityEngine.Texture2D) });
        bool ok = false;
        if (enc?.Invoke(null, new object[] { copy }) is byte[] png)
        {
            File.WriteAllBytes(path, png);
            ok = true;
        }
        // The copied texture is destroyed whether or not encoding succeeded.
        UnityEngine.Object.Destroy(copy);
        return ok;
    }

    private static System.Reflection.MethodInfo encodeToPng;

    private static void Dmg(StringBuilder sb, HitData.DamageTypes d)
    {
        sb.Append('{');
        var v = new[] { d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe,
                        d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
        var t = new[] { "blunt", "slash", "pierce", "chop", "pickaxe", "fire", "frost", "lightning", "poison", "spirit" };
        bool any = false;
        for (int i = 0; i < v.Length; i++)
        {
            // Only positive damage types are written, so a weapon with no damage produces {}.
            if (v[i] <= 0f) continue;
            if (any) sb.Append(',');
            any = true;
            sb.Append('"').Append(t[i]).Append("\":").Append(v[i].ToString(Ci));
        }
        sb.Append('}');
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added for quotes are not doubled.
    /// A null value is written as an empty string.
    /// </summary>
    private static void Str(StringBuilder sb, string k, string v, bool last = false) =>
        sb.Append('"').Append(k).Append("\":\"").Append((v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"')
          .Append(last ? "" : ",");
    /// <summary>
    /// Integer arguments arrive here as floats and are printed in invariant-culture form.
    /// </summary>
    private static void Num(StringBuilder sb, string k, float v, bool last = false) =>
        sb.Append('"').Append(k).Append("\":").Append(v.ToString(Ci)).Append(last ? "" : ",");
}
