using RuneheimCore;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Path of Valheiman's tree on the pad: the menu button with Guard held opens it (ErPad), and
    /// while it is open it owns the buttons, so ErPad reads none. The back button, the menu button,
    /// death or leaving the world closes it.
    /// </summary>
    public class PovTreePad : MonoBehaviour
    {
        public static bool Open { get; private set; }

        /// <summary>
        /// The frame the tree opened on: the menu press that opened it is still down then and
        /// must not close it again.
        /// </summary>
        private static int openedAt = -1;

        public static void Toggle()
        {
            Open = !Open;
            openedAt = Time.frameCount;
            PovPad.Tree(Open);
        }

        private void Update()
        {
            if (!Open || Time.frameCount == openedAt) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || RhPad.Down(RhPad.Button.East) || RhPad.Down(PadLayout.Get(PadLayout.Act.Menu)))
                Toggle();
        }

        private void OnDestroy()
        {
            // A tree left open would keep the pad's buttons from ErPad for good.
            if (Open) Toggle();
        }
    }
}
