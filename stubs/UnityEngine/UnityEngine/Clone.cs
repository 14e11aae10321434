// Stand-in for the Unity engine (namespace UnityEngine): Object.Instantiate.
// A GameObject is cloned with its whole hierarchy and every component. Field values are copied as Unity's
// serialisation would: public or [SerializeField] fields of serialisable types (primitives, strings, enums, Unity's
// value types, references to Unity objects, arrays and List<T> of these, and [Serializable] classes and structs, which
// are deep-copied); a reference to an object inside the copied hierarchy points at its copy. The engine's own state
// (the fields of this stand-in's classes) is copied whole. What is not copied keeps the value the constructor gave.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, true, position, rotation);
    }

    internal static class Cloner
    {
        private static readonly Assembly Engine = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject source = original is Component comp ? comp.gameObject : original as GameObject;
            if (source == null)
            {
                // An asset (material, mesh, ScriptableObject...): a copy of its fields.
                Object copy = (Object)New(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) Lifecycle.Created(so);
                return copy;
            }

            var pairs = new List<(Component from, Component to)>();
            GameObject root = Shell(source, null, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            root.name = source.name + "(Clone)";

            Transform t = root.transform;
            if (parent != null) t.SetParentQuiet(parent, false);
            if (position != null) { t.position = position.Value; t.rotation = rotation.Value; }
            else if (parent != null && worldPositionStays)
            {
                t.position = source.transform.position;
                t.rotation = source.transform.rotation;
            }

            foreach (var (_, to) in pairs) if (to is MonoBehaviour b) HostLoop.s_Behaviours.Add(b);
            Lifecycle.SyncTree(root);
            return original is Component ? (Object)map[original] : root;
        }

        /// <summary>The new objects and components of the hierarchy, with links but no field values yet.</summary>
        private static GameObject Shell(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, false) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = go;
            foreach (Component c in src.m_Components.ToArray())
            {
                if (!Object.Alive(c)) continue;
                var copy = (Component)New(c.GetType());
                go.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            if (parent != null) { go.m_Transform.m_Parent = parent; parent.m_Children.Add(go.m_Transform); }
            foreach (Transform child in src.m_Transform.m_Children.ToArray())
                Shell(child.gameObject, go.m_Transform, map, pairs);
            return go;
        }

        private static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        /// <summary>The fields a copy takes over, from the type up through its bases.</summary>
        private static FieldInfo[] Fields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var list = new List<FieldInfo>();
                for (Type k = type; k != null && k != typeof(object); k = k.BaseType)
                    foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
#pragma warning disable SYSLIB0050 // [NonSerialized] is what Unity's serialisation reads too
                        if (f.IsNotSerialized) continue;
#pragma warning restore SYSLIB0050
                        if (f.DeclaringType.Assembly == Engine) { list.Add(f); continue; }
                        bool visible = f.IsPublic || f.IsDefined(typeof(SerializeField), false);
                        if (visible && !f.IsInitOnly && Serialisable(f.FieldType)) list.Add(f);
                    }
                return s_Fields[type] = list.ToArray();
            }
        }

        /// <summary>Whether Unity's serialisation keeps a field of this type.</summary>
        private static bool Serialisable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t) || t.Assembly == Engine) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t == typeof(object) || t.IsPointer) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serialisable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialisable(t.GetGenericArguments()[0]);
            if (t.Assembly == typeof(object).Assembly) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static readonly Dictionary<Type, bool> s_HasRefs = new Dictionary<Type, bool>();
        /// <summary>Whether a struct holds references (if not, a copy of its bits is a full copy).</summary>
        private static bool HasReferences(Type t)
        {
            lock (s_HasRefs)
            {
                if (!s_HasRefs.TryGetValue(t, out bool r))
                    s_HasRefs[t] = r = (bool)typeof(RuntimeHelpers).GetMethod(nameof(RuntimeHelpers.IsReferenceOrContainsReferences)).MakeGenericMethod(t).Invoke(null, null);
                return r;
            }
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
                f.SetValue(to, Copy(f.GetValue(from), map));
        }

        private static object Copy(object v, Dictionary<object, object> map)
        {
            // A null field of a [Serializable] class stays null in the copy. Unity's serialisation
            // gives such a field a new default instance.
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (v is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            if (v is Delegate || v is Type || v is MemberInfo) return v;
            if (t.IsValueType)
            {
                if (!(t.Assembly == Engine || t.IsDefined(typeof(SerializableAttribute), false)) || t.IsPrimitive) return v;
                FieldInfo[] fs = Fields(t);
                if (fs.Length == 0) return v;
                object boxed = RuntimeHelpers.GetUninitializedObject(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(boxed, f.GetValue(v));
                foreach (FieldInfo f in fs) f.SetValue(boxed, Copy(f.GetValue(v), map));
                return boxed;
            }
            if (map.TryGetValue(v, out object seen)) return seen;
            if (v is Array a)
            {
                Type e = t.GetElementType();
                if (e.IsPrimitive || e.IsEnum || e == typeof(string) || (e.IsValueType && !HasReferences(e))) return a.Clone();
                Array arr = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = arr;
                for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), map), i);
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                map[v] = list;
                foreach (object e in (IList)v) list.Add(Copy(e, map));
                return list;
            }
            if (t.Assembly == Engine || (t.Assembly != typeof(object).Assembly && t.IsDefined(typeof(SerializableAttribute), false)))
            {
                object copy = New(t);
                // Registering the copy makes fields that share one instance share one copy.
                // Unity's serialisation gives each field of a [Serializable] class its own copy.
                map[v] = copy;
                CopyFields(v, copy, map);
                return copy;
            }
            return v;
        }
    }
}
