using UnityEngine;
using UnityEngine.UI;

namespace IxleVik
{
    // turns off the game's select sound on a button, so only its click is heard
    internal static class OneClick
    {
        public static Button Fix(Button b)
        {
            if (b != null && b.TryGetComponent(out ButtonSfx sfx))
            {
                // Both select-sound prefabs are cleared. The rest of ButtonSfx is left as it is.
                sfx.m_selectSfxPrefab = null;
                sfx.m_selectSfxPrefabVibrationOnly = null;
            }
            return b;
        }

        /// <summary>
        /// A null GameObject, or one without a Button, passes null through, and null is returned.
        /// </summary>
        public static Button Fix(GameObject go) => Fix(go != null ? go.GetComponent<Button>() : null);
    }
}
