// Stand-in for Unity's event system. Plain: holds the values set on it.

namespace UnityEngine.EventSystems
{
    public class EventSystem : UnityEngine.MonoBehaviour { }
}
