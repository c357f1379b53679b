// Stand-in for the engine's object model and frame loop (UnityEngine): objects that compare equal
// to null once destroyed, game objects with components and tags, the transform hierarchy,
// Instantiate, Awake/Start/Update/LateUpdate/OnDestroy messages, coroutines and time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Object
    {
        static int lastId;
        [NonSerialized] internal int instanceId = ++lastId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objectName;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value;
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;

        // Copies a game object's hierarchy with its components; references into the copied
        // hierarchy point at the copies. The copy is placed at the given world pose.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            // Unity also clones a component or asset and returns the matching copy; this stub
            // takes only game objects and throws ArgumentException otherwise.
            if (!(original is GameObject go)) throw new ArgumentException("Only game objects are instantiated here.");
            GameObject copy = Cloner.Clone(go, parent);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.RunAwake();
            return copy as T;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        /// <summary>
        /// Destruction is immediate here, OnDestroy and null comparison included, whereas Unity
        /// waits until the end of the frame; a Transform is merely flagged, which Unity refuses
        /// with an error.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only components are searched, so GameObject or ScriptableObject types give an empty
            // array, unlike Unity.
            var found = new List<T>();
            foreach (GameObject go in GameObject.live.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        // The host's defined tags; assigning any other throws, as the engine does.
        static readonly HashSet<string> definedTags = new HashSet<string>
            { "Untagged", "Player", "Enemy", "PhysicsProp", "DoNotSet", "AINode", "OutsideAINode" };

        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool keepOnLoad;
        internal bool activeSelf = true;
        string tagName = "Untagged";

        public Transform transform { get; }
        /// <summary>
        /// Any int is accepted here; Unity allows only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            live.Add(this);
        }

        public string tag
        {
            get => tagName;
            set
            {
                if (!definedTags.Contains(value)) throw new UnityException("Tag: " + value + " is not defined.");
                tagName = value;
            }
        }

        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// OnEnable and OnDisable are never sent in this stub; activation only runs any pending
        /// Awake, while Unity sends both on each change.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            if (value) RunAwake();
        }

        internal void Attach(Component c)
        {
            c.owner = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            if (activeInHierarchy) Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = transform.GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            if (!definedTags.Contains(tag)) throw new UnityException("Tag: " + tag + " is not defined.");
            return live.FindAll(g => g.tagName == tag && g.activeInHierarchy).ToArray();
        }

        // Awake for every component of this hierarchy that is active and has not had it yet.
        internal void RunAwake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) Engine.Awaken(c);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.RunAwake();
        }

        internal void RemoveComponent(Component c)
        {
            if (c.awoken) Engine.Send(c, "OnDestroy");
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray())
                if (c.awoken) Engine.Send(c, "OnDestroy");
            foreach (Component c in components) c.destroyed = true;
            if (transform.parent != null) transform.parent.children.Remove(transform);
            destroyed = true;
            live.Remove(this);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        [NonSerialized] internal bool awoken, started;
        [NonSerialized] internal List<Coroutine> coroutines;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        internal override string GetName() => owner != null ? owner.name : base.GetName();
        internal override void SetName(string value) { if (owner != null) owner.name = value; else base.SetName(value); }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in owner.components)
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(owner.transform, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components)
                if (c is T x) list.Add(x);
            foreach (Transform child in t.children) Collect(child, includeInactive, list);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unity refuses to start a coroutine on an inactive game object and logs an error;
            // this stub starts it regardless.
            var co = new Coroutine(routine);
            (coroutines ??= new List<Coroutine>()).Add(co);
            // The engine runs a new coroutine at once up to its first yield.
            co.Step();
            return co;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance here, though Unity sends both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class YieldInstruction { }
    public class AsyncOperation : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // A running coroutine. A yielded IEnumerator runs to its end before the outer one resumes;
    // WaitForSeconds waits game time; anything else waits one frame.
    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        float waitUntil = float.MinValue;
        Coroutine waitFor;
        internal bool done;

        internal Coroutine(IEnumerator routine) { stack.Push(routine); }

        internal void Step()
        {
            if (done || Time.time < waitUntil || (waitFor != null && !waitFor.done)) return;
            waitFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                if (y is WaitForSeconds w) waitUntil = Time.time + w.seconds;
                else if (y is Coroutine c) waitFor = c;
                return;
            }
            done = true;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// A folder under the system temporary path, not the engine's per-application cache folder.
        /// </summary>
        public static string temporaryCachePath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ChipDouglasHost", "cache");
    }

    public static class LayerMask
    {
        // The host's layer names the plug-in asks for.
        static readonly Dictionary<string, int> layers = new Dictionary<string, int>
            { { "Default", 0 }, { "Props", 6 }, { "MapRadar", 14 }, { "Enemies", 19 }, { "ScanNode", 22 } };

        public static int NameToLayer(string layerName) => layers.TryGetValue(layerName, out int l) ? l : -1;
    }

    // The host's frame loop, driven by the host's part (the example and the tests).
    public static class Engine
    {
        // Game time adds up in double precision, as the engine keeps it, so long runs stay exact.
        static double gameTime, realTime;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            MethodInfo m = null;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                foreach (MethodInfo candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (candidate.Name == name && candidate.GetParameters().Length <= 1) { m = candidate; break; }
            return messages[(type, name)] = m;
        }

        internal static void Send(Component c, string name, object arg = null)
        {
            MethodInfo m = Message(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Console.WriteLine("[Engine] Exception in " + c.GetType().Name + "." + name + ": " + e.InnerException); }
        }

        internal static void Awaken(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            Send(c, "Awake");
        }

        static bool Runs(Component c) => !c.destroyed && c.awoken && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy;

        // One frame: Start for new behaviours, Update, agents, coroutines, LateUpdate, then trigger
        // contacts.
        public static void Frame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time = (float)(gameTime += dt);
            // Real time advances by dt like game time here, not with the wall clock as in Unity.
            Time.realtimeSinceStartup = (float)(realTime += dt);
            var all = new List<Component>();
            foreach (GameObject go in GameObject.live.ToArray())
                if (go.activeInHierarchy) all.AddRange(go.components);
            foreach (Component c in all)
                if (Runs(c) && c is MonoBehaviour && !c.started) { c.started = true; Send(c, "Start"); }
            foreach (Component c in all)
                if (Runs(c) && c is MonoBehaviour && c.started) Send(c, "Update");
            foreach (Component c in all)
                if (Runs(c) && c is AI.NavMeshAgent agent) agent.Move(dt);
            // Coroutines pause while the behaviour is disabled or its object inactive; in Unity
            // disabling a behaviour leaves them running and deactivating its object stops them.
            foreach (Component c in all)
                if (c.coroutines != null && Runs(c))
                    foreach (Coroutine co in c.coroutines.ToArray()) { co.Step(); if (co.done) c.coroutines.Remove(co); }
            foreach (Component c in all)
                if (Runs(c) && c is MonoBehaviour && c.started) Send(c, "LateUpdate");
            TriggerContacts(all);
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += dt) Frame(dt);
        }

        /// <summary>
        /// Only OnTriggerStay is sent, each frame of overlap and only to the trigger's own
        /// components; Unity also sends OnTriggerEnter and OnTriggerExit, informs both colliders
        /// and needs a Rigidbody on one of them.
        /// </summary>
        static void TriggerContacts(List<Component> all)
        {
            var colliders = all.FindAll(c => c is Collider col && col.enabled && !col.destroyed && col.gameObject.activeInHierarchy);
            foreach (Component a in colliders)
            {
                var trigger = (Collider)a;
                if (!trigger.isTrigger) continue;
                Bounds tb = trigger.bounds;
                foreach (Component b in colliders)
                {
                    var other = (Collider)b;
                    if (other == trigger || other.transform.root == trigger.transform.root || !Overlap(tb, other.bounds)) continue;
                    foreach (Component receiver in trigger.gameObject.components.ToArray())
                        if (Runs(receiver)) Send(receiver, "OnTriggerStay", other);
                }
            }
        }

        /// <summary>
        /// Tests axis-aligned bounds only, so colliders whose boxes meet count as touching even
        /// where their shapes do not.
        /// </summary>
        static bool Overlap(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y && a.min.z <= b.max.z && a.max.z >= b.min.z;

        // Unloads the scene: every object not kept with DontDestroyOnLoad is destroyed.
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.live.ToArray())
                if (go.transform.parent == null && !go.keepOnLoad) go.DestroyTree();
        }
    }
}
