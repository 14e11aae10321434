using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace IxleVik
{
    /// <summary>
    /// The title screen shows the IxleVik logo in place of Valheim's, with a glow behind it. Not
    /// with Path of Valheiman installed: it has its own. The logo comes from the mod's bundle;
    /// without it Valheim's logo stays.
    /// </summary>
    public class TitleLogo : MonoBehaviour
    {
        public static ConfigEntry<bool> Enabled;
        /// <summary>How strongly the logo glows, 0 (none) to 1.</summary>
        public static ConfigEntry<float> Glow;

        private Image valheim, logo, glow;
        private float next;

        public static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Title screen", "IxleVik logo", true,
                "The title screen shows the IxleVik logo in place of Valheim's. Not with Path of Valheiman installed: it has its own.");
            Glow = c.Bind("Title screen", "Logo glow", 0.35f, new ConfigDescription("How strongly the logo glows (0 = none).",
                new AcceptableValueRange<float>(0f, 1f)));
        }

        private void Update()
        {
            // Twice a second is plenty for a screen that stands still.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            // The title screen and everything on it go when a world loads.
            if (FejdStartup.instance == null) { valheim = logo = glow = null; return; }
            if (!Enabled.Value || PovCompat.PovInstalled) { Restore(); return; }
            if (logo == null && !Make()) return;
            // A warm glow, as strong as the setting.
            glow.color = new Color(1f, 0.85f, 0.55f, Glow.Value);
        }

        /// <summary>Puts the logo and its glow where Valheim's logo stands; false when either is missing.</summary>
        private bool Make()
        {
            if (valheim == null)
                foreach (Image i in FejdStartup.instance.GetComponentsInChildren<Image>(true))
                    if (i.name.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0 && !i.name.StartsWith("RS_")) { valheim = i; break; }
            Sprite art = SoulsBundle.Icon("RS_TitleLogo");
            if (valheim == null || art == null) return false;
            // Copies of Valheim's logo take its place and size on the screen; the glow is made
            // first so it is drawn behind, and a little larger so it shows around the edges.
            glow = Copy("RS_TitleLogo_glow", art);
            glow.transform.localScale = valheim.transform.localScale * 1.08f;
            logo = Copy("RS_TitleLogo", art);
            valheim.gameObject.SetActive(false);
            return true;
        }

        private Image Copy(string name, Sprite art)
        {
            Image i = Instantiate(valheim, valheim.transform.parent);
            i.name = name;
            i.sprite = art;
            i.preserveAspect = true;
            i.raycastTarget = false;
            i.gameObject.SetActive(true);
            return i;
        }

        private void Restore()
        {
            if (logo != null) Destroy(logo.gameObject);
            if (glow != null) Destroy(glow.gameObject);
            logo = glow = null;
            if (valheim != null) valheim.gameObject.SetActive(true);
        }

        // Leaving the full mode removes this part, and Valheim's logo comes back.
        private void OnDestroy() => Restore();
    }
}
