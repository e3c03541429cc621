// Stand-in for the Unity engine (UnityEngine): a plain single-process engine, one per world. It keeps
// objects and components, runs the frame loop (Awake, Start, Update, coroutines, LateUpdate, OnDestroy)
// with simulated time, loads scenes through builders that the host registers, and renders nothing.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        /// <summary>
        /// This stub does not override == as Unity does, so a destroyed object still compares
        /// unequal to null, while in Unity it equals null.
        /// </summary>
        internal bool destroyed;

        public string name
        {
            get => this is Component c ? c.gameObject.name : objectName;
            set { if (this is Component c) c.gameObject.name = value; else objectName = value; }
        }

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Engine.Clone(original, null, position, rotation);

        public static void Destroy(Object obj, float t = 0)
        {
            if (obj != null) Engine.pendingDestroy.Add((obj, Engine.now + t));
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object marks its whole root as kept here; Unity only logs a warning for an
            // object that is not a root and keeps nothing.
            if (go != null) go.transform.root.gameObject.kept = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.LiveObjects().SelectMany(go => go.components.OfType<T>()).ToArray();

        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, asset, kept;
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool live => !destroyed && activeInHierarchy && !transform.root.gameObject.asset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        /// <summary>Makes this root a prefab asset: kept out of the scene, never run, never found.</summary>
        public static GameObject CreatePrefab(string name)
        {
            GameObject go = new GameObject(name) { asset = true, kept = true };
            return go;
        }

        public void SetActive(bool value)
        {
            bool wasLive = live;
            active = value;
            if (!wasLive && live) Engine.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (!components.Any(required.type.IsInstanceOfType)) AddComponent(required.type);
            }
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Unity calls OnEnable after Awake here; this stub never calls OnEnable or OnDisable,
            // neither on adding a component nor on SetActive or a change of enabled.
            if (live) Engine.Awake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>()
        {
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                if (!child.gameObject.active) continue;
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// An undefined tag gives an empty result in this stub, unlike Unity, which throws for a
        /// tag that is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.LiveObjects().Where(go => go.tag == tag).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { routine = routine };
            if (coroutine.Step()) coroutines.Add(coroutine);
            return coroutine;
        }

        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp) => rotation = Quaternion.LookRotation(worldPosition - position, worldUp);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        double resumeAt;

        /// <summary>Runs the routine to its next yield; false when it has finished.</summary>
        internal bool Step()
        {
            if (Engine.now + 1e-6 < resumeAt) return true;
            if (!routine.MoveNext()) return false;
            // Only WaitForSeconds delays; any other yielded value, a yielded Coroutine included,
            // resumes next frame, whereas Unity waits for a yielded coroutine to finish.
            if (routine.Current is WaitForSeconds wait) resumeAt = Engine.now + wait.seconds;
            return true;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        /// <summary>
        /// Always the fixed step of simulated time; in Unity deltaTime is the measured length of
        /// the last frame.
        /// </summary>
        public static float deltaTime => Engine.FrameTime;
        public static float time => (float)Engine.now;
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Write(message?.ToString());
        public static void LogWarning(object message) => Engine.Write("Warning: " + message);
        public static void LogError(object message) => Engine.Write("Error: " + message);
        public static void LogException(Exception exception) => Engine.Write("Exception: " + exception);
    }

    public static class Application
    {
        /// <summary>
        /// Only logs the address; Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
    }

    public enum KeyCode { None, E, F, Space }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Input
    {
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        internal static readonly HashSet<string> pressed = new HashSet<string>();
        /// <summary>
        /// An axis or button the host never fed reads as zero or false here; Unity's GetAxis and
        /// GetButtonDown throw for one not set up in the input manager.
        /// </summary>
        public static float GetAxis(string axisName) => axes.GetValueOrDefault(axisName);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key.ToString());
        public static bool GetButtonDown(string buttonName) => pressed.Contains(buttonName);
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    public class Texture2D : Object { }
    public class Sprite : Object { }

    /// <summary>Reads the Resources folder beside the game's assemblies; only text assets exist, so other types load as null.</summary>
    public static class Resources
    {
        static string Folder(string path) => Path.Combine(AppContext.BaseDirectory, "Resources", path);

        public static T Load<T>(string path) where T : Object =>
            LoadAll<T>(Path.GetDirectoryName(path)).FirstOrDefault(asset => asset.name == Path.GetFileName(path));

        public static T[] LoadAll<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(TextAsset) || !Directory.Exists(Folder(path))) return new T[0];
            return Directory.GetFiles(Folder(path)).OrderBy(file => file)
                .Select(file => (T)(Object)new TextAsset(File.ReadAllText(file)) { name = Path.GetFileNameWithoutExtension(file) }).ToArray();
        }
    }

    /// <summary>The engine loop of one world; the host calls Tick once a frame.</summary>
    public static class Engine
    {
        public const float FrameTime = 0.02f;
        internal static double now;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object target, double at)> pendingDestroy = new List<(Object, double)>();
        internal static string pendingScene;
        internal static event Action BeforeFrame, AfterFrame, SceneLoaded;
        static readonly FrameContext context = new FrameContext();
        static readonly Dictionary<(Type, string), MethodInfo> magic = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Where the log goes; the host tags it with the world.</summary>
        public static Action<string> LogSink = Console.WriteLine;

        internal static void Write(string line) => LogSink(line);

        internal static IEnumerable<GameObject> LiveObjects() => objects.Where(go => go.live).ToList();

        public static void Feed(string input, float value)
        {
            if (value == 0 && !Input.axes.ContainsKey(input)) Input.pressed.Add(input);
            else Input.axes[input] = value;
        }

        public static void Tick()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                now += FrameTime;
                BeforeFrame?.Invoke();
                // Each call runs Start, Update, coroutines and LateUpdate; there is no
                // FixedUpdate, OnGUI or OnEnable pass as in Unity's loop.
                List<MonoBehaviour> behaviours = Running();
                foreach (MonoBehaviour b in behaviours.Where(b => !b.started && Runs(b)))
                {
                    b.started = true;
                    Call(b, "Start");
                }
                foreach (MonoBehaviour b in behaviours.Where(b => b.started && Runs(b))) Call(b, "Update");
                foreach (MonoBehaviour b in Running().Where(b => b.coroutines.Count > 0))
                {
                    foreach (Coroutine c in b.coroutines.ToList())
                    {
                        // A deactivated object's coroutines are only paused and resume once it is
                        // live again; Unity stops them when the object is deactivated.
                        if (!b.gameObject.live) break;
                        if (!Guard(c.Step)) b.coroutines.Remove(c);
                    }
                }
                foreach (MonoBehaviour b in Running().Where(b => b.started && Runs(b))) Call(b, "LateUpdate");
                context.Pump();
                AfterFrame?.Invoke();
                foreach (var item in pendingDestroy.Where(d => d.at <= now + 1e-6).ToList())
                {
                    pendingDestroy.Remove(item);
                    DestroyNow(item.target);
                }
                if (pendingScene != null) LoadSceneNow(pendingScene);
                Input.pressed.Clear();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        static List<MonoBehaviour> Running() => LiveObjects().SelectMany(go => go.components.OfType<MonoBehaviour>()).ToList();
        static bool Runs(MonoBehaviour b) => b.enabled && b.gameObject.live;

        static bool Guard(Func<bool> step)
        {
            try { return step(); }
            catch (Exception e) { Debug.LogException(e); return false; }
        }

        internal static void Call(Component component, string method)
        {
            if (!magic.TryGetValue((component.GetType(), method), out MethodInfo info))
            {
                for (Type t = component.GetType(); t != null && info == null; t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                magic[(component.GetType(), method)] = info;
            }
            if (info == null) return;
            try { info.Invoke(component, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Awake(Component component)
        {
            if (component is MonoBehaviour b && !b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
        }

        internal static void AwakeTree(GameObject go)
        {
            if (!go.live) return;
            foreach (Component c in go.components.ToList()) Awake(c);
            foreach (Transform child in go.transform.children.ToList()) AwakeTree(child.gameObject);
        }

        static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is Component component)
            {
                component.destroyed = true;
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour b && b.awoken) Call(b, "OnDestroy");
                return;
            }
            GameObject go = (GameObject)target;
            foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
            go.destroyed = true;
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().Where(b => b.awoken)) Call(b, "OnDestroy");
            go.transform.parent?.children.Remove(go.transform);
            objects.Remove(go);
        }

        /// <summary>Destroys every root that is not kept, then runs the builder registered for the scene.</summary>
        public static void LoadSceneNow(string sceneName)
        {
            pendingScene = null;
            foreach (GameObject go in objects.Where(go => go.transform.parent == null && !go.kept).ToList()) DestroyNow(go);
            SceneManager.active = new SceneManagement.Scene { name = sceneName };
            if (SceneManager.sceneBuilders.TryGetValue(sceneName, out Action build)) build();
            else Debug.LogError("No scene named " + sceneName);
            SceneLoaded?.Invoke();
        }

        internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            copy.active = false;
            if (parent != null) copy.transform.parent = parent;
            copy.transform.localPosition = position ?? source.transform.localPosition;
            copy.transform.localRotation = rotation ?? source.transform.localRotation;
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform))) CopyFields(pair.Key, pair.Value, map);
            copy.SetActive(source.active);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            // The copy keeps the source's name; Unity appends "(Clone)" to the name of the
            // instantiated root.
            GameObject copy = new GameObject(source.name) { tag = source.tag, active = source.active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            foreach (Component c in source.components.Where(c => !(c is Transform)))
            {
                Component clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.parent = copy.transform;
                childCopy.transform.localPosition = child.localPosition;
                childCopy.transform.localRotation = child.localRotation;
            }
            return copy;
        }

        /// <summary>Copies the serialized fields (public or [SerializeField]) as Unity's serializer does.</summary>
        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Component) && t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A public field marked [NonSerialized] is still copied here; Unity's
                    // serializer skips it.
                    if (f.IsInitOnly || (!f.IsPublic && !f.IsDefined(typeof(SerializeField)))) continue;
                    object value = f.GetValue(from);
                    // Arrays, class instances, dictionaries and other such values are assigned as
                    // they stand, so original and copy share them; Unity's serializer copies
                    // arrays and serializable classes and does not copy dictionaries.
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    else if (value == null && f.FieldType == typeof(string)) value = "";
                    else if (value is IList list && !(value is Array) && f.FieldType.IsGenericType)
                    {
                        IList copy = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (object item in list) copy.Add(item is Object io && map.TryGetValue(io, out Object m) ? m : item);
                        value = copy;
                    }
                    f.SetValue(to, value);
                }
            }
        }

        sealed class FrameContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;

            public void Pump()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal static Scene active;
        /// <summary>The scene builders, registered by the host in place of Unity's scene files.</summary>
        public static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string sceneName) => Engine.pendingScene = sceneName;
    }
}
