// Stand-in for Unity's events (UnityEngine.Events): a list of listeners that Invoke calls in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        // Listeners added at run time are not copied by Instantiate, as in Unity.
        [NonSerialized] private List<UnityAction> m_Listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => (m_Listeners ??= new List<UnityAction>()).Add(call);
        public void Invoke() { if (m_Listeners != null) foreach (UnityAction a in m_Listeners.ToArray()) a(); }
    }
}
