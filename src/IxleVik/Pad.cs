using System;
using System.Runtime.CompilerServices;
using RuneheimCore;
using UnityEngine;

namespace IxleVik
{
    // controller support of our own panels through RuneheimCore (1.3.5 or newer)
    internal static class Pad
    {
        /// <summary>
        /// Adds controller support to a panel — root is the panel's area — with an optional back and tab action,
        /// while open says it's shown.
        /// </summary>
        public static void Add(RectTransform root, Func<bool> open, Action back = null, Action<int> tab = null)
        {
            // Any exception is caught, not only a missing RhPad. It is logged by type name, and
            // the panel stays usable without controller support.
            try { AddNow(root, open, back, tab); }
            catch (Exception e) { Plugin.Log.LogInfo("Controller support needs Runeheim Core 1.3.5 or newer: " + e.GetType().Name); 
            }
        }

        // kept apart and not inlined, so a missing RhPad fails here and is caught in Add
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddNow(RectTransform root, Func<bool> open, Action back, Action<int> tab)
            => RhPad.Add(root, open, back, tab);
    }
}
