// Stand-in for Unity's audio mixer types. Plain: holds the values set on it.

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }
}
