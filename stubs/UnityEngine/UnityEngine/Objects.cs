// Stand-in for the Unity engine (namespace UnityEngine): the object model.
// Object, GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject behave as in Unity for the mod's
// code: components live on GameObjects, AddComponent runs Awake and OnEnable at once (when the object is active),
// SetActive and enabled run OnEnable/OnDisable, Destroy takes effect at the end of the frame and a destroyed
// object compares equal to null. The frame loop that runs Start, Update and the rest is in Loop.cs (HostLoop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Only HideAndDontSave is defined in this stub, unlike Unity, whose HideFlags also has None,
    /// HideInHierarchy, DontSave and the other flags, so code that names those will not build
    /// against it.
    /// </summary>
    public enum HideFlags { HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    /// <summary>
    /// Cylinder is not defined in this stub, unlike Unity, where it is 2 and gets a
    /// CapsuleCollider. Here a value of 2 falls to the default case of CreatePrimitive and gets a
    /// BoxCollider.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cube = 3, Plane = 4, Quad = 5 }

    /// <summary>The base of everything Unity owns: a name, an instance id, and a life that Destroy ends.</summary>
    public partial class Object
    {
        private static int s_NextId;
        [NonSerialized] private readonly int m_InstanceID = Interlocked.Increment(ref s_NextId);
        [NonSerialized] internal bool m_Destroyed;
        private string m_Name = "";
        private HideFlags m_HideFlags;

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get => m_HideFlags; set => m_HideFlags = value; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>True while the object exists: not null and not destroyed.</summary>
        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

        /// <summary>A destroyed object equals null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return !la && !lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        /// <summary>Destroys the object at the end of the current frame (or t seconds later).</summary>
        public static void Destroy(Object obj, float t) { if (Alive(obj)) HostLoop.QueueDestroy(obj, t); }
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void DestroyImmediate(Object obj) => Lifecycle.DestroyNow(obj);
        /// <summary>There are no scene loads here, so every object already survives them.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => Find(typeof(T), false).OfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Find(typeof(T), false).OfType<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sorted(Find(typeof(T), false).OfType<T>(), sortMode);

        private static T[] Sorted<T>(IEnumerable<T> found, FindObjectsSortMode mode) where T : Object
            => mode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.GetInstanceID()).ToArray() : found.ToArray();

        /// <summary>The live objects of a type: GameObjects, components on them, and ScriptableObjects.</summary>
        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(Object))
                foreach (ScriptableObject so in ScriptableObject.Live())
                    if (type.IsInstanceOfType(so)) yield return so;
            bool wantGo = type.IsAssignableFrom(typeof(GameObject));
            bool wantComp = typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object);
            if (!wantGo && !wantComp) yield break;
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (!Alive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (wantGo) yield return go;
                if (wantComp)
                    foreach (Component c in go.m_Components.ToArray())
                        if (Alive(c) && type.IsInstanceOfType(c)) yield return c;
            }
        }
    }

    /// <summary>A thing in the world: a transform, components, a name, a layer, a tag and an active flag.</summary>
    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject, in creation order.</summary>
        internal static readonly List<GameObject> s_All = new List<GameObject>();

        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        private int m_Layer;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            s_All.Add(this);
            if (withTransform) Attach(new Transform());
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            if (c is Transform t)
            {
                if (m_Transform != null)
                {
                    // A RectTransform takes the place of the plain Transform, keeping its place in the hierarchy.
                    Transform old = m_Transform;
                    t.CopyPlacement(old);
                    m_Components[m_Components.IndexOf(old)] = t;
                    old.m_Destroyed = true;
                    m_Transform = t;
                    return;
                }
                m_Transform = t;
                m_Components.Insert(0, t);
                return;
            }
            m_Components.Add(c);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is stored as the layer in this stub. Unity accepts only 0 to 31 and logs an
        /// error for anything else.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any string is taken as a tag in this stub. Unity throws a UnityException when the tag is
        /// not defined in the project, and here null becomes "Untagged".
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool CompareTag(string t) => m_Tag == t;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        /// <summary>Activates or deactivates the object; OnEnable/OnDisable (and a first Awake) run for what changes.</summary>
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            m_ActiveSelf = value;
            Lifecycle.SyncTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            // An object has one Transform; only a RectTransform may take the place of a plain one.
            if (typeof(Transform).IsAssignableFrom(componentType) && (componentType == typeof(Transform) || m_Transform.GetType() == componentType))
                return m_Transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            Lifecycle.Added(c);
            // A TextMesh brings the MeshRenderer that draws it.
            if (c is TextMesh && GetComponent(typeof(MeshRenderer)) == null) AddComponent(typeof(MeshRenderer));
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (Alive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Mine(typeof(T)).Cast<T>().ToArray();
        private IEnumerable<Component> Mine(Type type) => m_Components.Where(c => Alive(c) && type.IsInstanceOfType(c)).ToArray();

        /// <summary>This object and its descendants, depth first.</summary>
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in m_Transform.m_Children.ToArray())
                foreach (GameObject g in child.m_GameObject.Tree(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (GameObject g in Tree(includeInactive)) { Component c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.Mine(typeof(T))).Cast<T>().ToArray();

        /// <summary>This object and its ancestors, nearest first.</summary>
        internal IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            foreach (GameObject g in Ancestors(includeInactive)) { Component c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive) => Ancestors(includeInactive).SelectMany(g => g.Mine(typeof(T))).Cast<T>().ToArray();

        /// <summary>An active object by name, or by a path from a root ("a/b").</summary>
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                string trimmed = name.TrimStart('/');
                string first = trimmed.Split('/')[0];
                foreach (GameObject g in s_All.ToArray())
                {
                    if (!Alive(g) || g.m_Transform.m_Parent != null || g.name != first) continue;
                    Transform t = trimmed.Length == first.Length ? g.m_Transform : g.m_Transform.Find(trimmed.Substring(first.Length + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (GameObject g in s_All.ToArray()) if (Alive(g) && g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        /// <summary>An object with a mesh, a renderer and a collider for the shape (all plain holders).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh here has only a name and no vertices, unlike Unity, which gives each
            // primitive its built-in shape mesh.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    /// <summary>A part of a GameObject.</summary>
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public override string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }
        public bool CompareTag(string t) => m_GameObject != null && m_GameObject.CompareTag(t);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        private bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour b) Lifecycle.Sync(b);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && Alive(this) && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    /// <summary>
    /// The base of every script. The frame loop calls its Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate,
    /// OnGUI, OnDisable and OnDestroy by name, public or not; it runs its coroutines and Invokes.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken, m_OnEnableCalled, m_Started, m_StartQueued;
        [NonSerialized] internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!Alive(this) || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return HostLoop.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in m_Coroutines.ToArray()) if (c.m_Root == routine) c.Stop(); }
        public void StopAllCoroutines() { foreach (Coroutine c in m_Coroutines.ToArray()) c.Stop(); }

        /// <summary>Calls the named method after time seconds (while the object is active).</summary>
        public void Invoke(string methodName, float time) => HostLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => HostLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => HostLoop.CancelInvokes(this, null);
        public void CancelInvoke(string methodName) => HostLoop.CancelInvokes(this, methodName);
    }

    /// <summary>A data object outside the scene. CreateInstance runs its Awake and OnEnable.</summary>
    public class ScriptableObject : Object
    {
        private static readonly List<WeakReference<ScriptableObject>> s_Live = new List<WeakReference<ScriptableObject>>();

        public ScriptableObject()
        {
            lock (s_Live)
            {
                if (s_Live.Count > 256 && s_Live.Count % 256 == 0) s_Live.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_Destroyed);
                s_Live.Add(new WeakReference<ScriptableObject>(this));
            }
        }

        internal static List<ScriptableObject> Live()
        {
            var list = new List<ScriptableObject>();
            lock (s_Live) foreach (var w in s_Live) if (w.TryGetTarget(out var o) && !o.m_Destroyed) list.Add(o);
            return list;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Created(so);
            return so;
        }
    }

    /// <summary>
    /// Position, rotation and scale of a GameObject, in a real hierarchy: world values are worked out through the
    /// parents (scale is combined per axis, leaving out the shear a rotated non-uniform parent would add).
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        /// <summary>Takes over another transform's values and its place in the hierarchy (used when a RectTransform replaces it).</summary>
        internal void CopyPlacement(Transform old)
        {
            m_LocalPosition = old.m_LocalPosition; m_LocalRotation = old.m_LocalRotation; m_LocalScale = old.m_LocalScale;
            m_Parent = old.m_Parent;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
            foreach (Transform c in old.m_Children) { c.m_Parent = this; m_Children.Add(c); }
            old.m_Children.Clear();
            old.m_Parent = null;
        }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent)) return;
            if (SetParentQuiet(p, worldPositionStays) && m_GameObject != null) Lifecycle.SyncTree(m_GameObject);
        }

        /// <summary>Re-parents without running OnEnable/OnDisable (the caller does that).</summary>
        internal bool SetParentQuiet(Transform p, bool worldPositionStays)
        {
            for (Transform t = p; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, this)) { Debug.LogError("A transform can't be parented under itself."); return false; }
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                m_LocalScale = p == null ? ws : Div(ws, p.lossyScale);
            }
            return true;
        }

        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }
        public int GetSiblingIndex() => m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            var list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        /// <summary>True for the transform itself and for any of its descendants.</summary>
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        /// <summary>A descendant by name or by a path of names ("a/b/c"), inactive ones included.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
        public bool hasChanged { get; set; }

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        private static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent == null ? v : m_Parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = m_Parent == null ? p : m_Parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(m_LocalRotation) * (v - m_LocalPosition), m_LocalScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 r = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
            return m_Parent == null ? r : m_Parent.TransformVector(r);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 r = m_Parent == null ? v : m_Parent.InverseTransformVector(v);
            return Div(Quaternion.Inverse(m_LocalRotation) * r, m_LocalScale);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    /// <summary>What Unity throws when a destroyed object is used.</summary>
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    /// <summary>Marks a private field as serialised: Instantiate copies it.</summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
