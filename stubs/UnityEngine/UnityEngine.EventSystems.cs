// Stand-in for Unity's event system (UnityEngine.EventSystems): the pointer's click as it reaches a UI object that
// handles it. Nothing raycasts the pointer here; what a click reaches is handed its event.

namespace UnityEngine.EventSystems
{
    public class EventSystem : UnityEngine.MonoBehaviour { }

    /// <summary>A pointer event: which button.</summary>
    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public InputButton button;
        public PointerEventData(EventSystem eventSystem) { }
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
