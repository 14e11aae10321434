// Stand-in for the MagicaCloth2 cloth package. Plain: holds the values set on it.

namespace MagicaCloth2
{
    public class MagicaCloth : UnityEngine.MonoBehaviour { }
    public class MagicaManager { }
}
