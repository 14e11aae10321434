// Stand-in for the game's own prefabs (global namespace): makes the vanilla prefabs the mod looks up by name from
// the data file VanillaPrefabs.txt (embedded in this assembly), once, when ZNetScene or ObjectDB is made, with the
// game's recipes, dungeon rooms and locations listed there. The prefabs sit under an inactive root, so they never
// wake themselves; their copies (Instantiate) do. The player's prefab gets the body the game's has: a skeleton of
// named bones and a renderer bound to it, no art. Every item has one blank icon.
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
    private static readonly List<Recipe> s_recipes = new List<Recipe>();
    private static readonly List<GameObject> s_rooms = new List<GameObject>();
    private static readonly List<(GameObject, Vector3)> s_locations = new List<(GameObject, Vector3)>();
    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();
    private static GameObject s_root;
    private static Sprite s_blankIcon;

    /// <summary>The item prefabs (ObjectDB's), made on first use.</summary>
    public static List<GameObject> Items { get { Create(); return s_items; } }
    /// <summary>The networked prefabs (ZNetScene's), items included.</summary>
    public static List<GameObject> NetPrefabs { get { Create(); return s_netPrefabs; } }
    /// <summary>The prefabs without a ZNetView (effects and sounds).</summary>
    public static List<GameObject> OtherPrefabs { get { Create(); return s_otherPrefabs; } }
    /// <summary>The recipes (ObjectDB's).</summary>
    public static List<Recipe> Recipes { get { Create(); return s_recipes; } }
    /// <summary>The dungeon rooms (DungeonDB's).</summary>
    public static List<GameObject> Rooms { get { Create(); return s_rooms; } }
    /// <summary>The locations (ZoneSystem's), each with the spot where the flat world places it.</summary>
    public static List<(GameObject prefab, Vector3 at)> Locations { get { Create(); return s_locations; } }

    private static void Create()
    {
        if (s_root != null) return;
        s_root = new GameObject("VanillaPrefabs");
        s_root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_root);
        s_blankIcon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        using Stream stream = typeof(VanillaPrefabs).Assembly.GetManifestResourceStream("VanillaPrefabs.txt");
        using (var reader = new StreamReader(stream))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                Make(parts[0], parts[1], parts[2], parts[3..]);
            }
        }
    }

    private static void Make(string name, string kind, string components, string[] fields)
    {
        if (kind == "recipe")
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            foreach (string field in fields) Set(null, recipe, field.Substring(0, field.IndexOf('=')), field.Substring(field.IndexOf('=') + 1));
            s_recipes.Add(recipe);
            return;
        }
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        if (kind == "item" || kind == "net") go.AddComponent<ZNetView>();
        ItemDrop item = kind == "item" ? go.AddComponent<ItemDrop>() : null;
        if (kind == "room") go.AddComponent<Room>();
        if (kind == "location") go.AddComponent<Location>();
        if (components != "-")
            foreach (string c in components.Split(',')) go.AddComponent(GameType(c));
        Vector3 at = Vector3.zero;
        foreach (string field in fields)
        {
            if (field == "-") continue;
            int eq = field.IndexOf('=');
            string path = field.Substring(0, eq), value = field.Substring(eq + 1);
            if (path == "children") { foreach (string part in value.Split(';')) Place(go, part); continue; }
            if (path == "at") { at = (Vector3)Parse(go, typeof(Vector3), value); continue; }
            // child/Type.field: a field of a component of the child with that name.
            Transform holder = go.transform;
            int slash = path.IndexOf('/');
            if (slash > 0)
            {
                holder = Utils.FindChild(go.transform, path.Substring(0, slash)) ?? throw new InvalidDataException("VanillaPrefabs.txt: no child " + path);
                path = path.Substring(slash + 1);
            }
            int dot = path.IndexOf('.');
            Type owner = dot > 0 ? FindType(path.Substring(0, dot)) : null;
            if (owner != null && typeof(Component).IsAssignableFrom(owner))
                Set(go, holder.gameObject.GetComponent(owner), path.Substring(dot + 1), value);
            else
                Set(go, item.m_itemData.m_shared, path, value);
        }
        if (go.GetComponent<Player>() != null) PlayerBody(go);
        if (item != null)
        {
            item.m_itemData.m_dropPrefab = go;
            item.m_itemData.m_shared.m_icons = new[] { s_blankIcon };
            s_items.Add(go);
        }
        s_byName[name] = go;
        if (kind == "room") s_rooms.Add(go);
        else if (kind == "location") s_locations.Add((go, at));
        else if (kind != "part") (kind == "fx" ? s_otherPrefabs : s_netPrefabs).Add(go);
    }

    private static Type GameType(string name) => FindType(name) ?? throw new InvalidDataException("VanillaPrefabs.txt: no type " + name);

    private static Type FindType(string name) => typeof(VanillaPrefabs).Assembly.GetType(name) ?? typeof(GameObject).Assembly.GetType("UnityEngine." + name);

    /// <summary>A prefab listed above, by its name.</summary>
    private static GameObject Prefab(string name)
        => s_byName.TryGetValue(name, out GameObject prefab) ? prefab : throw new InvalidDataException("VanillaPrefabs.txt: no prefab " + name + " above");

    /// <summary>A copy of a prefab listed above inside this one, at a local position: prefab@x,y,z.</summary>
    private static GameObject Place(GameObject go, string value)
    {
        string[] parts = value.Split('@');
        GameObject copy = UnityEngine.Object.Instantiate(Prefab(parts[0]), go.transform);
        copy.name = parts[0];
        copy.transform.localPosition = (Vector3)Parse(go, typeof(Vector3), parts[1]);
        return copy;
    }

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

    /// <summary>Sets a field or property (or a field one level down, in a struct or object) from its text.</summary>
    private static void Set(GameObject go, object target, string path, string value)
    {
        int dot = path.IndexOf('.');
        string name = dot > 0 ? path.Substring(0, dot) : path;
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        FieldInfo field = target.GetType().GetField(name, flags);
        PropertyInfo property = field == null ? target.GetType().GetProperty(name, flags) : null;
        if (field == null && property == null) throw new InvalidDataException("VanillaPrefabs.txt: no field " + path + " in " + target.GetType().Name);
        if (dot > 0)
        {
            object inner = field.GetValue(target) ?? Activator.CreateInstance(field.FieldType);
            Set(go, inner, path.Substring(dot + 1), value);
            field.SetValue(target, inner);
            return;
        }
        object v = Parse(go, field?.FieldType ?? property.PropertyType, value);
        if (field != null) field.SetValue(target, v);
        else property.SetValue(target, v);
    }

    /// <summary>
    /// A value from its text. A component is one of a child of this prefab or of a prefab listed above (named), or one
    /// of a copy placed inside this prefab (prefab@x,y,z); a prefab is
    /// named, a vector is x,y,z. Lists are split at commas (at semicolons when they place copies); an entry of a list
    /// of records (a requirement, a conversion, an effect) gives the record's fields in order, split at colons
    /// (item:amount).
    /// </summary>
    private static object Parse(GameObject go, Type type, string value)
    {
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        if (type == typeof(GameObject)) return Prefab(value);
        if (type == typeof(Vector3))
        {
            float[] xyz = value.Split(',').Select(f => float.Parse(f, invariant)).ToArray();
            return new Vector3(xyz[0], xyz[1], xyz[2]);
        }
        bool list = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        if (type.IsArray || list)
        {
            Type element = list ? type.GetGenericArguments()[0] : type.GetElementType();
            object[] items = value.Split(value.Contains('@') ? ';' : ',').Select(v => Parse(go, element, v)).ToArray();
            var values = Array.CreateInstance(element, items.Length);
            Array.Copy(items, values, items.Length);
            return list ? Activator.CreateInstance(type, values) : values;
        }
        if (typeof(Component).IsAssignableFrom(type))
        {
            if (value.Contains('@')) return Place(go, value).GetComponent(type);
            Transform child = go != null ? Utils.FindChild(go.transform, value) : null;
            if (child != null) return child.gameObject.GetComponent(type);
            return Prefab(value).GetComponent(type);
        }
        if (type.IsEnum) return Enum.Parse(type, value);
        if (type.IsClass && type != typeof(string))
        {
            object record = Activator.CreateInstance(type);
            string[] parts = value.Split(':');
            FieldInfo[] recordFields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < parts.Length; i++) recordFields[i].SetValue(record, Parse(go, recordFields[i].FieldType, parts[i]));
            return record;
        }
        return Convert.ChangeType(value, type, invariant);
    }
}
