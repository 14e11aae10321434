// Stand-in for Unity's scene manager. Plain: holds the values set on it.

namespace UnityEngine.SceneManagement
{
    public class SceneManager { }
}
