// Stand-in for the Unity engine's object model: objects, game objects, components, transforms and
// the script lifecycle (Awake, OnEnable, Start, Update, coroutines, Invoke, Destroy). One static
// frame step, Frame.Step, drives the loop; there is no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object, game object, component, transform, time, application and logging
    /// classes in plain memory, with Frame.Step standing in for the engine's loop. Where Unity
    /// would act, several members here keep fixed values, ignore their arguments or do nothing.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        private static int nextId = 1;
        private readonly int id = nextId++;
        internal bool destroyed;
        internal float destroyAt = -1;
        internal virtual bool Doomed => destroyAt >= 0 && destroyAt <= Time.time + 1E-06f;
        private string objName = "";

        public HideFlags hideFlags;

        public Object() { live.Add(this); }

        public virtual string name { get => objName; set => objName = value; }
        public int GetInstanceID() => id;
        /// <summary>
        /// Gives the short type name, while Unity's ToString puts the namespace-qualified type,
        /// such as UnityEngine.GameObject, in the parentheses.
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>Scene objects only (not prefabs), of enabled, active components.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => live.Where(o => !o.destroyed && type.IsInstanceOfType(o) && o.InScene()).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        internal virtual bool InScene() => true;

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            if ((obj as GameObject ?? (obj as Component)?.gameObject)?.asset == true)
            {
                Debug.LogError("Destroying assets is not permitted to avoid data loss.");
                return;
            }
            float at = Time.time + t;
            obj.destroyAt = obj.destroyAt < 0 ? at : Math.Min(obj.destroyAt, at);
            Frame.pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj)) obj.DestroyObjectNow();
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, where it keeps the object alive when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        internal virtual void DestroyObjectNow() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            destroyed = true;
            live.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, position, rotation, parent, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, null, null, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, null, null, parent, instantiateInWorldSpace);

        private static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent, bool worldSpace)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so) return so.CloneAsset();
            GameObject source = original is Component c ? c.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            Transform t = copy.transform;
            if (parent != null)
            {
                if (worldSpace)
                {
                    t.SetParent(parent, true);
                }
                else
                {
                    t.SetParent(parent, false);
                }
            }
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            GameObject.FinishClone(copy, map);
            return original is Component ? map[original] : copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;
        private bool destroying;
        private bool active = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Frame.creatingAssets) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }
        private GameObject(string name, bool asset)
        {
            this.name = name;
            this.asset = asset;
            AddComponentInternal(typeof(Transform), false);
        }

        public Transform transform => (Transform)components[0];
        internal bool DoomedInTree => Doomed || (transform.parent != null && transform.parent.gameObject.DoomedInTree);
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !asset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool isStatic;
        internal override bool InScene() => !asset;

        public void SetActive(bool value)
        {
            if (value == active) return;
            var before = SelfAndDescendants().Where(g => g.activeInHierarchy).ToList();
            active = value;
            foreach (GameObject g in SelfAndDescendants())
            {
                bool now = g.activeInHierarchy;
                bool was = before.Contains(g);
                if (now && !was) g.OnBecameActive();
                else if (!now && was) g.OnBecameInactive();
            }
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in transform.children.ToList())
                foreach (GameObject g in child.gameObject.SelfAndDescendants())
                    yield return g;
        }

        private void OnBecameActive()
        {
            foreach (Component c in components.ToList())
            {
                if (c is Behaviour b)
                {
                    b.Wake();
                    b.NotifyEnabled();
                }
            }
        }

        private void OnBecameInactive()
        {
            foreach (Component c in components.ToList())
                if (c is Behaviour b) b.NotifyDisabled();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => AddComponentInternal(type, true);

        internal Component AddComponentInternal(Type type, bool wake)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (wake && c is Behaviour b && activeInHierarchy)
            {
                b.Wake();
                b.NotifyEnabled();
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return SelfAndDescendants().Where(g => includeInactive || g.activeInHierarchy || (g.asset && g.activeSelf && g.ParentsActive()))
                .SelectMany(g => g.GetComponents<T>()).ToArray();
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            return SelfAndDescendants().Where(g => includeInactive || g.activeInHierarchy || (g.asset && g.activeSelf && g.ParentsActive()))
                .SelectMany(g => g.components.Where(c => !c.destroyed && type.IsInstanceOfType(c))).ToArray();
        }

        private bool ParentsActive() => transform.parent == null || (transform.parent.gameObject.activeSelf && transform.parent.gameObject.ParentsActive());

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var result = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy || t.gameObject.asset) result.AddRange(t.gameObject.GetComponents<T>());
            }
            return result.ToArray();
        }

        /// <summary>
        /// A plain string comparison here, whereas Unity logs an error when the tag is not defined
        /// in the project's tag list.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        /// <summary>
        /// Silently skips components without the method and finds only parameterless methods, while
        /// Unity's SendMessage by default logs an error when no component receives the message.
        /// </summary>
        public void SendMessage(string method) { foreach (Component c in components.ToList()) if (c is Behaviour b) b.SendMessageIfExists(method); }

        /// <summary>
        /// Matches the whole name only, unlike Unity's GameObject.Find, which treats a name
        /// containing '/' as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => live.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && !g.asset && g.activeInHierarchy && g.name == name);

        internal override void DestroyObjectNow()
        {
            if (destroyed || destroying) return;
            destroying = true;
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyObjectNow();
            foreach (Component c in components.ToList())
            {
                if (c is Behaviour b) b.NotifyDisabled();
            }
            Transform t = transform;
            foreach (Component c in components.ToList().Where(c => !(c is Transform))) c.DestroyObjectNow();
            t.parent?.children.Remove(t);
            t.MarkDestroyed();
            MarkDestroyed();
        }

        /// <summary>Copies the tree with every component's serialized fields, asleep.</summary>
        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, false) { layer = source.layer, tag = source.tag, active = source.active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.CopyLocal(source.transform);
            foreach (Component c in source.components.Skip(1))
            {
                if (c.destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.go = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.parentT = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        internal static void FinishClone(GameObject copy, Dictionary<Object, Object> map)
        {
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component src && !(src is Transform))
                {
                    Serialization.CopyFields(src, pair.Value, map);
                    ((Component)pair.Value).OnCloned(src);
                }
            }
            if (!copy.activeInHierarchy) return;
            foreach (GameObject g in copy.SelfAndDescendants().ToList())
            {
                if (g.activeInHierarchy) g.OnBecameActive();
            }
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal override bool Doomed => base.Doomed || go.DoomedInTree;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public string tag { get => go.tag; set => go.tag = value; }
        internal override bool InScene() => !go.asset && (!(this is Behaviour b) || (b.enabled && go.activeInHierarchy));

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public bool CompareTag(string t) => go.CompareTag(t);

        /// <summary>Called on a fresh copy after Instantiate copied its fields.</summary>
        internal virtual void OnCloned(Component source) { }

        internal override void DestroyObjectNow()
        {
            if (destroyed) return;
            if (this is Transform) { go.DestroyObjectNow(); return; }
            if (this is Behaviour b && b.awake) b.SendMessageIfExists("OnDestroy");
            go.components.Remove(this);
            base.DestroyObjectNow();
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awake, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal readonly List<InvokeTimer> invokes = new List<InvokeTimer>();

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (value && go.activeInHierarchy) NotifyEnabled();
                else if (!value) NotifyDisabled();
            }
        }

        private bool enableSent;
        internal void NotifyEnabled()
        {
            if (!awake || enableSent || !isEnabled || destroyed) return;
            enableSent = true;
            SendMessageIfExists("OnEnable");
        }
        internal void NotifyDisabled()
        {
            if (!enableSent) return;
            enableSent = false;
            SendMessageIfExists("OnDisable");
        }
        public bool isActiveAndEnabled => isEnabled && go.activeInHierarchy;

        internal void Wake()
        {
            if (awake || destroyed) return;
            awake = true;
            Frame.behaviours.Add(this);
            SendMessageIfExists("Awake");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo FindMessage(Type type, string method)
        {
            if (!messages.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null && t != typeof(Behaviour); t = t.BaseType)
                {
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, method)] = m;
            }
            return m;
        }

        internal void SendMessageIfExists(string method)
        {
            MethodInfo m = FindMessage(GetType(), method);
            if (m == null) return;
            try
            {
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                if (Frame.ThrowScriptErrors) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Starts even when the GameObject is inactive, unlike Unity, which logs an error and
        /// starts nothing in that case.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Advance();
            return c;
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            coroutines.Remove(routine);
        }
        public void StopAllCoroutines() { foreach (Coroutine c in coroutines) c.done = true; coroutines.Clear(); }

        public void Invoke(string methodName, float time) => invokes.Add(new InvokeTimer(methodName, Time.time + time, -1));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add(new InvokeTimer(methodName, Time.time + time, repeatRate));
        public void CancelInvoke() { foreach (InvokeTimer t in invokes) t.cancelled = true; invokes.Clear(); }
        public void CancelInvoke(string methodName)
        {
            foreach (InvokeTimer t in invokes.Where(t => t.method == methodName).ToList())
            {
                t.cancelled = true;
                invokes.Remove(t);
            }
        }
        public bool IsInvoking(string methodName) => invokes.Any(t => t.method == methodName);
        public bool IsInvoking() => invokes.Count > 0;

        public static void print(object message) => Debug.Log(message);
    }

    internal class InvokeTimer
    {
        public readonly string method;
        public float due;
        public readonly float repeat;
        public bool cancelled;
        public InvokeTimer(string method, float due, float repeat) { this.method = method; this.due = due; this.repeat = repeat; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>
    /// Gets no special handling, so the coroutine resumes next frame like any other yield, while
    /// Unity resumes it at the end of the current frame after rendering.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        private float resumeAt;
        private Coroutine waitingFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal bool Ready => !done && Time.time >= resumeAt && (waitingFor == null || waitingFor.done);

        internal void Advance()
        {
            while (stack.Count > 0)
            {
                bool more;
                try
                {
                    more = stack.Peek().MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    if (Frame.ThrowScriptErrors) throw;
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object current = stack.Peek().Current;
                waitingFor = null;
                resumeAt = Time.time + 1E-06f;
                if (current is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                else if (current is Coroutine c) waitingFor = c;
                else if (current is IEnumerator nested) { stack.Push(nested); continue; }
                return;
            }
            Finish();
        }

        private void Finish()
        {
            done = true;
            owner.coroutines.Remove(this);
        }
    }

    /// <summary>
    /// The stand-in's game loop. Step runs one frame: the clock advances, Start runs once for new
    /// scripts, then Update, due Invoke calls, coroutines, LateUpdate, and finally objects whose
    /// Destroy time has come are destroyed.
    /// </summary>
    public static class Frame
    {
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly HashSet<Object> pendingDestroy = new HashSet<Object>();
        internal static bool creatingAssets;

        /// <summary>When true, an exception thrown by a script is rethrown instead of only logged.</summary>
        public static bool ThrowScriptErrors = false;

        public const float DefaultDeltaTime = 0.02f;

        public static void Step(float deltaTime = DefaultDeltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;

            foreach (Behaviour b in Running().Where(b => !b.started).ToList())
            {
                if (!Runs(b) || b.started) continue;
                b.started = true;
                b.SendMessageIfExists("Start");
            }
            foreach (Behaviour b in Running().Where(b => b.started).ToList())
            {
                if (Runs(b)) b.SendMessageIfExists("FixedUpdate");
            }
            foreach (Behaviour b in Running().Where(b => b.started).ToList())
            {
                if (Runs(b)) b.SendMessageIfExists("Update");
            }
            foreach (Behaviour b in Running().ToList())
            {
                foreach (InvokeTimer t in b.invokes.ToList())
                {
                    if (t.cancelled || !Runs(b) || Time.time < t.due) continue;
                    if (t.repeat > 0) t.due += Math.Max(t.repeat, deltaTime * (float)Math.Floor((Time.time - t.due) / t.repeat + 1));
                    else b.invokes.Remove(t);
                    MethodInfo m = Behaviour.FindMessage(b.GetType(), t.method);
                    if (m == null) { Debug.LogError("Trying to Invoke method: " + b.GetType().Name + "." + t.method + " couldn't be called."); continue; }
                    try { m.Invoke(b, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); if (ThrowScriptErrors) throw e.InnerException; }
                }
                foreach (Coroutine c in b.coroutines.ToList())
                {
                    // Here a coroutine only pauses while its script is disabled or its object
                    // inactive, whereas in Unity disabling the script leaves coroutines running
                    // and deactivating the GameObject stops them for good.
                    if (c.Ready && Runs(b)) c.Advance();
                }
            }
            foreach (Behaviour b in Running().Where(b => b.started).ToList())
            {
                if (Runs(b)) b.SendMessageIfExists("LateUpdate");
            }
            EndOfFrame();
        }

        /// <summary>Runs frames until the given number of seconds has passed.</summary>
        public static void Run(float seconds, float deltaTime = DefaultDeltaTime)
        {
            for (float t = 0; t < seconds - 1E-05f; t += deltaTime) Step(deltaTime);
        }

        private static IEnumerable<Behaviour> Running()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours;
        }

        /// <summary>A script that is destroyed, or is to be destroyed at the end of this frame, runs no more.</summary>
        private static bool Runs(Behaviour b) => !b.destroyed && !b.Doomed && b.enabled && b.gameObject.activeInHierarchy;

        internal static void EndOfFrame()
        {
            foreach (Object o in pendingDestroy.ToList())
            {
                if (o.destroyAt <= Time.time + 1E-06f)
                {
                    pendingDestroy.Remove(o);
                    o.DestroyObjectNow();
                }
            }
        }

        /// <summary>Objects created inside this call are prefabs: never awake, never in the scene.</summary>
        public static T CreateAssets<T>(Func<T> create)
        {
            bool before = creatingAssets;
            creatingAssets = true;
            try { return create(); }
            finally { creatingAssets = before; }
        }

        /// <summary>Destroys every object now and resets the clock, for a fresh world.</summary>
        public static void Reset()
        {
            foreach (GameObject g in Object.live.OfType<GameObject>().Where(g => !g.asset && g.transform.parent == null).ToList())
            {
                g.DestroyObjectNow();
            }
            pendingDestroy.Clear();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        internal void CopyLocal(Transform t) { localPos = t.localPos; localRot = t.localRot; localScl = t.localScl; }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }
        private static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPos + localRot * Vector3.Scale(localScl, p);
            return parentT == null ? local : parentT.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentT == null ? p : parentT.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRot) * (inParent - localPos);
            return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void Rotate(Vector3 eulers) => localRot = localRot * Quaternion.Euler(eulers);
        /// <summary>
        /// Moves along world axes, while Unity's Translate(Vector3) defaults to Space.Self and
        /// moves along the transform's own rotated axes.
        /// </summary>
        public void Translate(Vector3 v) => position += v;
        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only constructs the object, whereas Unity also calls Awake and OnEnable on a newly
        /// created ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);

        internal ScriptableObject CloneAsset()
        {
            var copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            Serialization.CopyFields(this, copy, new Dictionary<Object, Object>());
            copy.name = name + "(Clone)";
            return copy;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = Frame.DefaultDeltaTime;
        /// <summary>
        /// Stored only: Step runs FixedUpdate exactly once per frame whatever this holds, while
        /// Unity runs it as many times per frame as fixed steps fit into the elapsed time.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = Frame.DefaultDeltaTime;
        public static float unscaledDeltaTime => deltaTime;
        public static float unscaledTime => time;
        /// <summary>
        /// Stored only, since Step, deltaTime and WaitForSeconds never read it, unlike Unity, where
        /// it scales time and deltaTime so that the unscaled values differ from them.
        /// </summary>
        public static float timeScale { get; set; } = 1;
        public static int frameCount { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, prefabs and inactive objects included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.live.Where(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray();
    }

    public static class Application
    {
        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// A fixed string, where Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "stand-in";
        public static int targetFrameRate { get; set; } = 60;
        /// <summary>
        /// The current working directory, unlike Unity, which returns a per-application data folder
        /// that depends on the platform.
        /// </summary>
        public static string persistentDataPath => System.IO.Directory.GetCurrentDirectory();

        /// <summary>Quits: every live script gets OnApplicationQuit.</summary>
        public static void Quit()
        {
            foreach (Behaviour b in Frame.behaviours.Where(b => !b.destroyed).ToList()) b.SendMessageIfExists("OnApplicationQuit");
        }
    }

    public static class Debug
    {
        /// <summary>Everything logged, in order; the start and tests read it.</summary>
        public static readonly List<string> Messages = new List<string>();
        public static bool Echo = false;

        /// <summary>
        /// Lines go to Messages, and to standard error only when Echo is set, rather than to
        /// Unity's console and log file.
        /// </summary>
        private static void Write(string level, object message)
        {
            string line = level + message;
            Messages.Add(line);
            if (Echo) System.Console.Error.WriteLine(line);
        }
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception e) => Write("Exception: ", e);
        /// <summary>
        /// Both drawing calls do nothing here, where Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float duration = 0) { }
        public static void DrawRay(Vector3 a, Vector3 dir, Color c, float duration = 0) { }
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    /// <summary>
    /// The arguments of this attribute and the two below are dropped, while Unity's
    /// HeaderAttribute, TooltipAttribute and RangeAttribute keep them in public fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public class ColorUsageAttribute : Attribute { public ColorUsageAttribute(bool showAlpha, bool hdr) { } public ColorUsageAttribute(bool showAlpha) { } }
    [AttributeUsage(AttributeTargets.Class)] public class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class ExecuteAlways : Attribute { }
    /// <summary>
    /// The type argument is ignored and AddComponent adds nothing extra, unlike Unity, which adds
    /// the required component automatically when the script is added.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : Attribute { public RequireComponent(Type type) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName, menuName;
        public int order;
    }
}
