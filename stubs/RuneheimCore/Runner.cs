// Stand-in for the author's core library (RuneheimCore): the object that runs the library's per-frame work, as the
// library's own plug-in object does in the game.
using UnityEngine;

namespace RuneheimCore
{
    internal class Runner : MonoBehaviour
    {
        static Runner instance;

        /// <summary>Makes the object on first need, and again if it was destroyed.</summary>
        internal static void Ensure()
        {
            if (instance != null) return;
            var go = new GameObject("RuneheimCore");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Runner>();
        }

        void Update()
        {
            RhPad.Tick();
            RhLoc.Flush();
        }
    }
}
