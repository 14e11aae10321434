// Stand-in for Unity's event system (UnityEngine.EventSystems). Plain: a file imports the namespace and uses
// nothing of it.

namespace UnityEngine.EventSystems
{
    public class EventSystem : UnityEngine.MonoBehaviour { }
}
