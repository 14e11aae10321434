// Stand-in for the game's own prefabs (global namespace): makes the vanilla prefabs the mod looks up by name from
// the data file VanillaPrefabs.txt (embedded in this assembly), once, when ZNetScene or ObjectDB is made. The
// prefabs sit under an inactive root, so they never wake themselves; their copies (Instantiate) do. The player's
// prefab gets the body the game's has: a skeleton of named bones and a renderer bound to it, no art.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class VanillaPrefabs
{
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<GameObject> s_netPrefabs = new List<GameObject>();
    private static readonly List<GameObject> s_otherPrefabs = new List<GameObject>();
    private static GameObject s_root;

    /// <summary>The item prefabs (ObjectDB's), made on first use.</summary>
    public static List<GameObject> Items { get { Create(); return s_items; } }
    /// <summary>The networked prefabs (ZNetScene's), items included.</summary>
    public static List<GameObject> NetPrefabs { get { Create(); return s_netPrefabs; } }
    /// <summary>The prefabs without a ZNetView (effects and sounds).</summary>
    public static List<GameObject> OtherPrefabs { get { Create(); return s_otherPrefabs; } }

    private static void Create()
    {
        if (s_root != null) return;
        s_root = new GameObject("VanillaPrefabs");
        s_root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_root);
        using Stream stream = typeof(VanillaPrefabs).Assembly.GetManifestResourceStream("VanillaPrefabs.txt");
        using var reader = new StreamReader(stream);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            Make(parts[0], parts[1], parts[2], parts[3..]);
        }
    }

    private static void Make(string name, string kind, string components, string[] fields)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        if (kind == "item" || kind == "net") go.AddComponent<ZNetView>();
        ItemDrop item = kind == "item" ? go.AddComponent<ItemDrop>() : null;
        if (components != "-")
            foreach (string c in components.Split(',')) go.AddComponent(GameType(c));
        foreach (string field in fields)
        {
            if (field == "-") continue;
            int eq = field.IndexOf('=');
            string path = field.Substring(0, eq), value = field.Substring(eq + 1);
            int dot = path.IndexOf('.');
            Type owner = dot > 0 ? typeof(VanillaPrefabs).Assembly.GetType(path.Substring(0, dot)) : null;
            if (owner != null && typeof(Component).IsAssignableFrom(owner))
                Set(go, go.GetComponent(owner), path.Substring(dot + 1), value);
            else
                Set(go, item.m_itemData.m_shared, path, value);
        }
        if (go.GetComponent<Player>() != null) PlayerBody(go);
        if (item != null)
        {
            item.m_itemData.m_dropPrefab = go;
            s_items.Add(go);
        }
        (kind == "fx" ? s_otherPrefabs : s_netPrefabs).Add(go);
    }

    private static Type GameType(string name) => typeof(VanillaPrefabs).Assembly.GetType(name) ?? typeof(GameObject).Assembly.GetType("UnityEngine." + name)
        ?? throw new InvalidDataException("VanillaPrefabs.txt: no type " + name);

    /// <summary>
    /// The body the game's player prefab has, without art: on the character layer, a Visual with its Animator, a
    /// skeleton of the named bones (hips 1 m up, facing +z), the hands' attach points, and a body renderer bound to the
    /// bones as they stand.
    /// </summary>
    private static void PlayerBody(GameObject player)
    {
        player.layer = LayerMask.NameToLayer("character");
        var visual = new GameObject("Visual");
        visual.transform.SetParent(player.transform, false);
        visual.AddComponent<Animator>().avatar = new Avatar { isHuman = true };
        visual.AddComponent<CharacterAnimEvent>();
        var bones = new List<Transform>();
        Transform Bone(string name, Transform parent, float x, float y, float z)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, z);
            if (parent != visual.transform) bones.Add(t);
            return t;
        }
        Transform armature = Bone("Armature", visual.transform, 0f, 0f, 0f);
        Transform hips = Bone("Hips", armature, 0f, 1f, 0f);
        Transform spine2 = Bone("Spine2", Bone("Spine1", Bone("Spine", hips, 0f, 0.1f, 0f), 0f, 0.15f, 0f), 0f, 0.15f, 0f);
        Bone("Head", Bone("Neck", spine2, 0f, 0.2f, 0f), 0f, 0.1f, 0f);
        var vis = player.GetComponent<VisEquipment>();
        foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Transform hand = Bone(side + "Hand", Bone(side + "ForeArm", Bone(side + "Arm", Bone(side + "Shoulder", spine2, x * 0.05f, 0.15f, 0f), x * 0.12f, 0f, 0f), x * 0.28f, 0f, 0f), x * 0.25f, 0f, 0f);
            Bone(side + "HandMiddle1", hand, x * 0.08f, 0f, 0f);
            var attach = new GameObject(side + "Hand_Attach").transform;
            attach.SetParent(hand, false);
            if (side == "Left") vis.m_leftHand = attach; else vis.m_rightHand = attach;
            Bone(side + "ToeBase", Bone(side + "Foot", Bone(side + "Leg", Bone(side + "UpLeg", hips, x * 0.1f, -0.05f, 0f), 0f, -0.45f, 0f), 0f, -0.45f, 0f), 0f, -0.05f, 0.12f);
        }
        var body = new GameObject("body");
        body.transform.SetParent(visual.transform, false);
        var skin = body.AddComponent<SkinnedMeshRenderer>();
        skin.bones = bones.ToArray();
        skin.sharedMesh = new Mesh { bindposes = bones.Select(b => b.worldToLocalMatrix * body.transform.localToWorldMatrix).ToArray() };
        vis.m_bodyModel = skin;
        vis.m_isPlayer = true;
        typeof(Character).GetField("m_visual", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(player.GetComponent<Character>(), visual);
    }

    /// <summary>Sets a field (or a field one level down, in a struct or object) from its text.</summary>
    private static void Set(GameObject go, object target, string path, string value)
    {
        int dot = path.IndexOf('.');
        FieldInfo field = target.GetType().GetField(dot > 0 ? path.Substring(0, dot) : path, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            ?? throw new InvalidDataException("VanillaPrefabs.txt: no field " + path + " in " + target.GetType().Name);
        if (dot > 0)
        {
            object inner = field.GetValue(target) ?? Activator.CreateInstance(field.FieldType);
            Set(go, inner, path.Substring(dot + 1), value);
            field.SetValue(target, inner);
            return;
        }
        object v;
        if (typeof(Component).IsAssignableFrom(field.FieldType)) v = go.AddComponent(GameType(value));
        else if (field.FieldType == typeof(GameObject)) v = s_netPrefabs.Find(p => p.name == value) ?? throw new InvalidDataException("VanillaPrefabs.txt: no prefab " + value);
        else if (field.FieldType.IsEnum) v = Enum.Parse(field.FieldType, value);
        else if (field.FieldType == typeof(Piece.Requirement[]))      // item:amount,item:amount
            v = value.Split(',').Select(r => r.Split(':')).Select(r => new Piece.Requirement
                { m_resItem = s_items.Find(i => i.name == r[0]).GetComponent<ItemDrop>(), m_amount = int.Parse(r[1]) }).ToArray();
        else v = Convert.ChangeType(value, field.FieldType, System.Globalization.CultureInfo.InvariantCulture);
        field.SetValue(target, v);
    }
}
