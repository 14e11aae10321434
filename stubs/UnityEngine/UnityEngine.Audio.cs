// Stand-in for Unity's audio mixer types (UnityEngine.Audio). Plain: holds the values set on it.

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }

    /// <summary>A mixer. Its groups are made in Unity's editor, so the stand-in's mixer has none.</summary>
    public class AudioMixer : UnityEngine.Object
    {
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => new AudioMixerGroup[0];
    }
}
