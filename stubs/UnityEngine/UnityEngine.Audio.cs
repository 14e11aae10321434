// Stand-in for Unity's audio mixer types (UnityEngine.Audio). Plain: holds the values set on it.

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }
}
