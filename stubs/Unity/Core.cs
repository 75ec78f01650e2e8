// Stand-in for the Unity engine's core (UnityEngine): objects with Unity's null, game objects,
// components, behaviours with their lifecycle messages, coroutines, time, logging and resources.
// Plain and computed for real from the plug-in's calls; the frame loop is StandIn.Engine (CoreEngine.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include,
    }

    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null (and converts to false).
    /// </summary>
    public partial class Object
    {
        private static int nextInstanceId;

        [NonSerialized] internal int instanceId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName = string.Empty;

        public Object()
        {
            instanceId = NextInstanceId();
            Engine.Register(this);
        }

        internal static int NextInstanceId() => ++nextInstanceId;

        public string name
        {
            get => this is Component c ? c.gameObject.objectName : objectName;
            set
            {
                if (this is Component c)
                {
                    c.gameObject.objectName = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        public int GetInstanceID() => instanceId;

        /// <summary>Equal when both are null or destroyed, or both are the same live object.</summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed;
            bool yNull = y is null || y.destroyed;
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !(exists == null);

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            return other == null && destroyed;
        }

        public override int GetHashCode() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Destroys the object at the end of the frame (or t seconds later).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!(obj is null) && !obj.destroyed)
            {
                Engine.ScheduleDestroy(obj, t);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!(obj is null))
            {
                Engine.DestroyNow(obj);
            }
        }

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Engine.Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Engine.Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Engine.Clone(original, parent, instantiateInWorldSpace, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Engine.Clone(original, null, true, position, rotation);

        /// <summary>Live objects of the type in the scene (not assets), in creation order.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            bool include = findObjectsInactive == FindObjectsInactive.Include;
            IEnumerable<T> found = Engine.LiveObjects<T>().Where(o => Engine.InScene(o, include));
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                found = found.OrderBy(o => o.instanceId);
            }
            return found.ToArray();
        }


        internal object ShallowCopy() => MemberwiseClone();
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformField;
        /// <summary>A prefab asset (StandIn.Engine.AddResource): out of the scene, no lifecycle.</summary>
        internal bool isAsset;
        internal bool activeSelfField = true;
        private int layerField;
        private string tagField = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            SetTransform(new Transform());
        }

        internal GameObject(string name, Type transformType, bool asset)
        {
            this.name = name;
            isAsset = asset;
            SetTransform((Transform)Activator.CreateInstance(transformType, true));
        }

        private void SetTransform(Transform t)
        {
            t.go = this;
            transformField = t;
            components.Add(t);
        }

        public Transform transform => transformField;

        public int layer
        {
            get => layerField;
            set => layerField = value;
        }

        public string tag
        {
            get => tagField;
            set => tagField = value;
        }

        public bool CompareTag(string tag) => tagField == tag;

        public bool activeSelf => activeSelfField;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transformField; !(t is null); t = t.parentField)
                {
                    if (!t.go.activeSelfField)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>True when not a prefab asset nor under one.</summary>
        internal bool InScene => !transformField.root.go.isAsset;

        /// <summary>Active in the hierarchy and in the scene: its behaviours get their messages.</summary>
        internal bool Live => !destroyed && activeInHierarchy && InScene;

        public void SetActive(bool value)
        {
            if (activeSelfField == value)
            {
                return;
            }
            bool before = Live;
            activeSelfField = value;
            Engine.ApplyLiveChange(this, before);
        }

        public UnityEngine.SceneManagement.Scene scene =>
            new UnityEngine.SceneManagement.Scene(!destroyed && InScene ? 1 : 0);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component; a behaviour gets Awake and OnEnable at once when the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transformField is RectTransform))
                {
                    return Engine.ReplaceTransform(this, new RectTransform());
                }
                return transformField;
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.go = this;
            components.Add(component);
            if (component is Behaviour b && Live)
            {
                Engine.Activate(b);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>This object's and its descendants' components, depth first, skipping inactive objects unless asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(this, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transformField.children.ToArray())
            {
                CollectInChildren(child.go, includeInactive, found);
            }
        }

        /// <summary>The first component of the type on this object or its ancestors.</summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transformField; !(t is null); t = t.parentField)
            {
                if (includeInactive || t.go.activeInHierarchy)
                {
                    T c = t.go.GetComponent<T>();
                    if (c != null)
                    {
                        return c;
                    }
                }
            }
            return default;
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transformField;

        public bool CompareTag(string tag) => go.CompareTag(tag);
        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        [NonSerialized] internal bool enabledField = true;
        /// <summary>Awake has run.</summary>
        [NonSerialized] internal bool awoken;
        /// <summary>OnEnable has run with no OnDisable since.</summary>
        [NonSerialized] internal bool enabledCalled;
        /// <summary>Start has run.</summary>
        [NonSerialized] internal bool startCalled;

        /// <summary>Setting it calls OnEnable or OnDisable when the object is active.</summary>
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value)
                {
                    return;
                }
                enabledField = value;
                if (!destroyed && go.Live && awoken)
                {
                    if (value)
                    {
                        Engine.Activate(this);
                    }
                    else
                    {
                        Engine.Deactivate(this, false);
                    }
                }
            }
        }

        public bool isActiveAndEnabled => enabledField && !destroyed && go.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield now; the frame loop resumes it after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (destroyed || !go.Live)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            Engine.coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }
    }

    public partial class ScriptableObject : Object
    {
        /// <summary>Creates the asset object and sends it Awake and OnEnable.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Send(so, "Awake");
            Engine.Send(so, "OnEnable");
            return so;
        }
    }

    public partial class YieldInstruction
    {
    }

    /// <summary>Resumes the coroutine once this many seconds of game time have passed.</summary>
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested) and what it waits for.</summary>
    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        private int yieldedFrame;
        private double resumeAt;
        private Coroutine waitingOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        /// <summary>True when its wait is over in this frame's coroutine pass.</summary>
        internal bool Ready =>
            !done && Time.frameCount > yieldedFrame && Engine.time >= resumeAt && (waitingOn == null || waitingOn.done);

        /// <summary>Steps the routine until it yields something to wait for, or ends.</summary>
        internal void Advance()
        {
            waitingOn = null;
            resumeAt = 0;
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Engine.Report(e);
                    done = true;
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        done = true;
                    }
                    continue;
                }
                yieldedFrame = Time.frameCount;
                switch (top.Current)
                {
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        resumeAt = Engine.time + wait.seconds;
                        return;
                    case Coroutine other:
                        waitingOn = other;
                        return;
                    default:
                        return;
                }
            }
        }
    }

    /// <summary>Game time as the frame loop advances it; in FixedUpdate, time and deltaTime are the fixed ones.</summary>
    public static partial class Time
    {
        public static float time => (float)(Engine.inFixedStep ? Engine.fixedTime : Engine.time);
        public static float deltaTime => Engine.inFixedStep ? fixedDeltaTime : Engine.deltaTime;
        public static float unscaledTime => (float)Engine.time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount => Engine.frameCount;

        /// <summary>Wall-clock seconds since the host started (or was last reset).</summary>
        public static float realtimeSinceStartup => (float)Engine.clock.Elapsed.TotalSeconds;
    }

    /// <summary>Writes to the console.</summary>
    public static partial class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    /// <summary>Assets the host registered by path (StandIn.Engine.AddResource), and every live object.</summary>
    public static partial class Resources
    {
        public static T Load<T>(string path) where T : Object =>
            Engine.resources.TryGetValue(path, out Object o) && o is T t && t != null ? t : null;

        /// <summary>The assets registered at the folder path or under it (all of them for an empty path).</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = path.TrimEnd('/');
            return Engine.resources
                .Where(kv => folder.Length == 0 || string.Equals(kv.Key, folder, StringComparison.OrdinalIgnoreCase) ||
                             kv.Key.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Value as T)
                .Where(t => t != null)
                .ToArray();
        }

        /// <summary>Every live object of the type: scene objects active or not, prefab assets, materials, scriptable objects.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.LiveObjects<T>().ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The one loaded scene (handle 1); handle 0 is the invalid scene of prefab assets.</summary>
    public partial struct Scene
    {
        private readonly int handle;

        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public bool IsValid() => handle != 0;
        public string name => handle != 0 ? Engine.SceneName : null;
    }
}

namespace UnityEngine
{
    /// <summary>Stand-in for Unity's Animator: the plug-in only looks it up by type.</summary>
    public partial class Animator : Behaviour
    {
    }
}
