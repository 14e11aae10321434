/*
 * Parses a Wwise SoundBank from bytes and turns a named event into a tree of the recordings it
 * plays. The constructor walks the chunk list, slicing HIRC objects into Nodes by id and embedded
 * media into Media by id, then Link decodes sound and container bodies for media, parent and
 * volume/pitch values and fills each parent's Children. EventTree hashes the event name with Fnv1,
 * follows its Play actions and builds a Tree through TreeOf. TreeOf resolves switch containers
 * from a group-to-state map and attaches mix values summed up the parent chain by MixOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxleVik.ErPort
{
    // A SoundBank: the media it bundles by id and its HIRC objects indexed
    // by id.
    public class ErWwise
    {
        /// <summary>
        /// HIRC object kinds. Link and TreeOf compare against them.
        /// </summary>
        const int SOUND = 2;
        const int ACTION = 3;
        const int RANSEQ = 5;
        const int SWITCH = 6;
        const int ACTOR_MIXER = 7;
        const int LAYER = 9;
        /// <summary>
        /// Action type compared by PlayTargets; actions with any other type are not collected.
        /// </summary>
        const int ACTION_PLAY = 1027;
        /// <summary>
        /// Property ids inside a base-parameter block; other ids are read past and ignored.
        /// </summary>
        const int PROP_VOLUME = 0;
        const int PROP_PITCH = 2;

        // the FNV-1 32-bit hash of the lowercased name
        public static uint Fnv1(string name)
        {
            // Offset basis and prime of 32-bit FNV-1, multiplying before the xor and relying on
            // uint multiplication wrapping; the name is lowercased before UTF-8 encoding, so case
            // never changes the hash.
            uint h = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(name.ToLowerInvariant()))
            {
                h *= 16777619;
                h ^= b;
            }
            return h;
        }

        /// <summary>
        /// One HIRC object, whose Body is its bytes after the id. Media, Stream, Parent and the mix
        /// fields are set only by Link, so Parent stays 0 for kinds Link doesn't decode.
        /// </summary>
        public class Node
        {
            public int Kind;
            public uint Id;
            public byte[] Body;
            public uint Parent;
            public readonly List<uint> Children = new List<uint>();
            public uint Media;
            public int Stream;
            public double Volume;
            public double Pitch;
            public double[] VolumeRange = new double[2];
            public double[] PitchRange = new double[2];
        }

        static uint U32(byte[] b, int at)
        {
            // Throws ArgumentException instead of reading out of range; Link catches it to skip a
            // malformed body.
            if (at < 0 || at + 4 > b.Length) throw new ArgumentException("struct.error");
            return BitConverter.ToUInt32(b, at);
        }

        static float F32(byte[] b, int at)
        {
            if (at < 0 || at + 4 > b.Length) throw new ArgumentException("struct.error");
            return BitConverter.ToSingle(b, at);
        }

        /// <summary>
        /// Clamps both ends into the array and keeps to at or after from, so it never throws: from
        /// 10 and to 5 on an 8-byte array give an empty slice.
        /// </summary>
        static byte[] Slice(byte[] d, long from, long to)
        {
            from = Math.Min(Math.Max(from, 0), d.Length);
            to = Math.Min(Math.Max(to, from), d.Length);
            byte[] r = new byte[to - from];
            Array.Copy(d, from, r, 0, r.Length);
            return r;
        }

        /// <summary>
        /// Embedded recordings by media id, filled from the DIDX index and the DATA chunk.
        /// </summary>
        public readonly Dictionary<uint, byte[]> Media = new Dictionary<uint, byte[]>();
        readonly Dictionary<uint, Node> objects = new Dictionary<uint, Node>();
        /// <summary>
        /// HIRC ids in first-seen order; a repeated id replaces the node but keeps its first
        /// position, so Link decodes and links in bank order.
        /// </summary>
        readonly List<uint> order = new List<uint>();

        public ErWwise(byte[] data)
        {
            int pos = 0;
            (int start, int len)? idx = null;
            int? dataStart = null;
            // Each chunk is a 4-byte ASCII tag and a 4-byte size; the loop stops once fewer than 8
            // bytes remain, and unknown tags are stepped over by their size.
            while (pos + 8 <= data.Length)
            {
                string tag = Encoding.ASCII.GetString(data, pos, 4);
                int size = (int)BitConverter.ToUInt32(data, pos + 4);
                int start = pos + 8;
                if (tag == "DIDX") idx = (start, size);
                else if (tag == "DATA") dataStart = start;
                else if (tag == "HIRC")
                {
                    uint count = BitConverter.ToUInt32(data, start);
                    int at = start + 4;
                    for (uint k = 0; k < count; k++)
                    {
                        int kind = data[at];
                        // The object size counts the 4-byte id, so the body runs from at + 9 to at
                        // + 5 + size and the next object starts at at + 5 + size.
                        int objectSize = (int)BitConverter.ToUInt32(data, at + 1);
                        uint oid = BitConverter.ToUInt32(data, at + 5);
                        if (!objects.ContainsKey(oid)) order.Add(oid);
                        objects[oid] = new Node
                        {
                            Kind = kind,
                            Id = oid,
                            Body = Slice(data, at + 9, at + 5 + objectSize),
                        };
                        at += 5 + objectSize;
                    }
                }
                pos = start + size;
            }
            // Media is resolved after the walk, so DIDX and DATA may come in either order; a bank
            // lacking either has no embedded media.
            if (idx.HasValue && dataStart.HasValue)
            {
                (int start, int len) = idx.Value;
                for (int k = 0; k < len / 12; k++)
                {
                    // Each 12-byte DIDX entry is a media id, an offset from the start of DATA and
                    // a size; an overlong range is clamped by Slice, and a repeated id keeps the
                    // last entry.
                    uint mid = BitConverter.ToUInt32(data, start + k * 12);
                    uint off = BitConverter.ToUInt32(data, start + k * 12 + 4);
                    uint sz = BitConverter.ToUInt32(data, start + k * 12 + 8);
                    Media[mid] = Slice(data, dataStart.Value + off, dataStart.Value + off + sz);
                }
            }
            Link();
        }

        // the parent id and the volume/pitch properties and ranges
        static void BaseParams(Node node, byte[] body, int at)
        {
            // Byte at + 1 counts effect entries; when it is nonzero, one more byte and 7 bytes per
            // effect are skipped after the two leading bytes.
            int effectCount = body[at + 1];
            at += 2 + (effectCount != 0 ? 1 + 7 * effectCount : 0);
            at++;
            // This value is discarded; the parent id is the 4 bytes after it.
            U32(body, at);
            // If a later read throws, Parent and any values already read stay set on the node.
            node.Parent = U32(body, at + 4);
            at += 9;
            int n = body[at];
            // A property list is a count byte, that many id bytes, then one 4-byte float per id;
            // have limits the loop to the id bytes present, while F32 still throws on a missing
            // float. With n = 2 and ids 0 and 2, volume is read at at + 3 and pitch at at + 7.
            int have = Math.Max(0, Math.Min(n, body.Length - (at + 1)));
            for (int k = 0; k < have; k++)
            {
                int prop = body[at + 1 + k];
                double dv = F32(body, at + 1 + n + 4 * k);
                if (prop == PROP_VOLUME) node.Volume = dv;
                else if (prop == PROP_PITCH) node.Pitch = dv;
            }
            // The range list has the same layout with two floats per id at 8-byte steps; a found
            // range replaces the node's array rather than adding to it.
            at += 1 + 5 * n;
            n = body[at];
            have = Math.Max(0, Math.Min(n, body.Length - (at + 1)));
            for (int k = 0; k < have; k++)
            {
                int prop = body[at + 1 + k];
                int i = at + 1 + n + 8 * k;
                if (i < 0 || i + 8 > body.Length) throw new ArgumentException("struct.error");
                double[] rng = { BitConverter.ToSingle(body, i), BitConverter.ToSingle(body, i + 4) };
                if (prop == PROP_VOLUME) node.VolumeRange = rng;
                else if (prop == PROP_PITCH) node.PitchRange = rng;
            }
        }

        /// <summary>
        /// First decodes every sound and container body in first-seen order, then attaches each
        /// node to its parent, so every Children list follows bank order whatever order parents
        /// appear in.
        /// </summary>
        void Link()
        {
            foreach (uint oid in order)
            {
                Node node = objects[oid];
                byte[] b = node.Body;
                try
                {
                    if (node.Kind == SOUND)
                    {
                        // A sound body holds a plugin id, a source-type byte and a media id, with
                        // its base parameters starting at offset 14.
                        if (b.Length < 14) throw new ArgumentException("struct.error");
                        uint pluginId = BitConverter.ToUInt32(b, 0);
                        int sourceType = b[4];
                        uint src = BitConverter.ToUInt32(b, 5);
                        int at = 14;
                        // When the plugin id's low four bits are 2, a size-prefixed block sits
                        // before the base parameters and is stepped over.
                        if ((pluginId & 0xf) == 0x2)
                        {
                            uint dcv = U32(b, at);
                            at += 4 + (int)dcv;
                        }
                        node.Media = src;
                        node.Stream = sourceType;
                        // Only low bits 1 keep the media id; any other sound gets Media 0, which
                        // TreeOf treats as unplayable and Streamed leaves out.
                        if ((pluginId & 0xf) != 0x1) node.Media = 0;
                        BaseParams(node, b, at);
                    }
                    else if (node.Kind == RANSEQ || node.Kind == SWITCH || node.Kind == LAYER || node.Kind == ACTOR_MIXER)
                    {
                        BaseParams(node, b, 0);
                    }
                }
                catch (ArgumentException) { /* a malformed body is skipped */ }
                catch (IndexOutOfRangeException) { /* the same, read past the end */ }
            }
            foreach (uint oid in order)
            {
                Node child = objects[oid];
                Node parent;
                // Nodes whose parent id names no object stay unattached.
                if (objects.TryGetValue(child.Parent, out parent)) parent.Children.Add(child.Id);
            }
        }

        // the targets of this event's Play actions
        List<uint> PlayTargets(Node ev)
        {
            // An event body is a count byte then that many 4-byte action ids; unknown ids and
            // non-action objects are skipped, and an action's type is its first 2 bytes with the
            // target id right after.
            int n = ev.Body[0];
            var targets = new List<uint>();
            for (int k = 0; k < n; k++)
            {
                Node a;
                if (!objects.TryGetValue(U32(ev.Body, 1 + 4 * k), out a)) continue;
                if (a.Kind != ACTION) continue;
                ushort action = BitConverter.ToUInt16(a.Body, 0);
                uint target = U32(a.Body, 2);
                if (action == ACTION_PLAY) targets.Add(target);
            }
            return targets;
        }

        /// <summary>
        /// Naive first-match byte search; returns the start index or -1.
        /// </summary>
        static int Find(byte[] hay, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= hay.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        // a switch container's links, resolved under `switches`, else its
        // first child
        List<uint> SwitchItems(Node node, Dictionary<uint, uint> switches)
        {
            byte[] b = node.Body;
            // The links are located by searching the body for the child count followed by the
            // child ids in ascending order; a body storing them otherwise doesn't match and falls
            // back to the first child.
            List<uint> children = node.Children.OrderBy(x => x).ToList();
            var pattern = new List<byte>(BitConverter.GetBytes((uint)children.Count));
            foreach (uint c in children) pattern.AddRange(BitConverter.GetBytes(c));
            int link = Find(b, pattern.ToArray());
            if (link < 9 || children.Count == 0) return children.Take(1).ToList();
            // The group id sits 9 bytes and the default state 5 bytes before the match. With 2
            // children the pattern is 12 bytes, so a match at 40 reads the group at 31, the
            // default at 35 and the path count at 52. A state given in switches for that group
            // overrides the default.
            uint gid = U32(b, link - 9);
            uint chosen = U32(b, link - 5);
            uint state;
            if (switches.TryGetValue(gid, out state)) chosen = state;
            int at = link + pattern.Count;
            uint count = U32(b, at);
            at += 4;
            var paths = new List<List<uint>>();
            // Each path is a state id, an id count and that many ids; the first path whose state
            // equals the chosen one is returned at once.
            for (uint k = 0; k < count; k++)
            {
                uint which = U32(b, at);
                uint len = U32(b, at + 4);
                var path = new List<uint>();
                for (int j = 0; j < (long)len; j++) path.Add(U32(b, at + 8 + 4 * j));
                at += 8 + 4 * (int)len;
                if (which == chosen) return path;
                paths.Add(path);
            }
            // no path for that state: the first path
            return paths.Count > 0 ? paths[0] : children.Take(1).ToList();
        }

        public class Mix
        {
            public double Volume;
            public double Pitch;
            public double[] VolumeRange = new double[2];
            public double[] PitchRange = new double[2];
        }

        // a node's properties summed with those of its parents
        Mix MixOf(uint oid)
        {
            var duties = new Mix();
            var seen = new HashSet<uint>();
            Node n;
            // Stops at an unknown id or a repeated one, so a parent loop ends; a sound at volume
            // -3 under a parent at -2 gives -5.
            while (objects.TryGetValue(oid, out n) && seen.Add(oid))
            {
                duties.Volume += n.Volume;
                duties.Pitch += n.Pitch;
                duties.VolumeRange = new[] { duties.VolumeRange[0] + n.VolumeRange[0],
                                             duties.VolumeRange[1] + n.VolumeRange[1] };
                duties.PitchRange = new[] { duties.PitchRange[0] + n.PitchRange[0],
                                            duties.PitchRange[1] + n.PitchRange[1] };
                oid = n.Parent;
            }
            return duties;
        }

        /// <summary>
        /// A leaf has Kind "media" with its media id and mix; other trees hold Items, "random" from
        /// a random/sequence container and "all" otherwise. MediaIds flattens the leaves in item
        /// order.
        /// </summary>
        public class Tree
        {
            public string Kind;
            public uint Media;
            public Mix Mix;
            public List<Tree> Items;
            public IEnumerable<uint> MediaIds() =>
                Kind == "media" ? new[] { Media } : Items.SelectMany(t => t.MediaIds());
        }

        /// <summary>The recordings this bank's sounds play that it doesn't carry: they are loose
        /// .wem files beside it.</summary>
        public IEnumerable<uint> Streamed =>
            objects.Values.Where(n => n.Kind == SOUND && n.Media != 0 && !Media.ContainsKey(n.Media)).Select(n => n.Media).Distinct();

        /// <summary>
        /// Looks the event up by the Fnv1 hash of its name and returns null when it is absent or
        /// none of its Play targets yields a tree; one tree is returned as is, several are wrapped
        /// as "all".
        /// </summary>
        public Tree EventTree(string name, Dictionary<uint, uint> switches)
        {
            Node ev;
            if (!objects.TryGetValue(Fnv1(name), out ev)) return null;
            var children = PlayTargets(ev)
                .Select(t => TreeOf(t, switches))
                .Where(t => t != null)
                .ToList();
            if (children.Count == 0) return null;
            if (children.Count == 1) return children[0];
            return new Tree { Kind = "all", Items = children };
        }

        Tree TreeOf(uint oid, Dictionary<uint, uint> switches, int depth = 0)
        {
            Node n;
            // Recursion stops past depth 16, which also ends any loop in child links.
            if (!objects.TryGetValue(oid, out n) || depth > 16) return null;
            if (n.Kind == SOUND)
            {
                // Sounds with Media 0, and kinds other than sounds and the four container kinds,
                // give null; a container whose children all give null vanishes as well.
                if (n.Media == 0) return null;
                return new Tree { Kind = "media", Media = n.Media, Mix = MixOf(oid) };
            }
            List<uint> items;
            string gather;
            if (n.Kind == RANSEQ) { items = n.Children; gather = "random"; }
            else if (n.Kind == SWITCH) { items = SwitchItems(n, switches); gather = "all"; }
            else if (n.Kind == LAYER || n.Kind == ACTOR_MIXER) { items = n.Children; gather = "all"; }
            else return null;
            var children = items.Select(c => TreeOf(c, switches, depth + 1))
                                .Where(t => t != null).ToList();
            if (children.Count == 0) return null;
            // A single playable child replaces its container, so a random container with one
            // playable item is not marked random.
            if (children.Count == 1) return children[0];
            return new Tree { Kind = gather, Items = children };
        }
    }
}
