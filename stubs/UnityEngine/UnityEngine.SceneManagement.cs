// Stand-in for Unity's scene manager (UnityEngine.SceneManagement). There are no scenes to load here; a file
// imports the namespace and uses nothing of it.

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
