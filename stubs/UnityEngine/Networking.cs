// Stand-in for UnityWebRequest. Plain: holds the values set on it.

namespace UnityEngine.Networking
{
    public class UnityWebRequest { }
    public class DownloadHandlerAudioClip { }
}
