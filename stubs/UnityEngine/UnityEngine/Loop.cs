// Stand-in for the Unity engine (namespace UnityEngine): the player loop, coroutines and Time.
// Unity calls a script's Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable and OnDestroy by
// name, public or private; here that is done by reflection, with the methods looked up once per type.
// HostLoop is the host's part of the engine: the host program and the tests drive frames and input through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Runs the script messages of the object model: Awake/OnEnable/OnDisable/OnDestroy as state changes.</summary>
    internal static class Lifecycle
    {
        /// <summary>A script type's message methods (null where the type has none).</summary>
        internal sealed class Script
        {
            internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy;
        }

        private static readonly Dictionary<Type, Script> s_Scripts = new Dictionary<Type, Script>();

        internal static Script Of(Type t)
        {
            lock (s_Scripts)
            {
                if (s_Scripts.TryGetValue(t, out Script s)) return s;
                s = new Script
                {
                    Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"), Update = Find(t, "Update"),
                    LateUpdate = Find(t, "LateUpdate"), FixedUpdate = Find(t, "FixedUpdate"), OnGUI = Find(t, "OnGUI"),
                    OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"),
                };
                s_Scripts[t] = s;
                return s;
            }
        }

        /// <summary>The nearest parameterless method of that name on the script's own classes (not Unity's base classes).</summary>
        private static MethodInfo Find(Type t, string name)
        {
            for (Type k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject) && k != typeof(object); k = k.BaseType)
            {
                MethodInfo m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>Calls a message; an exception is logged and the caller carries on, as in Unity.</summary>
        internal static object Call(object target, MethodInfo m, object[] args = null)
        {
            if (m == null) return null;
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        /// <summary>Calls a method found by name (with no parameter, or with one when a value is given).</summary>
        internal static object CallByName(object target, string name, object value)
        {
            for (Type k = target.GetType(); k != null && k != typeof(object); k = k.BaseType)
                foreach (MethodInfo m in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name) continue;
                    int n = m.GetParameters().Length;
                    if (n == 0) return Call(target, m);
                    if (n == 1) return Call(target, m, new[] { value });
                }
            Debug.LogError("Trying to call the method " + name + " on " + target + ", which has no such method.");
            return null;
        }

        /// <summary>A component has just been attached: a script joins the loop and wakes if its object is active.</summary>
        internal static void Added(Component c)
        {
            if (c is MonoBehaviour b) { HostLoop.s_Behaviours.Add(b); Sync(b); }
        }

        internal static void Created(ScriptableObject so)
        {
            Script s = Of(so.GetType());
            Call(so, s.Awake);
            if (!so.m_Destroyed) Call(so, s.OnEnable);
        }

        /// <summary>Brings a script's messages in line with its state: Awake once its object is active, then OnEnable or OnDisable.</summary>
        internal static void Sync(MonoBehaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject == null) return;
            Script s = Of(b.GetType());
            bool active = b.m_GameObject.activeInHierarchy;
            if (active && !b.m_Awoken)
            {
                b.m_Awoken = true;
                Call(b, s.Awake);
                if (b.m_Destroyed) return;
                active = b.m_GameObject.activeInHierarchy;
            }
            bool should = active && b.enabled;
            if (should && !b.m_OnEnableCalled)
            {
                b.m_OnEnableCalled = true;
                if (!b.m_Started && !b.m_StartQueued) { b.m_StartQueued = true; HostLoop.s_StartQueue.Add(b); }
                Call(b, s.OnEnable);
            }
            else if (!should && b.m_OnEnableCalled)
            {
                b.m_OnEnableCalled = false;
                Call(b, s.OnDisable);
            }
            // Deactivating the object (not disabling the script) ends its coroutines.
            if (!active) b.StopAllCoroutines();
        }

        /// <summary>Syncs every script in a hierarchy, after its active state may have changed.</summary>
        internal static void SyncTree(GameObject root)
        {
            foreach (GameObject g in root.Tree(true).ToList())
                foreach (Component c in g.m_Components.ToArray())
                    if (c is MonoBehaviour b) Sync(b);
        }

        /// <summary>Destroys an object now: OnDisable and OnDestroy run, and it and (for a GameObject) its hierarchy die.</summary>
        internal static void DestroyNow(Object o)
        {
            if (!Object.Alive(o)) return;
            switch (o)
            {
                case GameObject go:
                    List<GameObject> tree = go.Tree(true).ToList();
                    foreach (GameObject g in tree)
                        foreach (Component c in g.m_Components.ToArray())
                            if (c is MonoBehaviour b && b.m_OnEnableCalled) { b.m_OnEnableCalled = false; Call(b, Of(b.GetType()).OnDisable); }
                    foreach (GameObject g in tree)
                        foreach (Component c in g.m_Components.ToArray())
                            if (c is MonoBehaviour b) Ended(b);
                    Transform t = go.m_Transform;
                    t.m_Parent?.m_Children.Remove(t);
                    t.m_Parent = null;
                    foreach (GameObject g in tree)
                    {
                        foreach (Component c in g.m_Components) c.m_Destroyed = true;
                        g.m_Destroyed = true;
                    }
                    break;
                case Transform tr:
                    Debug.LogError("Can't destroy Transform component of '" + tr.name + "'. Destroy the game object instead.");
                    break;
                case Component comp:
                    if (comp is MonoBehaviour mb)
                    {
                        if (mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; Call(mb, Of(mb.GetType()).OnDisable); }
                        Ended(mb);
                    }
                    comp.m_GameObject?.m_Components.Remove(comp);
                    comp.m_Destroyed = true;
                    break;
                case ScriptableObject so:
                    Script s = Of(so.GetType());
                    Call(so, s.OnDisable);
                    Call(so, s.OnDestroy);
                    so.m_Destroyed = true;
                    break;
                default:
                    o.m_Destroyed = true;
                    break;
            }
        }

        private static void Ended(MonoBehaviour b)
        {
            if (b.m_Destroyed) return;
            if (b.m_Awoken) Call(b, Of(b.GetType()).OnDestroy);
            b.StopAllCoroutines();
            HostLoop.CancelInvokes(b, null);
        }
    }

    /// <summary>
    /// The host's part of the engine (not a Unity API): the host program and the tests run frames and set input here.
    /// <para>Frame(dt) runs one frame: Time advances by dt; new scripts get Start; FixedUpdate and the physics step
    /// run for each fixed step that fits; then Update, coroutines and Invokes, LateUpdate, OnGUI, end-of-frame
    /// coroutines, and the Destroy calls that are due. Press/SetKey/SetMouse/SetControl set the input that the next frame reads.</para>
    /// </summary>
    public static class HostLoop
    {
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> s_Destroys = new List<(Object, float)>();
        private static readonly List<Invocation> s_Invokes = new List<Invocation>();
        private static readonly HashSet<KeyCode> s_ReleaseAfterFrame = new HashSet<KeyCode>();
        private static readonly List<KeyCode> s_PendingPresses = new List<KeyCode>();

        private sealed class Invocation
        {
            internal MonoBehaviour owner;
            internal string method;
            internal float at, repeat;
        }

        /// <summary>Set when the mod calls Application.Quit; the host ends its loop.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Names a layer (the game's own layers; Unity's built-in ones are already named).</summary>
        public static void SetLayerName(int layer, string name) => LayerMask.Names[layer] = name;

        /// <summary>Runs one frame of dt seconds (scaled by Time.timeScale, as in Unity).</summary>
        public static void Frame(float dt)
        {
            Time.Advance(Math.Max(0f, dt));
            StartPresses();
            RunStarts();
            while (Time.fixedDeltaTime > 0f && Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-5f)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixed = true;
                try
                {
                    RunStarts();
                    foreach (MonoBehaviour b in Running()) Lifecycle.Call(b, Lifecycle.Of(b.GetType()).FixedUpdate);
                    Physics.Simulate(Time.fixedDeltaTime);
                    Resume(Phase.Fixed);
                }
                finally { Time.s_InFixed = false; }
            }
            RunStarts();
            foreach (MonoBehaviour b in Running()) Lifecycle.Call(b, Lifecycle.Of(b.GetType()).Update);
            Resume(Phase.Update);
            RunInvokes();
            RunStarts();
            MagicaCloth2.MagicaManager.beforeLateUpdateDelegate?.Invoke();
            foreach (MonoBehaviour b in Running()) Lifecycle.Call(b, Lifecycle.Of(b.GetType()).LateUpdate);
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour b in Running()) Lifecycle.Call(b, Lifecycle.Of(b.GetType()).OnGUI);
            Event.current = null;
            Resume(Phase.EndOfFrame);
            RunDestroys();
            EndInput();
            Compact();
        }

        /// <summary>Runs frames of step seconds until the given time has passed (the host's "wait").</summary>
        public static void Run(float seconds, float step = 1f / 50f)
        {
            for (float left = seconds; left > 1e-6f; left -= step) Frame(Math.Min(step, left));
        }

        /// <summary>
        /// Presses a key (or mouse button) for one frame: it goes down in the next frame that can show it going down
        /// (one where it was up before) and is released after that frame.
        /// </summary>
        public static void Press(KeyCode key) => s_PendingPresses.Add(key);

        private static void StartPresses()
        {
            var started = new HashSet<KeyCode>();
            foreach (KeyCode k in s_PendingPresses.ToArray())
            {
                if (started.Contains(k) || Input.s_Held.Contains(k) || Input.s_Prev.Contains(k)) continue;
                SetKey(k, true);
                s_ReleaseAfterFrame.Add(k);
                started.Add(k);
                s_PendingPresses.Remove(k);
            }
        }

        /// <summary>Holds or releases a key or mouse button, for both Input and the InputSystem devices.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down) Input.s_Held.Add(key); else Input.s_Held.Remove(key);
            InputSystem.Controls.ButtonControl c = InputSystem.Keyboard.ForKeyCode(key) ?? InputSystem.Mouse.ForKeyCode(key);
            if (c != null) c.m_Value = down ? 1f : 0f;
        }

        /// <summary>Sets the mouse for the next frame: its position, its motion, and the scroll.</summary>
        public static void SetMouse(Vector2 position, Vector2 delta, Vector2 scroll)
        {
            Input.mousePosition = position;
            Input.mouseScrollDelta = scroll;
            var m = InputSystem.Mouse.current;
            m.position.Set(position);
            m.delta.Set(delta);
            m.scroll.Set(scroll);
        }

        /// <summary>Plugs in a gamepad (it becomes Gamepad.current) and returns it.</summary>
        public static InputSystem.Gamepad ConnectGamepad() => InputSystem.Gamepad.Connect();

        /// <summary>Sets a button or axis by its input path, e.g. "&lt;Gamepad&gt;/buttonSouth" or "&lt;Keyboard&gt;/space"; false if there is no such control.</summary>
        public static bool SetControl(string path, float value)
        {
            if (!(InputSystem.InputSystem.FindControl(path) is InputSystem.Controls.AxisControl a)) return false;
            a.m_Value = value;
            return true;
        }

        private static void EndInput()
        {
            Input.s_Prev.Clear();
            Input.s_Prev.UnionWith(Input.s_Held);
            InputSystem.InputControl.EndFrame();
            foreach (KeyCode k in s_ReleaseAfterFrame) SetKey(k, false);
            s_ReleaseAfterFrame.Clear();
            Input.mouseScrollDelta = Vector2.zero;
            InputSystem.Mouse.current.delta.Set(Vector2.zero);
            InputSystem.Mouse.current.scroll.Set(Vector2.zero);
        }

        /// <summary>The scripts whose Update-like messages run now: started, enabled, on active objects; one switched off
        /// or destroyed by an earlier script of the pass is skipped when its turn comes.</summary>
        private static IEnumerable<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>(s_Behaviours.Count);
            foreach (MonoBehaviour b in s_Behaviours)
                if (b.m_Started && !b.m_Destroyed && b.m_OnEnableCalled) list.Add(b);
            return list.Where(b => b.m_OnEnableCalled && !b.m_Destroyed);
        }

        /// <summary>Start runs once, before a script's first Update, when it is enabled on an active object.</summary>
        private static void RunStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                MonoBehaviour[] batch = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                foreach (MonoBehaviour b in batch)
                {
                    b.m_StartQueued = false;
                    if (b.m_Destroyed || b.m_Started || !b.m_OnEnableCalled) continue;
                    b.m_Started = true;
                    if (Lifecycle.Call(b, Lifecycle.Of(b.GetType()).Start) is IEnumerator routine && b.isActiveAndEnabled)
                        b.StartCoroutine(routine);
                }
            }
        }

        internal static void QueueDestroy(Object o, float t) => s_Destroys.Add((o, Time.time + t));

        private static void RunDestroys()
        {
            if (s_Destroys.Count == 0) return;
            var due = s_Destroys.Where(d => d.at <= Time.time + 1e-5f).ToList();
            s_Destroys.RemoveAll(d => d.at <= Time.time + 1e-5f);
            foreach (var d in due) Lifecycle.DestroyNow(d.obj);
        }

        private static void Compact()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_Coroutines.RemoveAll(c => c.m_Done);
            GameObject.s_All.RemoveAll(g => g.m_Destroyed);
        }

        // ---- coroutines ----

        internal enum Phase { Update, Fixed, EndOfFrame }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            owner.m_Coroutines.Add(c);
            s_Coroutines.Add(c);
            c.Step();
            return c;
        }

        private static void Resume(Phase phase)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (!c.m_Done && c.Due(phase)) c.Step();
        }

        // ---- Invoke ----

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
            => s_Invokes.Add(new Invocation { owner = owner, method = method, at = Time.time + time, repeat = repeat });

        internal static void CancelInvokes(MonoBehaviour owner, string method)
            => s_Invokes.RemoveAll(i => i.owner == (object)owner && (method == null || i.method == method));

        private static void RunInvokes()
        {
            foreach (Invocation i in s_Invokes.ToArray())
            {
                if (i.owner.m_Destroyed) { s_Invokes.Remove(i); continue; }
                if (i.at > Time.time + 1e-5f || !i.owner.gameObject.activeInHierarchy) continue;
                if (i.repeat > 0f) i.at += i.repeat; else s_Invokes.Remove(i);
                Lifecycle.CallByName(i.owner, i.method, null);
            }
        }
    }

    /// <summary>The base of what a coroutine can wait for.</summary>
    public class YieldInstruction { }

    /// <summary>Waits the given scaled time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    /// <summary>Resumes after the frame's OnGUI.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Resumes after the next FixedUpdate.</summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>A wait that a coroutine checks each frame until keepWaiting turns false.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>Waits the given unscaled time.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_Until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.unscaledTime + waitTime;
                if (Time.unscaledTime < m_Until) return true;
                m_Until = -1f;
                return false;
            }
        }
        public override void Reset() { m_Until = -1f; }
    }

    /// <summary>Waits until the predicate is true.</summary>
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    /// <summary>A running coroutine: a stack of iterators (a yielded IEnumerator runs nested) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        private object m_Wait;
        private int m_WaitFrame;
        private float m_Until;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Root = routine;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            m_Done = true;
            m_Owner.m_Coroutines.Remove(this);
        }

        /// <summary>Whether what it waits for has come, in this phase of the frame.</summary>
        internal bool Due(HostLoop.Phase phase)
        {
            if (m_Owner.m_Destroyed || !m_Owner.gameObject.activeInHierarchy) return false;
            switch (m_Wait)
            {
                case WaitForFixedUpdate _: return phase == HostLoop.Phase.Fixed;
                case WaitForEndOfFrame _: return phase == HostLoop.Phase.EndOfFrame;
            }
            if (phase != HostLoop.Phase.Update || m_WaitFrame >= Time.frameCount) return false;
            switch (m_Wait)
            {
                case WaitForSeconds _: return Time.time >= m_Until - 1e-5f;
                case CustomYieldInstruction y: return !y.keepWaiting;
                case Coroutine c: return c.m_Done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        /// <summary>Runs the coroutine to its next yield.</summary>
        internal void Step()
        {
            while (!m_Done)
            {
                if (m_Stack.Count == 0) { Stop(); return; }
                IEnumerator top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (m_Done) return;
                if (!more) { m_Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { m_Stack.Push(nested); continue; }
                m_Wait = y;
                m_WaitFrame = Time.frameCount;
                if (y is WaitForSeconds w) m_Until = Time.time + w.m_Seconds;
                return;
            }
        }
    }

    /// <summary>An operation that finishes later; the stand-in's finish at once.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
    }

    /// <summary>The clock. The host's frames advance it (HostLoop.Frame); realtimeSinceStartup is the wall clock.</summary>
    public static class Time
    {
        internal static float s_Time, s_Delta, s_Unscaled, s_UnscaledDelta, s_FixedTime;
        internal static bool s_InFixed;
        private static int s_FrameCount;
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        internal static void Advance(float dt)
        {
            s_FrameCount++;
            s_UnscaledDelta = dt;
            s_Unscaled += dt;
            s_Delta = dt * timeScale;
            s_Time += s_Delta;
        }

        public static float time => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float fixedTime => s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => s_FrameCount;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
    }
}
