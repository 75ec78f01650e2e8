// Stand-in for the Unity player loop (host side, namespace StandIn): the registry of live objects,
// behaviour messages found by reflection, destruction, Instantiate's copying, and the frame loop
// (fixed steps, Start, Update, coroutines, LateUpdate, rendering, OnGUI, end-of-frame destroys).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using UnityEngine;
using UnityEngine.InputSystem;
using UObject = UnityEngine.Object;

namespace StandIn
{
    public static partial class Engine
    {
        /// <summary>Exceptions thrown by behaviours' messages and coroutines (logged, the loop goes on).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>The name of the one loaded scene.</summary>
        public static string SceneName { get; } = "Level_0";

        internal static double time;
        internal static double fixedTime;
        internal static float deltaTime;
        internal static int frameCount;
        internal static bool inFixedStep;
        internal static readonly Stopwatch clock = Stopwatch.StartNew();

        private static readonly List<UObject> registry = new List<UObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<UObject, double>> pendingDestroys = new List<KeyValuePair<UObject, double>>();
        internal static readonly Dictionary<string, UObject> resources = new Dictionary<string, UObject>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<(Type, string, bool), MethodInfo> messages = new Dictionary<(Type, string, bool), MethodInfo>();

        /// <summary>Destroys every object (OnDisable and OnDestroy run), forgets resources, and resets time, random and keys.</summary>
        public static void Reset()
        {
            foreach (GameObject g in LiveObjects<GameObject>().Where(g => g.transform.parent is null).ToArray())
            {
                DestroyNow(g);
            }
            foreach (UObject o in registry)
            {
                o.destroyed = true;
            }
            registry.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            resources.Clear();
            time = 0;
            fixedTime = 0;
            deltaTime = 0f;
            frameCount = 0;
            inFixedStep = false;
            Time.fixedDeltaTime = 0.02f;
            clock.Restart();
            // Random gets the fixed seed 0 on every reset, so its sequence repeats from reset to
            // reset; Unity seeds it differently on each run.
            UnityEngine.Random.generator = new System.Random(0);
            Keyboard.current.ResetKeys();
            Exceptions.Clear();
        }

