/*
 * Loads a binary table of sound trees and per-clip timed cues on first need, and plays them as
 * one-shot 3D sources beside a character. PlaySignature turns a clip's cues into absolute times on
 * a per-character host component, and that host's Update plays each tree once its time arrives.
 * Audio files are fetched asynchronously and cached in static tables that every host shares. Until
 * a fetch finishes, a request returns null and the sound is skipped. Reload clears all shared
 * state so the next request reads the table again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace CaldeNia;

// Plays sounds for animation clips at baked offsets from a table read from
// player_sounds.bin, and single recordings for guard breaks, parries and the like.
internal sealed class ErSounds : MonoBehaviour
{
    /// <summary>
    /// Stays null until Load succeeds. Indexed by the tree numbers stored in Clips.
    /// </summary>
    private static ErSounds.Tree[] _trees;
    /// <summary>
    /// Each entry is an absolute Time.time at which to play the tree, kept per host.
    /// </summary>
    private readonly List<(float At, int Tree)> _due = [];

    private const string GuardBreakFile = "599687853.ogg";

    private const float GuardBreakGain = 0.79f;

    /// <summary>
    /// Maps a clip name to its cues: an offset in seconds and a tree index that may be out of
    /// range.
    /// </summary>
    private static readonly Dictionary<string, List<(float At, int Tree)>> Clips = [];

    // For each media id, the clip suffixes under which it is played.
    private static readonly Dictionary<int, HashSet<string>> Families = [];
    /// <summary>
    /// Finished fetches, keyed by file name and shared by all hosts.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> Loaded = [];

    /// <summary>
    /// Files whose fetch has started. A failed fetch stays here, so it is not retried until Reload.
    /// </summary>
    private static readonly HashSet<string> Pending = [];
    /// <summary>
    /// Set on the first Load attempt so that a missing or bad table is not re-read on every call.
    /// </summary>
    private static bool _tried;
    private static AudioMixerGroup _sfx;

    /// <summary>The character's sound host, added on first use.</summary>
    private static ErSounds HostOn(Character who)
    {
        ErSounds host = who.GetComponent<ErSounds>();
        return host != null ? host : who.gameObject.AddComponent<ErSounds>();
    }

    public static void PlaySignature(Character who, string clip, float late = 0f)
    {
        // Does nothing when the setting is off, the table is unavailable or the clip has no cues.
        if (!Settings.GuardCounterSound.Value || who == null || !Load() || !Clips.TryGetValue(clip, out List<(float At, int Tree)> sounds)) return;
        ErSounds host = HostOn(who);
        int mine = 0;
        foreach ((float At, int tree) in sounds)
            if (Own(tree, clip))
            {
                // The late value moves every cue earlier: a cue at 0.5 s with late 0.2 fires 0.3 s
                // from now, and one at 0.1 s fires at once on the next Update.
                host._due.Add((Time.time + At - late, tree));
                mine++;
                // Requests every media id the tree could pick, so random choices are likely loaded
                // by the time the cue fires.
                foreach (int sound in _trees[tree].All()) host.Clip(sound + ".ogg");
            }
        if (Settings.EventLog.Value) Plugin.Report($"sound: {clip}: {mine} of {sounds.Count} sounds are its own");
    }

    // Fetches the clips ahead of time: a clip first asked for mid-fight is not
    // ready yet and stays silent that time.
    public static void Preload(Character who)
    {
        if (who == null) return;
        ErSounds host = HostOn(who);
        host.Clip(GuardBreakFile);
        host.Clip(ParryFile);
        foreach (uint pick in IxleVik.ErPort.ErSoundBake.Fixed)
            host.Clip(pick + ".ogg");
        // The fixed recordings above are requested even when the table is off or missing.
        if (!Settings.GuardCounterSound.Value || !Load()) return;
        foreach (KeyValuePair<string, List<(float At, int Tree)>> clip in Clips)
            if (clip.Key.EndsWith("700"))
                foreach ((float At, int tree) in clip.Value)
                    if (Own(tree, clip.Key))
                        foreach (int id in _trees[tree].All()) host.Clip(id + ".ogg");
    }

    public static void PlayGuardBreak(Character who)
    {
        if (who == null || Settings.GuardBreakVolume.Value <= 0) return;
        ErSounds host = HostOn(who);
        AudioClip clip = host.Clip(GuardBreakFile);
        // The setting is a percentage: 50 gives 0.5 × 0.79 = 0.395.
        if (clip != null) host.Emit(clip, Settings.GuardBreakVolume.Value / 100f * GuardBreakGain, 1f);
    }

    public static void PreloadRecording(Character who, string file)
    {
        if (who == null) return;
        HostOn(who).Clip(file);
    }

    public static void PlayRecording(Character who, string file, float volume)
    {
        if (who == null) return;
        ErSounds host = HostOn(who);
        AudioClip clip = host.Clip(file);
        if (clip != null) host.Emit(clip, volume, 1f);
    }

    private const string ParryFile = "842851583.ogg";

    public static void PlayParry(Character who)
    {
        if (who == null) return;
        ErSounds host = HostOn(who);
        AudioClip clip = host.Clip(ParryFile);
        if (clip != null) host.Emit(clip, Settings.ParryVolume.Value / 100f, 1f);
    }

    // A tree belongs to a clip only if every sound in it is played under that
    // clip's suffix and no other.
    private static bool Own(int tree, string clip)
    {
        // Out-of-range indices from the file are treated as not owned.
        if (tree < 0 || tree >= _trees.Length) return false;
        // The last three characters of the clip name are matched against Families.
        string suffix = clip.Substring(clip.Length - 3);
        // Example: media 12 heard only under "700" passes for a clip ending in "700". If it is
        // also heard under another suffix, the whole tree is rejected.
        foreach (int sound in _trees[tree].All())
            if (!Families.TryGetValue(sound, out HashSet<string> animations) || animations.Count != 1
                || !animations.Contains(suffix))
                return false;
        return true;
    }

    private void Update()
    {
        // Walks backwards so that RemoveAt does not skip the entry that shifts into the freed
        // slot.
        for (int i = _due.Count - 1; i >= 0; i--)
            if (_due[i].At <= Time.time)
            {
                int tree = _due[i].Tree;
                _due.RemoveAt(i);
                // Pick is evaluated afresh, so random choices and ranges are re-rolled on each
                // firing.
                foreach (Recording sound in _trees[tree].Pick()) Play(sound);
            }
    }

    internal static void Reload()
    {
        _trees = null;
        _tried = false;
        Clips.Clear();
        Families.Clear();
        Loaded.Clear();
        Pending.Clear();
    }

    private void Play(Recording sound)
    {
        AudioClip clip = Clip(sound.Media + ".ogg");
        // Decibels become linear gain (−6 dB gives 10^−0.3 ≈ 0.5), which is then scaled by the
        // volume percentage. Cents become a pitch ratio (1200 gives 2.0, one octave up).
        if (clip != null) Emit(clip,
            Mathf.Pow(10f, Level(sound.Db, sound.DbFrom, sound.DbTo) / 20f) * Settings.GuardCounterVolume.Value / 100f,
            Mathf.Pow(2f, Level(sound.Cents, sound.CentsFrom, sound.CentsTo) / 1200f));
    }

    private void Emit(AudioClip clip, float volume, float pitch)
    {
        // The position is taken once at spawn, so the sound does not follow the character.
        GameObject voice = new("eldenheim-sound")
        {
            transform = { position = transform.position + Vector3.up * 1.2f }
        };
        AudioSource source = voice.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1f;
        // Linear falloff to forty metres.
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;
        source.maxDistance = 40f;
        source.bypassReverbZones = true;
        source.reverbZoneMix = 0f;
        source.outputAudioMixerGroup = SfxGroup();
        // Gain above 1 from positive decibels is clamped here.
        source.volume = Mathf.Clamp01(volume);
        source.pitch = pitch;
        source.Play();
        // Lifetime is the played length: a 2 s clip at pitch 2 lives 1.2 s. The 0.05 floor keeps a
        // zero pitch from dividing by zero.
        Destroy(voice, clip.length / Mathf.Max(0.05f, source.pitch) + 0.2f);
    }

    private static AudioMixerGroup SfxGroup()
    {
        // Lookup is retried on every call until a group is found, then cached.
        if (_sfx == null && AudioMan.instance != null && AudioMan.instance.m_masterMixer != null)
        {
            AudioMixerGroup[] groups = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX");
            _sfx = groups.Length > 0 ? groups[0] : null;
        }
        return _sfx;
    }

    // A range adds a random amount on each play; equal bounds leave the value as it is.
    private static float Level(float value, float from, float to)
        => from != to ? (value + UnityEngine.Random.Range(from, to)) : value;

    private AudioClip Clip(string file)
    {
        // Returns null on the first request. The clip becomes available only after Fetch completes
        // on a later frame.
        if (Loaded.TryGetValue(file, out AudioClip clip)) return clip;
        string path = Path.Combine(Plugin.Dir, "sounds", file);
        // Falls back to the file beside the DLL.
        if (!File.Exists(path)) path = Path.Combine(Plugin.Dir, file);
        // Pending.Add returns false when a fetch already started, so each file is fetched at most
        // once.
        if (File.Exists(path) && Pending.Add(file)) StartCoroutine(Fetch(file, path));
        return null;
    }

    private static IEnumerator Fetch(string file, string path)
    {
        using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.VORBIS);
        yield return request.SendWebRequest();
        if (request.result == UnityWebRequest.Result.Success)
        {
            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            // A failed or empty result leaves the file in Pending, so later requests keep
            // returning null.
            if (clip != null) Loaded[file] = clip;
        }
        else Plugin.Report($"sound: could not read {path}: {request.error}");
    }

    // A tree of recordings: a Choice plays one child at random, or all of them in order.
    private sealed class Recording
    {
        public int Media;
        public float Db, DbFrom, DbTo, Cents, CentsFrom, CentsTo;
    }

    private abstract class Tree
    {
        public abstract IEnumerable<Recording> Pick();
        public abstract IEnumerable<int> All();
    }

    private sealed class Leaf : Tree
    {
        public Recording Sound;
        public override IEnumerable<Recording> Pick() { yield return Sound; }
        public override IEnumerable<int> All() { yield return Sound.Media; }
    }

    private sealed class Choice : Tree
    {
        public Tree[] Children;
        public bool Random;

        public override IEnumerable<Recording> Pick()
        {
            if (Children.Length == 0) yield break;
            // A random node plays one child chosen uniformly. Otherwise every child plays, in file
            // order.
            IEnumerable<Tree> given = Random ? [Children[UnityEngine.Random.Range(0, Children.Length)]] : Children;
            foreach (Tree child in given)
                foreach (Recording sound in child.Pick()) yield return sound;
        }

        public override IEnumerable<int> All()
        {
            foreach (Tree child in Children)
                foreach (int sound in child.All()) yield return sound;
        }
    }

    private static bool Load()
    {
        // The result of a successful load is reused until Reload.
        if (_trees != null) return true;
        if (_tried) return false;
        _tried = true;
        string file = Path.Combine(Plugin.Dir, "player_sounds.bin");
        if (!File.Exists(file))
        {
            Plugin.Report("sound: no player_sounds.bin (see README); the guard counter plays Valheim's swing only");
            return false;
        }
        try
        {
            using BinaryReader r = new(File.OpenRead(file), Encoding.UTF8);
            // The header is four characters and a version, which must be 2.
            if (new string(r.ReadChars(4)) != "ERSD" || r.ReadUInt32() != 2u) throw new InvalidDataException("not an ERSD v2 file");
            // Trees come first, each read recursively. Then a clip count follows, and for each
            // clip a byte-length UTF-8 name and a 16-bit cue count.
            Tree[] trees = new Tree[r.ReadUInt32()];
            for (int i = 0; i < trees.Length; i++) trees[i] = ReadTree(r);
            uint clips = r.ReadUInt32();
            for (int i = 0; i < clips; i++)
            {
                string name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte()));
                int count = r.ReadUInt16();
                List<(float, int)> list = new(count);
                // Offsets are stored in frames at 30 per second: 45 frames becomes 1.5 s.
                for (int j = 0; j < count; j++) list.Add((r.ReadSingle() / 30f, (int)r.ReadUInt32()));
                Clips[name] = list;
            }
            // _trees is set only after the whole file parses, so a read error leaves Load
            // returning false.
            _trees = trees;
            // Families records, for each media id, every clip suffix that can play it. Own relies
            // on this table.
            foreach (KeyValuePair<string, List<(float At, int Tree)>> clip in Clips)
            {
                string suffix = clip.Key.Substring(clip.Key.Length - 3);
                foreach ((float At, int tree) in clip.Value)
                    if (tree >= 0 && tree < _trees.Length)
                        foreach (int sound in _trees[tree].All())
                        {
                            if (!Families.TryGetValue(sound, out HashSet<string> animations)) Families[sound] = animations = [];
                            animations.Add(suffix);
                        }
            }
            return true;
        }
        catch (Exception e) { Plugin.Report($"sound: could not read {file}: {e.Message}"); return false; }
    }

    private static Tree ReadTree(BinaryReader r)
    {
        // Kind 0 is a leaf: a 32-bit media id followed by six floats for decibels and cents with
        // their ranges. Any other kind is a node with a 16-bit child count. Kind 1 is random, and
        // every other kind plays all its children.
        byte kind = r.ReadByte();
        if (kind == 0) return new Leaf { Sound = new Recording
        {
            Media = (int)r.ReadUInt32(),
            Db = r.ReadSingle(), DbFrom = r.ReadSingle(), DbTo = r.ReadSingle(),
            Cents = r.ReadSingle(), CentsFrom = r.ReadSingle(), CentsTo = r.ReadSingle()
        }};
        Tree[] children = new Tree[r.ReadUInt16()];
        for (int i = 0; i < children.Length; i++) children[i] = ReadTree(r);
        return new Choice { Children = children, Random = kind == 1 };
    }
}
