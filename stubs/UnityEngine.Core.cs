// Stand-in for the engine's object model (UnityEngine): registered objects, deferred
// destruction, GameObjects with components, Awake on first activation, Instantiate, scenes
// and the frame loop. Nothing is drawn; EngineLoop.RunFrames is the stand-in-only call that
// a host uses to run frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model. Each constructed Object joins a live list that
    /// Resources, physics, scene loading and the frame loop scan. Destroy queues objects until
    /// EngineLoop.FlushDestroys runs at the end of a frame or on Reset. A GameObject keeps its
    /// Transform as component 0 and wakes components when they first become active in the
    /// hierarchy. Instantiate clones a hierarchy by reflection, and SceneManager builds the scenes
    /// registered with it.
    /// </summary>
    public class Object
    {
        private static int nextInstanceId;
        private static readonly List<Object> LiveObjects = new List<Object>();
        private readonly int instanceId;
        private string objectName;
        private bool destroyed;

        public Object()
        {
            instanceId = ++nextInstanceId;
            LiveObjects.Add(this);
        }

        public virtual string name { get { return objectName ?? string.Empty; } set { objectName = value; } }
        public int GetInstanceID() { return instanceId; }
        internal bool IsDestroyed => destroyed;
        internal static List<Object> Live => LiveObjects;

        /// <summary>Queues the object; it goes at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) EngineLoop.QueueDestroy(obj);
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            LiveObjects.Remove(this);
        }

        /// <summary>
        /// Given a child, this stub moves the child's whole root hierarchy into the
        /// DontDestroyOnLoad scene, whereas Unity accepts only root GameObjects or their components
        /// and otherwise warns and does nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject != null) gameObject.transform.root.gameObject.SetScene(SceneManager.DontDestroyOnLoadScene);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, parent, false);
        }

        /// <summary>
        /// Clones the whole hierarchy of a GameObject (or of a component's GameObject) with every
        /// component's fields; references to objects inside the copied hierarchy point at their
        /// copies, references to anything else are shared.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Unity can clone any Object, such as a ScriptableObject or a Material; this stub
            // throws for anything that is not a GameObject or a component.
            if (source == null) throw new ArgumentException("Only GameObjects and components can be cloned.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneObjects(source, null, map);
            foreach (KeyValuePair<object, object> pair in map.ToList())
            {
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, typeof(Component), map);
            }
            clone.name = source.name + "(Clone)";
            Vector3 position = source.transform.position;
            Quaternion rotation = source.transform.rotation;
            clone.transform.SetParent(parent, false);
            if (instantiateInWorldSpace)
            {
                clone.transform.position = position;
                clone.transform.rotation = rotation;
            }
            clone.SetActive(source.activeSelf);
            return (T)map[original];
        }

        private static GameObject CloneObjects(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            GameObject clone = source.transform is RectTransform
                ? new GameObject(source.name, typeof(RectTransform))
                : new GameObject(source.name);
            clone.SetActive(false);
            if (parent != null) clone.transform.SetParent(parent, false);
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (Component component in source.Components.Skip(1))
                map[component] = clone.AttachComponent(component.GetType(), false);
            foreach (Transform child in source.transform.Children.ToList())
                CloneObjects(child.gameObject, clone.transform, map);
            clone.SetActiveWithoutWake(parent != null && source.activeSelf);
            return clone;
        }

        private static void CopyFields(object source, object target, Type stopAt, Dictionary<object, object> map)
        {
            for (Type type = source.GetType(); type != null && type != stopAt && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field not marked NonSerialized is copied, private ones
                    // included, while Unity's clone copies only the fields it serializes (public
                    // or SerializeField) and leaves the rest as a new instance has them.
                    if ((field.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                    field.SetValue(target, Remap(field.GetValue(source), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Delegate) return value;
            if (value is Object engineObject)
                return map.TryGetValue(engineObject, out object copy) ? copy : engineObject;
            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int index = 0; index < array.Length; index++) copy.SetValue(Remap(array.GetValue(index), map), index);
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            if (type.IsClass && (type.Attributes & TypeAttributes.Serializable) != 0)
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, typeof(object), map);
                return copy;
            }
            return value;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aMissing = ReferenceEquals(a, null) || a.destroyed;
            bool bMissing = ReferenceEquals(b, null) || b.destroyed;
            if (aMissing || bMissing) return aMissing && bMissing;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object obj) { return !ReferenceEquals(obj, null) && !obj.destroyed; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return instanceId; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unlike Unity, this stub sends no Awake or OnEnable to the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public class Component : Object
    {
        private GameObject owner;
        private bool awoken;

        internal void Attach(GameObject gameObject) { owner = gameObject; }
        internal bool Awoken { get { return awoken; } set { awoken = value; } }

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get { return owner == null ? base.name : owner.name; } set { owner.name = value; } }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(false); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }

        internal override void DestroyNow()
        {
            if (IsDestroyed) return;
            if (awoken) EngineLoop.SendMessage(this, "OnDestroy");
            base.DestroyNow();
            if (owner != null && !(this is Transform)) owner.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Here enabled only gates Update and LateUpdate; unlike Unity, changing it sends no
        /// OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Unity refuses to start a coroutine on an inactive GameObject and logs an error; this
        /// stub runs it to its first yield regardless.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            coroutine.Resume();
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        private readonly IEnumerator routine;
        internal int ResumeFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            this.routine = routine;
        }

        /// <summary>Runs to the next yield; any yielded value waits one frame.</summary>
        internal void Resume()
        {
            bool running;
            try { running = routine.MoveNext(); }
            catch (Exception exception)
            {
                EngineLoop.LogException(exception);
                running = false;
            }
            EngineLoop.Running.Remove(this);
            if (!running) return;
            // Where Unity would wait out a WaitForSeconds or a nested coroutine, this stub still
            // resumes on the next frame.
            ResumeFrame = EngineLoop.FrameCount + 1;
            EngineLoop.Running.Add(this);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool selfActive = true;
        private Scene ownScene;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            ownScene = SceneManager.GetActiveScene();
            AttachComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), false);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        internal List<Component> Components => components;
        internal void SetScene(Scene scene) { ownScene = scene; }
        internal void SetActiveWithoutWake(bool value) { selfActive = value; }

        public Transform transform => (Transform)components[0];
        public Scene scene => ReferenceEquals(transform.parent, null) ? ownScene : transform.root.gameObject.ownScene;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy =>
            selfActive && (ReferenceEquals(transform.parent, null) || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            if (activeInHierarchy) EngineLoop.WakeHierarchy(this);
        }

        internal Component AttachComponent(Type type, bool wake)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            if (wake && activeInHierarchy) EngineLoop.Wake(component);
            return component;
        }

        public Component AddComponent(Type type) { return AttachComponent(type, true); }
        public T AddComponent<T>() where T : Component { return (T)AttachComponent(typeof(T), true); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.Children) child.gameObject.CollectInChildren(found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; !ReferenceEquals(current, null); current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal override void DestroyNow()
        {
            if (IsDestroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component component in components.Skip(1).Reverse().ToList()) component.DestroyNow();
            transform.SetParent(null, false);
            transform.DestroyTransform();
            base.DestroyNow();
        }
    }

    /// <summary>Fixed-step frames: Time, Update, coroutines, LateUpdate, then the frame's destroys.</summary>
    public static class EngineLoop
    {
        /// <summary>
        /// Time.deltaTime is this fixed 0.1 every frame in this stub, whereas Unity measures the
        /// real time between frames.
        /// </summary>
        public const float FrameStep = 0.1f;
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        public static int FrameCount { get; private set; }

        public static void RunFrames(int count = 1)
        {
            for (int frame = 0; frame < count; frame++)
            {
                FrameCount++;
                Time.Advance(FrameStep);
                SendToBehaviours("Update");
                foreach (Coroutine coroutine in Running.ToList())
                {
                    if (coroutine.ResumeFrame > FrameCount || !Running.Contains(coroutine)) continue;
                    if (coroutine.Owner == null || !coroutine.Owner.gameObject.activeInHierarchy)
                        Running.Remove(coroutine);
                    else coroutine.Resume();
                }
                SendToBehaviours("LateUpdate");
                FlushDestroys();
            }
        }

        /// <summary>Destroys every live object, as a fresh start of the program does.</summary>
        public static void Reset()
        {
            FlushDestroys();
            foreach (GameObject gameObject in Object.Live.OfType<GameObject>().ToList())
            {
                if (ReferenceEquals(gameObject.transform.parent, null)) gameObject.DestroyNow();
            }
            foreach (Object leftover in Object.Live.ToList()) leftover.DestroyNow();
            Running.Clear();
        }

        internal static void QueueDestroy(Object obj) { PendingDestroy.Add(obj); }

        internal static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                Object next = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                next.DestroyNow();
            }
        }

        /// <summary>
        /// This stub only ever sends Awake, Update, LateUpdate and OnDestroy; Unity's Start,
        /// OnEnable, OnDisable, FixedUpdate and other messages are never called.
        /// </summary>
        private static void SendToBehaviours(string message)
        {
            foreach (Behaviour behaviour in Object.Live.OfType<Behaviour>().ToList())
            {
                if (behaviour.IsDestroyed || !behaviour.Awoken || !behaviour.enabled ||
                    !behaviour.gameObject.activeInHierarchy) continue;
                SendMessage(behaviour, message);
            }
        }

        internal static void WakeHierarchy(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy) return;
            foreach (Component component in gameObject.Components.ToList()) Wake(component);
            foreach (Transform child in gameObject.transform.Children.ToList()) WakeHierarchy(child.gameObject);
        }

        internal static void Wake(Component component)
        {
            if (component.Awoken || component.IsDestroyed) return;
            component.Awoken = true;
            SendMessage(component, "Awake");
        }

        /// <summary>Calls a parameterless message method, private or public, declared anywhere in the type's chain.</summary>
        internal static void SendMessage(Component target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; current != null && method == null; current = current.BaseType)
                {
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException exception) { LogException(exception.InnerException); }
        }

        internal static void LogException(Exception exception)
        {
            Console.Out.WriteLine("[Engine] Exception: " + exception);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void Advance(float step)
        {
            deltaTime = step;
            unscaledTime += step;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live.OfType<T>().ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Object.Live.Where(type.IsInstanceOfType).ToArray();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int sceneHandle;
        private readonly string sceneName;
        internal Scene(int handle, string name) { sceneHandle = handle; sceneName = name; }
        public int handle => sceneHandle;
        public string name => sceneName;
        public bool IsValid() { return sceneHandle != 0; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();
        private static int nextHandle = 2;
        private static Scene activeScene = new Scene(nextHandle++, "Startup");
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(1, "DontDestroyOnLoad");

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() { return activeScene; }

        /// <summary>Stand-in only: what a scene holds, as the build's scene list would.</summary>
        public static void RegisterScene(string name, Action build) { Builders[name] = build; }

        /// <summary>Replaces the loaded scene: its objects go, the new scene's are built, then sceneLoaded is raised.</summary>
        public static void LoadScene(string sceneName)
        {
            // Unity logs an error for a scene missing from the build and loads a scene at the next
            // frame; this stub throws, and it swaps scenes at once, destroying the old roots
            // immediately rather than through the destroy queue.
            if (!Builders.TryGetValue(sceneName, out Action build))
                throw new ArgumentException("Scene '" + sceneName + "' is not in the build.");
            int oldHandle = activeScene.handle;
            foreach (GameObject gameObject in Object.Live.OfType<GameObject>().ToList())
            {
                if (!gameObject.IsDestroyed && ReferenceEquals(gameObject.transform.parent, null) &&
                    gameObject.scene.handle == oldHandle) gameObject.DestroyNow();
            }
            activeScene = new Scene(nextHandle++, sceneName);
            build();
            sceneLoaded?.Invoke(activeScene, LoadSceneMode.Single);
        }
    }
}
