// Stand-in for the Unity engine's objects and player loop, not the engine: only what the plug-in,
// the example and the tests call. Engine is not Unity's: it plays the loop that the engine runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        internal bool destroyed;

        public virtual string name { get; set; }

        // A destroyed or missing object reads as false, as in Unity.
        public static implicit operator bool(Object exists) => exists != null && !exists.destroyed;

        // The copy keeps the original's name, active state and local pose under the new parent.
        public static GameObject Instantiate(GameObject original, Transform parent) {
            // The copy gets no components and no children, and it keeps the name unchanged,
            // whereas Unity's Instantiate copies the whole hierarchy and appends "(Clone)".
            var copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            copy.transform.parent = parent;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            return copy;
        }

        /// <summary>
        /// Destroy takes effect at once here, while Unity waits until the end of the frame. A
        /// GameObject here is only marked; its components and children stay registered and keep
        /// getting messages, unlike Unity, which destroys them with it.
        /// </summary>
        public static void Destroy(Object obj) {
            if (obj is Component component) {
                component.gameObject.components.Remove(component);
                Engine.components.Remove(component);
                if (component is MonoBehaviour b) {
                    if (b.enabled && b.gameObject.activeInHierarchy) {
                        b.Send("OnDisable");
                    }
                    b.Send("OnDestroy");
                }
            }
            obj.destroyed = true;
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This only sets the flag and sends neither OnEnable nor OnDisable, both of which Unity
        /// sends.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        // Awake runs at once, as in Unity.
        public Component AddComponent(Type componentType) {
            // Only Awake is sent, even when the object is inactive; Unity also sends OnEnable and
            // holds Awake back until the object is active.
            var c = (Component)Activator.CreateInstance(componentType);
            c.gameObject = this;
            components.Add(c);
            Engine.components.Add(c);
            (c as MonoBehaviour)?.Send("Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found) {
            if (!includeInactive && !t.gameObject.activeInHierarchy) {
                return;
            }
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform child in t.children) {
                Collect(child, includeInactive, found);
            }
        }
    }

    public class Transform : Component {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        // Setting the parent keeps the world pose, as Unity's setter does.
        public Transform parent {
            get => parentTransform;
            set {
                Vector3 p = position;
                Quaternion r = rotation;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                SetPositionAndRotation(p, r);
            }
        }

        public Vector3 position {
            get => parentTransform ? parentTransform.position + parentTransform.rotation * localPosition : localPosition;
            set => localPosition = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position) : value;
        }

        public Quaternion rotation {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        // Unity's order: roll about z, then pitch about x, then yaw about y; each in [0, 360).
        public Vector3 localEulerAngles {
            get {
                Vector3 f = localRotation * new Vector3(0f, 0f, 1f);
                Vector3 r = localRotation * new Vector3(1f, 0f, 0f);
                Vector3 u = localRotation * Vector3.up;
                return new Vector3(Degrees(Math.Asin(Mathf.Clamp(-f.y, -1f, 1f))), Degrees(Math.Atan2(f.x, f.z)), Degrees(Math.Atan2(r.y, u.y)));
            }
        }

        private static float Degrees(double radians) => (float)((radians * 180.0 / Math.PI + 360.0) % 360.0);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) {
            this.rotation = rotation;
            this.position = position;
        }
    }

    public class MonoBehaviour : Component {
        private static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        internal bool started;
        private bool isEnabled = true;

        public bool enabled {
            get => isEnabled;
            // Enabling sends no OnEnable here, unlike Unity.
            set {
                if (isEnabled && !value && gameObject.activeInHierarchy) {
                    Send("OnDisable");
                }
                isEnabled = value;
            }
        }

        // Messages are found by name, private ones included, as the engine finds them.
        internal void Send(string message) {
            Type type = GetType();
            string key = type.FullName + "." + message;
            if (!messages.TryGetValue(key, out MethodInfo method)) {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType) {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[key] = method;
            }
            method?.Invoke(this, null);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrderAttribute : Attribute {
        public DefaultExecutionOrderAttribute(int order) {
            this.order = order;
        }

        public int order { get; }
    }

    public static class Time {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    public enum KeyCode { F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public static class Debug {
        public static void Log(object message) => Console.WriteLine(message);
    }

    // Not Unity's: the loop that the engine runs, for the example and the tests to step.
    public static class Engine {
        internal static readonly List<Component> components = new List<Component>();

        internal static List<T> Live<T>() where T : Component {
            return components.OfType<T>().Where(c => c.gameObject.activeInHierarchy).ToList();
        }

        // Reads as GetKeyDown through the next frame.
        public static void Press(KeyCode key) => Input.pressed.Add(key);

        // One frame: one fixed step, then Update and LateUpdate.
        public static void Frame() {
            Time.deltaTime = Time.fixedDeltaTime;
            Send("FixedUpdate");
            Send("Update");
            Send("LateUpdate");
            Input.pressed.Clear();
        }

        // By execution order, then by when they were added; those added meanwhile join the next pass.
        private static void Send(string message) {
            List<MonoBehaviour> behaviours = Live<MonoBehaviour>().OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0).ToList();
            foreach (MonoBehaviour b in behaviours) {
                if (!b || !b.enabled) {
                    continue;
                }
                if (!b.started) {
                    b.started = true;
                    b.Send("Start");
                }
                b.Send(message);
            }
        }

        // Back to an empty scene; each object is destroyed, so behaviours unhook what they hooked.
        public static void Reset() {
            foreach (Component c in components.ToArray()) {
                Object.Destroy(c);
            }
            Input.pressed.Clear();
        }
    }
}
