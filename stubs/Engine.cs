// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro): a plain object tree with components,
// a frame loop that calls Awake/FixedUpdate/Update/LateUpdate/OnDestroy by name, the maths the mod uses,
// and a flat-ground physics world. Written for this mod's callers only; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyed;
        private static readonly List<(Object target, float at)> pending = new();
        public virtual string name { get => objectName; set => objectName = value; }
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>A deep copy of the object, its children and their components, placed under the parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, map);
            foreach (Component c in map.Values.OfType<Component>())
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        private static GameObject Copy(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer };
            copy.SetActive(false);
            copy.components.Clear();
            foreach (Component c in original.components)
            {
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy; clone.woken = false;
                clone.Copied();
                copy.components.Add(clone);
                map[c] = clone;
            }
            map[original] = copy;
            copy.transform = (Transform)map[original.transform];
            foreach (Transform child in original.transform.children)
                Copy(child.gameObject, map).transform.SetParent(copy.transform, false);
            copy.activeSelf = original.activeSelf;
            return copy;
        }

        public static void Destroy(Object target) => Destroy(target, 0f);
        public static void Destroy(Object target, float delay) => pending.Add((target, Time.time + delay));

        public static void DestroyImmediate(Object target)
        {
            if (!target) return;
            if (target is GameObject go) Kill(go);
            else if (target is Component c && !(c is Transform))
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour b && b.woken) b.Call("OnDestroy");
                c.destroyed = true;
            }
        }

        private static void Kill(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray()) Kill(child.gameObject);
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToArray()) if (b && b.woken) b.Call("OnDestroy");
            foreach (Component c in go.components) c.destroyed = true;
            go.destroyed = true;
            GameObject.all.Remove(go);
            go.transform.parentTransform?.children.Remove(go.transform);
        }

        /// <summary>Carries out the destroys that are due; the frame loop calls it at the end of each frame.</summary>
        internal static void Flush(bool all = false)
        {
            foreach (var item in pending.Where(p => all || p.at <= Time.time).ToArray()) { pending.Remove(item); DestroyImmediate(item.target); }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        public Transform transform { get; internal set; }
        public int layer;
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public void SetActive(bool value) { activeSelf = value; Wake(); }

        /// <summary>Awake runs once, when a behaviour is first active in the hierarchy.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().ToArray()) b.Wake();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.Added();
            if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal bool woken;
        internal virtual void Added() { }
        internal virtual void Copied() { }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        internal void Wake() { if (woken) return; woken = true; Call("Awake"); }

        /// <summary>Calls the most derived method of that name, as the engine does; an exception is printed, not thrown.</summary>
        internal void Call(string method)
        {
            Type type = GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("Exception in " + type.Name + "." + method + ": " + e.InnerException); }
        }

        /// <summary>One frame: a fixed step, the physics step, Update, LateUpdate, then the destroys that are due.</summary>
        internal static void RunFrame()
        {
            Time.deltaTime = Time.fixedDeltaTime;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.deltaTime;
            Each("FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            Each("Update");
            Each("LateUpdate");
            Flush();
        }

        private static void Each(string method)
        {
            foreach (GameObject go in GameObject.all.ToArray())
                foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToArray())
                    if (b && b.enabled && go.activeInHierarchy) { b.Wake(); b.Call(method); }
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent => parentTransform;
        public Vector3 position
        {
            get => parent is null ? localPosition : parent.position + parent.TransformVector(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 TransformDirection(Vector3 v) => rotation * v;
        public Vector3 InverseTransformDirection(Vector3 v) => Quaternion.Inverse(rotation) * v;
        private Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
        }
        internal override void Copied() => typeof(Transform).GetField(nameof(children), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, new List<Transform>());

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
            gameObject.Wake();
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/')) if ((t = t.children.FirstOrDefault(c => c.name == part)) is null) return null;
            return t;
        }
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; !(t is null); t = t.parent) if (t == other) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new(0.5f, 0.5f), anchoredPosition, sizeDelta;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 right => new(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";

        /// <summary>Turns the direction by at most maxRadiansDelta and moves the length by at most maxMagnitudeDelta.</summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float from = current.magnitude, to = target.magnitude;
            float length = from + Mathf.Max(-maxMagnitudeDelta, Mathf.Min(maxMagnitudeDelta, to - from));
            if (from < 1e-5f || to < 1e-5f) return target.normalized * length;
            Vector3 a = current / from, b = target / to;
            float angle = (float)Math.Acos(Mathf.Max(-1f, Mathf.Min(1f, Dot(a, b))));
            if (angle <= maxRadiansDelta) return b * length;
            Vector3 side = (b - a * Dot(a, b)).normalized;
            if (side == zero) side = Cross(a, Math.Abs(a.y) < 0.9f ? up : right).normalized;
            return (a * Mathf.Cos(maxRadiansDelta) + side * Mathf.Sin(maxRadiansDelta)) * length;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(up, f).normalized;
            if (r == Vector3.zero) r = Vector3.Cross(Vector3.forward, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0) { float s = Mathf.Sqrt(trace + 1f) * 2f; return new((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f); }
            if (r.x > u.y && r.x > f.z) { float s = Mathf.Sqrt(1f + r.x - u.y - f.z) * 2f; return new(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s); }
            if (u.y > f.z) { float s = Mathf.Sqrt(1f + u.y - r.x - f.z) * 2f; return new((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s); }
            float k = Mathf.Sqrt(1f + f.z - r.x - u.y) * 2f; return new((f.x + r.z) / k, (f.y + u.z) / k, k / 4f, (r.y - u.x) / k);
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Max(0f, Mathf.Min(1f, t));
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0) { b = new(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
            float wa = 1 - t, wb = t;
            if (dot < 0.9995f) { float angle = (float)Math.Acos(dot), sin = Mathf.Sin(angle); wa = Mathf.Sin(wa * angle) / sin; wb = Mathf.Sin(t * angle) / sin; }
            var q = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float n = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new(q.x / n, q.y / n, q.z / n, q.w / n);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
        public static Color cyan => new(0, 1, 1);
        public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI / 180f;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Repeat(float t, float length) => t - (float)Math.Floor(t / length) * length;
    }

    public static class Random
    {
        private static readonly System.Random random = new();
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime, fixedDeltaTime = 0.02f;
    }

    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit { public Vector3 normal; public float distance; }

    public class Collider : Component
    {
        public Rigidbody attachedRigidbody
        {
            get { for (Transform t = transform; !(t is null); t = t.parent) if (t.GetComponent<Rigidbody>() is Rigidbody r) return r; return null; }
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public Vector3 center;
        public int direction = 1;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public bool useGravity = true;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;

        /// <summary>Height of the lowest point of the body's capsule (or of the body) above the ground.</summary>
        internal float Bottom
        {
            get
            {
                CapsuleCollider c = GetComponent<CapsuleCollider>();
                if (!c) return position.y;
                return position.y + transform.TransformVector(c.center).y - Mathf.Max(c.height * transform.lossyScale.y, c.radius * 2f) * 0.5f;
            }
        }

        /// <summary>Sweeps the body along the direction against the ground.</summary>
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (d.y >= -1e-5f) return false;
            float distance = Mathf.Max(0f, Bottom) / -d.y;
            if (distance > maxDistance) return false;
            hitInfo = new RaycastHit { normal = Vector3.up, distance = distance };
            return true;
        }
    }

    public static class Physics
    {
        public const float Gravity = -9.81f;
        internal static Collider ground;
        internal static readonly HashSet<(int, int)> ignoredLayers = new();
        internal static readonly HashSet<(Collider, Collider)> ignoredPairs = new();

        /// <summary>Finds the colliders inside the capsule: the ground when the capsule reaches below y = 0.</summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            if (ground && Mathf.Min(point0.y, point1.y) - radius < 0f && results.Length > 0) results[count++] = ground;
            return count;
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers.Contains((layer1, layer2)) || ignoredLayers.Contains((layer2, layer1));
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignoredPairs.Contains((collider1, collider2)) || ignoredPairs.Contains((collider2, collider1));

        /// <summary>Moves each active body by its velocity, adds gravity, and stops it on the ground.</summary>
        internal static void Simulate(float dt)
        {
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (!go.activeInHierarchy || !(go.GetComponent<Rigidbody>() is Rigidbody body)) continue;
                Vector3 v = body.linearVelocity;
                if (body.useGravity) v.y += Gravity * dt;
                body.position += v * dt;
                float bottom = body.Bottom;
                if (bottom < 0f) { body.position += Vector3.up * -bottom; if (v.y < 0f) v.y = 0f; }
                body.linearVelocity = v;
            }
        }
    }

    public class Renderer : Behaviour { public bool forceRenderingOff; }
    public class Material : Object { }
    public class Sprite : Object { }
    public class Light : Behaviour { }
    public class AudioSource : Behaviour { }
    public class LODGroup : Component
    {
        internal int forcedLod = -1;
        internal bool boundsReady;
        public void RecalculateBounds() => boundsReady = true;
        public void ForceLOD(int index) => forcedLod = index;
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => name.GetHashCode();
    }
    public class Animator : Behaviour
    {
        public bool fireEvents = true;
        internal AnimatorControllerParameter[] controller = new AnimatorControllerParameter[0];
        // Like the engine's, an animator reports its controller's parameters only once its object is active.
        public AnimatorControllerParameter[] parameters => gameObject.activeInHierarchy ? controller : new AnimatorControllerParameter[0];
        internal Dictionary<int, object> values = new();
        internal override void Copied() => values = new Dictionary<int, object>(values);
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetBool(int id, bool value) => values[id] = value;
        internal object Get(string parameter) => values.TryGetValue(parameter.GetHashCode(), out object v) ? v : null;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }
    public class ParticleSystemRenderer : Renderer { public Material sharedMaterial; }

    public class ParticleSystem : Component
    {
        public readonly MainModule main = new();
        public readonly EmissionModule emission = new();
        public readonly ShapeModule shape = new();
        public readonly ColorOverLifetimeModule colorOverLifetime = new();
        public bool isPlaying { get; private set; } = true;
        internal override void Added() => gameObject.AddComponent<ParticleSystemRenderer>();
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
        public void Play() => isPlaying = true;

        public class MainModule
        {
            public bool loop = true;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }
        public class EmissionModule { public MinMaxCurve rateOverTime = 10f; public Burst[] bursts = new Burst[0]; public void SetBursts(Burst[] bursts) => this.bursts = bursts; }
        public class ShapeModule { public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1f; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public struct Burst { public float time; public short count; public Burst(float time, short count) { this.time = time; this.count = count; } }
        public struct MinMaxCurve { public float constant; public static implicit operator MinMaxCurve(float value) => new() { constant = value }; }
        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new() { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new() { gradient = gradient };
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public enum Type { Simple, Sliced }
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Sprite sprite;
        public Type type;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public UnityEngine.Object font;
        public UnityEngine.Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public bool raycastTarget = true;
        public UnityEngine.Color color = UnityEngine.Color.white;
        public string text = "";
    }
}
