// Stand-in for the Unity engine: objects and their copies, components and their lifecycle, transforms, input, time and the frame driver that the host calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine {
    public class Object : Il2CppObjectBase {
        internal static readonly List<Object> Live = new();
        private static int lastId;
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly MethodInfo ShallowCopy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        [NonSerialized] private int id;
        [NonSerialized] internal bool destroyed;

        public Object() { Register(); }
        public Object(IntPtr pointer) : this() { }

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        private void Register() {
            id = ++lastId;
            Live.Add(this);
        }

        /// <summary>
        /// Destroying here calls no OnDisable or OnDestroy on behaviours, unlike Unity.
        /// </summary>
        internal virtual void DestroyNow() {
            destroyed = true;
            Live.Remove(this);
        }

        public static void Destroy(Object obj) {
            if (obj is not null) Engine.Doomed.Add(obj);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
            => Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>
        /// Copies the object with its children and components. Fields that point into the copied
        /// tree point to the copy; arrays, lists and plain data are copied; [NonSerialized] fields,
        /// such as runtime listeners, start fresh.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var sources = new List<Object>();
            Collect(original, map, sources);
            foreach (var source in sources) CopyFields(source, map[source], map);
            foreach (var source in sources) ((Object)map[source]).Register();

            var copy = (GameObject)map[original];
            copy.transform.Attach(parent);
            if (worldPositionStays) copy.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);
            if (copy.activeInHierarchy) Engine.Activate(copy);
            return copy;
        }

        private static void Collect(GameObject obj, Dictionary<object, object> map, List<Object> sources) {
            map[obj] = ShallowCopy.Invoke(obj, null);
            sources.Add(obj);
            foreach (var component in obj.components) {
                map[component] = ShallowCopy.Invoke(component, null);
                sources.Add(component);
            }
            foreach (var child in obj.transform.children) Collect(child.gameObject, map, sources);
        }

        private static void CopyFields(object source, object copy, Dictionary<object, object> map) {
            for (var type = source.GetType(); type != null; type = type.BaseType) {
                foreach (var field in type.GetFields(Fields)) {
                    // Every field along the class chain that is not [NonSerialized] is copied,
                    // private ones too, and plain class instances are deep-copied whether or not
                    // they are [Serializable]. Unity copies only serialized fields (public or
                    // [SerializeField]) of serializable types and leaves the other fields at their
                    // initial values.
                    field.SetValue(copy, field.IsNotSerialized ? Fresh(field.FieldType) : Remap(field.GetValue(source), map));
                }
            }
        }

        private static object Fresh(Type type)
            => type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : null;

        private static object Remap(object value, Dictionary<object, object> map) {
            if (value is null) return null;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            var type = value.GetType();
            if (value is Object || value is string || value is Delegate || value is MemberInfo || type.IsPrimitive || type.IsEnum) return value;
            if (value is Array array) {
                var arrayCopy = (Array)array.Clone();
                if (type.GetElementType().IsPrimitive) return arrayCopy;
                map[value] = arrayCopy;
                for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                return arrayCopy;
            }
            var copy = ShallowCopy.Invoke(value, null);
            if (!type.IsValueType) map[value] = copy;
            CopyFields(value, copy, map);
            return copy;
        }

        private static bool IsNull(Object obj) => obj is null || obj.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    }

    public sealed class GameObject : Object {
        internal List<Component> components = new();
        private bool active = true;

        /// <summary>
        /// Naming typeof(RectTransform) gives the object a RectTransform instead of a Transform.
        /// </summary>
        public GameObject(string name, params Type[] components) {
            this.name = name;
            // Only RectTransform is looked for in the list and no other listed type is added,
            // while Unity adds every component type passed here.
            transform = (Transform)Add(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
        }

        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            // Deactivating calls no OnDisable here, whereas Unity calls it on the enabled
            // behaviours that leave the active hierarchy.
            if (!was && activeInHierarchy) Engine.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)Add(typeof(T));

        private Component Add(Type type) {
            if (type.Assembly != typeof(Object).Assembly && !ClassInjector.Registered.Contains(type)) {
                throw new NotSupportedException(type.FullName + " was not registered with ClassInjector");
            }
            var component = (Component)(type.GetConstructor(Type.EmptyTypes) != null
                ? Activator.CreateInstance(type) : Activator.CreateInstance(type, IntPtr.Zero));
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour && activeInHierarchy) Engine.Wake(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            var found = new List<T>();
            Gather(found, includeInactive);
            return found.ToArray();
        }

        private void Gather<T>(List<T> found, bool includeInactive) {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Gather(found, includeInactive);
        }

        internal override void DestroyNow() {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (var component in components.ToList()) component.DestroyNow();
            transform.parent?.children.Remove(transform);
            base.DestroyNow();
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive) {
            for (var t = transform; t is not null; t = t.parent) {
                var found = t.GetComponent<T>();
                if (found is not null && (includeInactive || t.gameObject.activeInHierarchy)) return found;
            }
            return default;
        }

        internal override void DestroyNow() {
            if (destroyed) return;
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component {
        [NonSerialized] internal bool awoken, started;

        /// <summary>
        /// Setting enabled only stores the flag; Unity's setter also calls OnEnable or OnDisable
        /// when the object is active in the hierarchy.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) { }
    }

    public class Transform : Component {
        private Transform parentTransform;
        internal List<Transform> children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new(1f, 1f, 1f);

        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays) {
            var (worldPosition, worldRotation) = (position, rotation);
            parentTransform?.children.Remove(this);
            Attach(newParent);
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
        }

        internal void Attach(Transform newParent) {
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index) {
            if (parentTransform is null) return;
            var siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform other) {
            for (var t = this; t is not null; t = t.parentTransform) {
                if (ReferenceEquals(t, other)) return true;
            }
            return false;
        }

        public Vector3 position {
            // World position ignores localScale here; Unity's world position also scales each
            // local offset by the parents' scale.
            get => parentTransform is null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition;
            set => localPosition = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
        }

        public Quaternion rotation {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation) {
            position = newPosition;
            rotation = newRotation;
        }
    }

    public class RectTransform : Transform { }

    public struct Vector3 {
        public float x, y, z;

        public Vector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    public struct Quaternion {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v) {
            var r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public static class Mathf {
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    public enum KeyCode { F7, F8 }

    public static class Input {
        public static bool GetKeyDown(KeyCode key) => Engine.Pressed.Contains(key);
    }

    public static class Time {
        public static float unscaledDeltaTime { get; internal set; }
    }

    public sealed class Camera : Behaviour {
        /// <summary>
        /// Takes the first active, enabled camera in creation order without checking any tag;
        /// Unity's Camera.main returns an enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public static class Resources {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    /// <summary>
    /// The frame driver: the host presses keys and steps frames; the speaker output is kept at
    /// 48 kHz.
    /// </summary>
    public static class Engine {
        public const int OutputRate = 48000;
        public static readonly List<float> Speaker = new();
        internal static readonly HashSet<KeyCode> Pressed = new();
        internal static readonly List<Object> Doomed = new();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        private static double before, now;

        public static void Press(KeyCode key) => Pressed.Add(key);

        public static void Frame(float dt) {
            before = now;
            now += dt;
            Time.unscaledDeltaTime = dt;
            Microphone.Advance();
            AudioSource.Advance();

            var behaviours = Object.Live.OfType<Behaviour>().ToList();
            foreach (var b in behaviours) {
                if (!b.started && Runs(b)) {
                    b.started = true;
                    Call(b, "Start");
                }
            }
            foreach (var b in behaviours) if (Runs(b)) Call(b, "Update");
            foreach (var b in behaviours) if (Runs(b)) Call(b, "LateUpdate");

            foreach (var obj in Doomed.ToList()) obj.DestroyNow();
            Doomed.Clear();
            Pressed.Clear();
        }

        /// <summary>
        /// The number of samples at this frequency that the current frame covers.
        /// </summary>
        internal static int Span(int frequency) => (int)(Math.Round(now * frequency) - Math.Round(before * frequency));

        internal static void Mix(int offset, float sample) {
            int at = (int)Math.Round(before * OutputRate) + offset;
            while (Speaker.Count <= at) Speaker.Add(0f);
            Speaker[at] += sample;
        }

        private static bool Runs(Behaviour b) => !b.destroyed && b.awoken && b.isActiveAndEnabled;

        internal static void Activate(GameObject obj) {
            if (!obj.activeSelf) return;
            var children = obj.transform.children.ToList();
            foreach (var b in obj.components.OfType<Behaviour>().ToList()) Wake(b);
            foreach (var child in children) Activate(child.gameObject);
        }

        internal static void Wake(Behaviour b) {
            if (!b.awoken) {
                b.awoken = true;
                Call(b, "Awake");
            }
            if (b.enabled) Call(b, "OnEnable");
        }

        internal static void Call(Behaviour b, string name) {
            var key = (b.GetType(), name);
            if (!methods.TryGetValue(key, out var method)) methods[key] = method = Find(b.GetType(), name);
            try {
                method?.Invoke(b, null);
            } catch (TargetInvocationException e) {
                Console.Error.WriteLine(e.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string name) {
            for (; type != null; type = type.BaseType) {
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }
    }
}
