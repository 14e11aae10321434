// Stand-in for Jotunn.Managers.GUIManager: the front canvas mods put their screens on, plain UI objects (panel, text,
// button) made from the Unity stand-in's UI types, and the block on the player's input while a mod's screen asks for it.
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>The canvas above the game's HUD; null until the game is loaded (Jotunn.Main.LoadIntoGame).</summary>
        public static GameObject CustomGUIFront { get; private set; }

        /// <summary>True while a mod's screen asked for the game's input to be blocked.</summary>
        public static bool InputBlocked { get; private set; }

        /// <summary>Blocks (true) or frees (false) the player's and camera's input while a screen is open.</summary>
        public static void BlockInput(bool state) => InputBlocked = state;

        /// <summary>While blocked, the player's controller takes no input (its keys, buttons and the camera's look), nor the player its own keys.</summary>
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class BlockedInput
        {
            private static void Postfix(ref bool __result) => __result &= !InputBlocked;
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class BlockedPlayerInput
        {
            private static void Postfix(ref bool __result) => __result &= !InputBlocked;
        }

        /// <summary>The game's orange text colour.</summary>
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        /// <summary>The game's bold serif font.</summary>
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        internal static void CreateCustomGUIFront()
        {
            if (CustomGUIFront != null) return;
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
            Object.DontDestroyOnLoad(CustomGUIFront);
        }

        /// <summary>A wooden panel (an Image) of the given size, placed at <paramref name="position"/> from its anchors.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool? draggable = true)
        {
            // Dragging is left to the engine's UI events, which the stand-in does not run.
            GameObject panel = Place(new GameObject("Woodpanel", typeof(RectTransform), typeof(Image)), parent, anchorMin, anchorMax, position, width, height);
            return panel;
        }

        /// <summary>A text, with an outline and a content size fitter when asked.</summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter = false)
        {
            GameObject go = Place(new GameObject("Text", typeof(RectTransform), typeof(Text)), parent, anchorMin, anchorMax, position, width, height);
            Text t = go.GetComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            if (addContentSizeFitter) go.AddComponent<ContentSizeFitter>();
            return go;
        }

        /// <summary>A button with its label in a child Text.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            GameObject go = Place(new GameObject(text, typeof(RectTransform), typeof(Image), typeof(Button)), parent, anchorMin, anchorMax, position, width, height);
            Vector2 mid = new Vector2(0.5f, 0.5f);
            CreateText(text, go.transform, mid, mid, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, false, Color.black, width, height, false);
            return go;
        }

        private static GameObject Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
