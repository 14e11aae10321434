// Stand-in for TextMesh Pro (namespace TMPro). Plain: holds the values set on it.

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic { }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
    public class TMP_FontAsset : UnityEngine.ScriptableObject { }
    public class TMP_Settings : UnityEngine.ScriptableObject { }
}
