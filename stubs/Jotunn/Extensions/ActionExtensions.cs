// Stand-in for Jotunn.Extensions: raising a manager's event.
using System;
using System.Linq;

namespace Jotunn.Extensions
{
    internal static class ActionExtensions
    {
        /// <summary>Runs each handler on its own, so one mod's failure does not stop the others.</summary>
        public static void SafeInvoke(this Action handlers, string eventName)
        {
            if (handlers == null) return;
            foreach (Action a in handlers.GetInvocationList().Cast<Action>())
            {
                try { a(); }
                catch (Exception e) { Main.Log.LogError($"{eventName}: {a.Method.DeclaringType}.{a.Method.Name} failed: {e}"); }
            }
        }
    }
}