        /// <summary>Runs one frame of the given length.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            frameCount++;
            Engine.deltaTime = deltaTime;
            time += deltaTime;
            Keyboard.current.BeginFrame();
            RunStarts();
            float fixedStep = Time.fixedDeltaTime;
            // Fixed steps catch up with no limit per frame, so a 1-second frame with the default
            // 0.02 step runs 50 FixedUpdate calls here; Unity caps the game time one frame can
            // advance by Time.maximumDeltaTime, so it runs fewer.
            while (fixedStep > 0f && fixedTime + fixedStep <= time + 1e-9)
            {
                fixedTime += fixedStep;
                inFixedStep = true;
                try
                {
                    SendToBehaviours("FixedUpdate");
                    Guard(() => PhysicsWorld.Step(fixedStep));
                }
                finally
                {
                    inFixedStep = false;
                }
            }
            RunStarts();
            SendToBehaviours("Update");
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done)
                {
                    continue;
                }
                if (c.owner.destroyed || !c.owner.gameObject.Live)
                {
                    c.done = true;
                }
                else if (c.Ready)
                {
                    c.Advance();
                }
            }
            SendToBehaviours("LateUpdate");
            Guard(RenderWorld.RenderFrame);
            SendToBehaviours("OnGUI");
            // Delayed destroys are carried out only here, after LateUpdate, rendering and OnGUI,
            // so those phases still see objects destroyed earlier in the frame; Unity completes
            // them after the Update loop and before rendering.
            foreach (KeyValuePair<UObject, double> pending in pendingDestroys.ToArray())
            {
                if (pending.Value <= time)
                {
                    pendingDestroys.Remove(pending);
                    DestroyNow(pending.Key);
                }
            }
            registry.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.done);
            Keyboard.current.EndFrame();
        }

        /// <summary>Runs frames at the given rate for this many seconds of game time.</summary>
        public static void Run(float seconds, int fps = 60)
        {
            int frames = (int)Math.Round(seconds * fps);
            for (int i = 0; i < frames; i++)
            {
                Step(1f / fps);
            }
        }

        /// <summary>Holds the key down for the next frame (wasPressedThisFrame in that frame).</summary>
        public static void PressKey(Key key) => Keyboard.current.Press(key);

        /// <summary>Registers an asset for Resources.Load/LoadAll; a root GameObject becomes a prefab (out of the scene).</summary>
        public static void AddResource(string path, UObject asset)
        {
            resources[path] = asset;
            if (asset is GameObject g && g.transform.parent is null && !g.isAsset)
            {
                bool before = g.Live;
                g.isAsset = true;
                ApplyLiveChange(g, before);
            }
        }

        /// <summary>
        /// Calls the named method (with no parameter, or one taking the argument) on every behaviour of the
        /// object, enabled or not, as Unity sends collision messages.
        /// </summary>
        public static void SendMessage(GameObject target, string method, object argument)
        {
            foreach (MonoBehaviour b in target.GetComponents<MonoBehaviour>())
            {
                MethodInfo m = FindMessage(b.GetType(), method, argument?.GetType());
                if (m != null)
                {
                    Invoke(b, m, m.GetParameters().Length == 0 ? null : new[] { argument });
                }
            }
        }

        internal static void Report(Exception e)
        {
            Exceptions.Add(e);
            UnityEngine.Debug.LogException(e);
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        internal static void Register(UObject o)
        {
            registry.Add(o);
            if (o is MonoBehaviour b)
            {
                behaviours.Add(b);
            }
        }

        internal static IEnumerable<T> LiveObjects<T>() where T : UObject =>
            registry.OfType<T>().Where(o => !o.destroyed);

        /// <summary>In the scene (not an asset) and, unless inactive ones are included, active in the hierarchy.</summary>
        internal static bool InScene(UObject o, bool includeInactive)
        {
            GameObject g = o is Component c ? c.gameObject : o as GameObject;
            if (g is null)
            {
                return true;
            }
            return g.InScene && (includeInactive || g.activeInHierarchy);
        }

        // ---- messages ----

        private static MethodInfo FindMessage(Type type, string name, Type argument = null)
        {
            if (messages.TryGetValue((type, name, argument != null), out MethodInfo cached))
            {
                return cached;
            }
            MethodInfo found = null;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(UObject); t = t.BaseType)
            {
                found = t.GetMethods(flags).FirstOrDefault(m => m.Name == name && !m.IsGenericMethod &&
                    (m.GetParameters().Length == 0 || m.GetParameters().Length == 1 && argument != null &&
                     m.GetParameters()[0].ParameterType.IsAssignableFrom(argument)));
                if (found != null)
                {
                    break;
                }
            }
            messages[(type, name, argument != null)] = found;
            return found;
        }

        private static void Invoke(UObject target, MethodInfo method, object[] args)
        {
            try
            {
                object result = method.Invoke(target, args);
                if (result is IEnumerator routine && target is MonoBehaviour b)
                {
                    b.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException ?? e);
            }
        }

        /// <summary>Sends a message with no argument (Awake, OnEnable...) to a behaviour or scriptable object.</summary>
        internal static void Send(UObject target, string name)
        {
            if (!(target is MonoBehaviour) && !(target is ScriptableObject))
            {
                return;
            }
            MethodInfo m = FindMessage(target.GetType(), name);
            if (m != null && m.GetParameters().Length == 0)
            {
                Invoke(target, m, null);
            }
        }

        private static void SendToBehaviours(string name)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.destroyed && b.enabledCalled && b.startCalled)
                {
                    Send(b, name);
                }
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.destroyed && b.enabledCalled && !b.startCalled)
                {
                    b.startCalled = true;
                    Send(b, "Start");
                }
            }
        }

        /// <summary>Awake (once) and, if enabled, OnEnable, for a behaviour on a live object.</summary>
        internal static void Activate(Behaviour b)
        {
            if (b.destroyed || !b.gameObject.Live)
            {
                return;
            }
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            if (b.enabledField && !b.enabledCalled && !b.destroyed && b.gameObject.Live)
            {
                b.enabledCalled = true;
                Send(b, "OnEnable");
            }
        }

        internal static void Deactivate(Behaviour b, bool objectInactive)
        {
            if (b.enabledCalled)
            {
                b.enabledCalled = false;
                Send(b, "OnDisable");
            }
            if (objectInactive)
            {
                StopCoroutines(b);
            }
        }

        private static void StopCoroutines(Behaviour b)
        {
            foreach (Coroutine c in coroutines)
            {
                if (ReferenceEquals(c.owner, b))
                {
                    c.done = true;
                }
            }
        }

        /// <summary>After an activity change of the object, sends Awake/OnEnable or OnDisable down the active hierarchy.</summary>
        internal static void ApplyLiveChange(GameObject g, bool wasLive)
        {
            bool live = g.Live;
            if (live != wasLive)
            {
                Walk(g, live);
            }
        }

        private static void Walk(GameObject g, bool live)
        {
            foreach (Component c in g.components.ToArray())
            {
                if (c is Behaviour b)
                {
                    if (live)
                    {
                        Activate(b);
                    }
                    else
                    {
                        Deactivate(b, true);
                    }
                }
            }
            foreach (Transform child in g.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    Walk(child.gameObject, live);
                }
            }
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(UObject o, float delay) =>
            pendingDestroys.Add(new KeyValuePair<UObject, double>(o, time + Math.Max(0f, delay)));

        internal static void DestroyNow(UObject o)
        {
            if (o.destroyed)
            {
                return;
            }
            switch (o)
            {
                case GameObject g:
                    if (g.Live)
                    {
                        Walk(g, false);
                    }
                    SendDestroy(g);
                    g.transform.parentField?.children.Remove(g.transform);
                    g.transform.parentField = null;
                    MarkDestroyed(g);
                    break;
                case Transform _:
                    UnityEngine.Debug.LogError("Destroying the transform component is not permitted: destroy the game object instead.");
                    break;
                case Component c:
                    if (c is Behaviour b)
                    {
                        Deactivate(b, true);
                        if (b.awoken)
                        {
                            Send(b, "OnDestroy");
                        }
                    }
                    c.destroyed = true;
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    Send(o, "OnDestroy");
                    o.destroyed = true;
                    break;
            }
        }

        private static void SendDestroy(GameObject g)
        {
            foreach (Component c in g.components.ToArray())
            {
                if (c is Behaviour b && b.awoken)
                {
                    Send(b, "OnDestroy");
                }
            }
            foreach (Transform child in g.transform.children.ToArray())
            {
                SendDestroy(child.gameObject);
            }
        }

        private static void MarkDestroyed(GameObject g)
        {
            g.destroyed = true;
            foreach (Component c in g.components)
            {
                c.destroyed = true;
                if (c is Behaviour b)
                {
                    StopCoroutines(b);
                }
            }
            foreach (Transform child in g.transform.children)
            {
                MarkDestroyed(child.gameObject);
            }
        }

        /// <summary>Swaps a GameObject's Transform for a RectTransform, keeping its pose, parent and children.</summary>
        internal static RectTransform ReplaceTransform(GameObject g, RectTransform rt)
        {
            Transform old = g.transform;
            rt.go = g;
            rt.localPositionField = old.localPositionField;
            rt.localRotationField = old.localRotationField;
            rt.localScaleField = old.localScaleField;
            rt.parentField = old.parentField;
            if (!(old.parentField is null))
            {
                List<Transform> siblings = old.parentField.children;
                siblings[siblings.IndexOf(old)] = rt;
            }
            foreach (Transform child in old.children)
            {
                child.parentField = rt;
                rt.children.Add(child);
            }
            g.components[0] = rt;
            g.transformField = rt;
            old.destroyed = true;
            return rt;
        }

        // ---- Instantiate ----

        /// <summary>
        /// Copies an object. A GameObject or Component copies the whole GameObject hierarchy with its
        /// components' fields; references to objects inside the copied hierarchy point to the copies.
        /// </summary>
        internal static UObject Clone(UObject original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = (UObject)original.ShallowCopy();
                copy.instanceId = UObject.NextInstanceId();
                copy.destroyed = false;
                Register(copy);
                copy.name = original.name + "(Clone)";
                CopyFields(original, copy, new Dictionary<UObject, UObject> { [original] = copy });
                Send(copy, "Awake");
                Send(copy, "OnEnable");
                return copy;
            }
            GameObject sourceRoot = original is Component oc ? oc.gameObject : (GameObject)original;
            var map = new Dictionary<UObject, UObject>();
            GameObject root = CloneTree(sourceRoot, map);
            root.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<UObject, UObject> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
            Transform t = root.transform;
            Transform source = sourceRoot.transform;
            if (!(parent is null))
            {
                t.parentField = parent;
                parent.children.Add(t);
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent is null || worldSpace)
            {
                t.position = source.position;
                t.rotation = source.rotation;
                if (!(parent is null))
                {
                    Vector3 s = source.lossyScale;
                    Vector3 ps = parent.lossyScale;
                    t.localScaleField = new Vector3(ps.x != 0f ? s.x / ps.x : 0f, ps.y != 0f ? s.y / ps.y : 0f, ps.z != 0f ? s.z / ps.z : 0f);
                }
            }
            root.isAsset = false;
            ApplyLiveChange(root, false);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<UObject, UObject> map)
        {
            var g = new GameObject(source.name, source.transform.GetType(), true)
            {
                layer = source.layer,
                tag = source.tag,
            };
            g.activeSelfField = source.activeSelf;
            map[source] = g;
            Transform st = source.transform;
            Transform t = g.transform;
            map[st] = t;
            t.localPositionField = st.localPositionField;
            t.localRotationField = st.localRotationField;
            t.localScaleField = st.localScaleField;
            foreach (Component c in source.components.ToArray())
            {
                if (c is Transform || c.destroyed)
                {
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = g;
                g.components.Add(copy);
                map[c] = copy;
                if (c is Behaviour b)
                {
                    ((Behaviour)copy).enabledField = b.enabledField;
                }
            }
            foreach (Transform child in st.children.ToArray())
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.isAsset = false;
                childCopy.transform.parentField = t;
                t.children.Add(childCopy.transform);
            }
            return g;
        }

        private static bool IsEngineBase(Type t) =>
            t == typeof(UObject) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) ||
            t == typeof(ScriptableObject) || t == typeof(GameObject) || t == typeof(Transform) || t == typeof(RectTransform);

        /// <summary>Copies the instance fields declared below the engine's base classes ([NonSerialized] ones are left).</summary>
        private static void CopyFields(UObject source, UObject target, Dictionary<UObject, UObject> map)
        {
            var visited = new Dictionary<object, object>(ReferenceComparer.Instance);
            for (Type t = source.GetType(); t != null && !IsEngineBase(t); t = t.BaseType)
            {
                CopyDeclaredFields(t, source, target, map, visited);
            }
        }

        private static void CopyDeclaredFields(Type t, object source, object target, Dictionary<UObject, UObject> map, Dictionary<object, object> visited)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (FieldInfo f in t.GetFields(flags))
            {
                // Every instance field not marked [NonSerialized] is copied, private ones
                // included; Unity's Instantiate copies only fields its serializer handles (public
                // or [SerializeField]), so private plain fields keep their initial values in a
                // Unity clone.
                if (!f.IsNotSerialized)
                {
                    f.SetValue(target, CopyValue(f.GetValue(source), map, visited));
                }
            }
        }

        /// <summary>
        /// A value as the copy holds it: engine objects re-pointed into the copy, arrays, lists, dictionaries
        /// and [Serializable] classes copied, anything else shared.
        /// </summary>
        private static object CopyValue(object value, Dictionary<UObject, UObject> map, Dictionary<object, object> visited)
        {
            if (value == null)
            {
                return null;
            }
            if (value is UObject uo)
            {
                return map.TryGetValue(uo, out UObject mapped) ? mapped : uo;
            }
            Type type = value.GetType();
            // Delegates are shared between original and copy here; Unity does not serialize
            // delegates, so a clone starts without them.
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate || type.IsPointer)
            {
                return value;
            }
            if (type.IsValueType)
            {
                if (!HasReferences(type))
                {
                    return value;
                }
                for (Type t = type; t != null && t != typeof(ValueType); t = t.BaseType)
                {
                    CopyDeclaredFields(t, value, value, map, visited);
                }
                return value;
            }
            // An object reached from several fields becomes one shared copy here; Unity serializes
            // plain [Serializable] classes by value, so there each field gets its own copy.
            if (visited.TryGetValue(value, out object done))
            {
                return done;
            }
            if (value is Array array)
            {
                if (array.Rank != 1)
                {
                    return array.Clone();
                }
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                visited[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map, visited), i);
                }
                return copy;
            }
            // Dictionaries and other generic collections with a matching Add are copied here;
            // Unity's serializer handles only arrays and List<T>, leaving a clone's other
            // collections at their initial values.
            if (type.IsGenericType && type.GetConstructor(Type.EmptyTypes) != null)
            {
                if (value is IDictionary dictionary)
                {
                    var copy = (IDictionary)Activator.CreateInstance(type);
                    visited[value] = copy;
                    foreach (DictionaryEntry e in dictionary)
                    {
                        copy[CopyValue(e.Key, map, visited)] = CopyValue(e.Value, map, visited);
                    }
                    return copy;
                }
                MethodInfo add = type.GetMethod("Add", BindingFlags.Instance | BindingFlags.Public, null, type.GetGenericArguments(), null);
                if (value is IEnumerable items && add != null)
                {
                    object copy = Activator.CreateInstance(type);
                    visited[value] = copy;
                    foreach (object item in items)
                    {
                        add.Invoke(copy, new[] { CopyValue(item, map, visited) });
                    }
                    return copy;
                }
            }
            if (type.IsSerializable)
            {
                object copy = FormatterServices.GetUninitializedObject(type);
                visited[value] = copy;
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    CopyDeclaredFields(t, value, copy, map, visited);
                }
                return copy;
            }
            // Other class instances are shared with the original; Unity does not serialize them,
            // so a clone's field keeps its initial value.
            return value;
        }

        private static readonly Dictionary<Type, bool> referenceHolders = new Dictionary<Type, bool>();

        /// <summary>True for a struct with a field that may hold a reference (so its copy needs re-pointing).</summary>
        private static bool HasReferences(Type type)
        {
            if (type.IsPrimitive || type.IsEnum)
            {
                return false;
            }
            if (!type.IsValueType)
            {
                return true;
            }
            if (!referenceHolders.TryGetValue(type, out bool holds))
            {
                referenceHolders[type] = false;
                holds = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Any(f => HasReferences(f.FieldType));
                referenceHolders[type] = holds;
            }
            return holds;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
