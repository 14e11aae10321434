// Stand-in for Unity's UI package (namespace UnityEngine.UI). Plain: holds the values set on it.

namespace UnityEngine.UI
{
    public class Graphic : UnityEngine.MonoBehaviour { }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class Text : MaskableGraphic { }
    public class Selectable : UnityEngine.MonoBehaviour { }
    public class Button : Selectable { }
    public class Toggle : Selectable { }
    public class Slider : Selectable { }
    public class Outline : Shadow { }
    public class Shadow : UnityEngine.MonoBehaviour { }
    public class Mask : UnityEngine.MonoBehaviour { }
    public class LayoutElement : UnityEngine.MonoBehaviour { }
    public class HorizontalLayoutGroup : UnityEngine.MonoBehaviour { }
    public class VerticalLayoutGroup : UnityEngine.MonoBehaviour { }
    public class ContentSizeFitter : UnityEngine.MonoBehaviour { }
    public class ScrollRect : UnityEngine.MonoBehaviour { }
}
