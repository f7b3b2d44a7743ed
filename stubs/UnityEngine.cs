// Stand-in for Unity's engine (UnityEngine): objects, components, the frame loop, maths, physics and rendering types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        internal int unityId = ++lastId;
        internal bool unityDestroyed;
        string unityName = "";

        public virtual string name { get => unityName; set => unityName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => unityId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => (other == null || other is Object) && this == (Object)other;
        public override int GetHashCode() => base.GetHashCode();

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a.unityDestroyed, bn = (object)b == null || b.unityDestroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => (object)o != null && !o.unityDestroyed;

        internal Object CloneRaw()
        {
            var c = (Object)MemberwiseClone();
            c.unityId = ++lastId;
            return c;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Copy(original, (s, t) => { t.localPosition = position; t.localRotation = rotation; });
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return Copy(original, (s, t) =>
            {
                if (worldPositionStays) { t.localPosition = s.position; t.localRotation = s.rotation; }
                t.Attach(parent, worldPositionStays);
            });
        }

        static T Copy<T>(T original, Action<Transform, Transform> place) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return (T)original.CloneRaw();
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = Cloning.Tree(src, map);
            copy.name = src.name + "(Clone)";
            place(src.transform, copy.transform);
            Cloning.Fix(map);
            FrameLoop.Wake(copy);
            return (T)map[original];
        }

        /// <summary>
        /// Objects are destroyed at once in this stub, and DestroyImmediate does the same, whereas
        /// Unity's Destroy waits until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject g)
            {
                g.transform.parent?.kids.Remove(g.transform);
                Gone(g);
            }
            else if (obj is Component c)
            {
                if (c is Transform) return;
                c.gameObject.comps.Remove(c);
                Gone(c);
            }
            else obj.unityDestroyed = true;
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        // There are no scenes to unload.
        public static void DontDestroyOnLoad(Object target) { }

        static void Gone(GameObject g)
        {
            foreach (var c in g.comps.ToArray()) Gone(c);
            foreach (var k in g.transform.kids.ToArray()) Gone(k.gameObject);
            g.unityDestroyed = true;
            GameObject.live.Remove(g);
        }

        static void Gone(Component c)
        {
            if (c.unityAwoken) FrameLoop.Send(c, FrameLoop.Msg.OnDestroy);
            c.unityDestroyed = true;
        }

        /// <summary>
        /// Only GameObjects and their components are searched here, so materials, textures and
        /// ScriptableObjects are never returned, while Unity returns any loaded object of the type.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var r = new List<T>();
            foreach (var g in GameObject.live.ToArray())
            {
                if (!g.activeInHierarchy) continue;
                if (g is T x) r.Add(x);
                r.AddRange(g.comps.OfType<T>());
            }
            return r.ToArray();
        }
    }

    // Instantiate's copy: components are cloned member by member; references into the copied
    // hierarchy are remapped, [Serializable] data, arrays, lists and dictionaries are copied.
    static class Cloning
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Func<object, object> memberwise = (Func<object, object>)Delegate.CreateDelegate(typeof(Func<object, object>),
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic));

        internal static GameObject Tree(GameObject s, Dictionary<object, object> map)
        {
            var g = (GameObject)s.CloneRaw();
            map[s] = g;
            g.comps = new List<Component>();
            GameObject.live.Add(g);
            foreach (var c in s.comps)
            {
                var cc = (Component)c.CloneRaw();
                cc.unityGo = g;
                cc.unityAwoken = cc.unityStarted = false;
                g.comps.Add(cc);
                map[c] = cc;
            }
            g.tr = (Transform)map[s.transform];
            g.tr.par = null;
            g.tr.kids = new List<Transform>();
            foreach (var k in s.transform.kids)
            {
                var kg = Tree(k.gameObject, map);
                kg.tr.par = g.tr;
                g.tr.kids.Add(kg.tr);
            }
            return g;
        }

        internal static void Fix(Dictionary<object, object> map)
        {
            // Every reference field is copied, private and unmarked ones too, and the clone keeps
            // every value-type field; Unity's Instantiate copies only serialized fields, so the
            // others keep the values the new object is built with.
            foreach (var c in map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList()) CopyFields(c, map);
        }

        static void CopyFields(object o, Dictionary<object, object> map)
        {
            foreach (var f in Fields(o.GetType())) f.SetValue(o, CopyValue(f.GetValue(o), map));
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out var r)) return r;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.FieldType.IsValueType));
            return fields[type] = list.ToArray();
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v is Delegate) return v;
            if (map.TryGetValue(v, out var m)) return m;
            Type t = v.GetType();
            if (v is Object || t.IsValueType) return v;
            if (v is Array a)
            {
                var arr = (Array)a.Clone();
                map[v] = arr;
                if (a.Rank == 1 && !t.GetElementType().IsValueType)
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                map[v] = l;
                foreach (var e in (IList)v) l.Add(CopyValue(e, map));
                return l;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var d = (IDictionary)Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(v));
                map[v] = d;
                foreach (DictionaryEntry e in (IDictionary)v) d.Add(CopyValue(e.Key, map), CopyValue(e.Value, map));
                return d;
            }
            if ((t.Attributes & TypeAttributes.Serializable) == 0 || t.Assembly == typeof(object).Assembly) return v;
            var c = memberwise(v);
            map[v] = c;
            CopyFields(c, map);
            return c;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal List<Component> comps = new List<Component>();
        internal Transform tr;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            tr = new Transform { unityGo = this };
            comps.Add(tr);
            live.Add(this);
        }

        public Transform transform => tr;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (tr.par == null || tr.par.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (value) FrameLoop.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (!componentType.IsInstanceOfType(tr)) ReplaceTransform((Transform)Activator.CreateInstance(componentType, true));
                return tr;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.unityGo = this;
            comps.Add(c);
            if (activeInHierarchy) FrameLoop.Awake(c);
            return c;
        }

        // A RectTransform takes the place of the plain Transform, keeping its pose, parent and children.
        void ReplaceTransform(Transform n)
        {
            n.unityGo = this;
            n.localPosition = tr.localPosition;
            n.localRotation = tr.localRotation;
            n.localScale = tr.localScale;
            n.par = tr.par;
            n.kids = tr.kids;
            foreach (var k in n.kids) k.par = n;
            if (n.par != null) n.par.kids[n.par.kids.IndexOf(tr)] = n;
            comps[comps.IndexOf(tr)] = n;
            tr.unityDestroyed = true;
            tr = n;
        }

        public T GetComponent<T>()
        {
            foreach (var c in comps) if (c is T x) return x;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            Collect(this, r, includeInactive);
            return r.ToArray();
        }

        static void Collect<T>(GameObject g, List<T> r, bool all)
        {
            if (!all && !g.activeInHierarchy) return;
            r.AddRange(g.comps.OfType<T>());
            foreach (var k in g.tr.kids) Collect(k.gameObject, r, all);
        }

        /// <summary>
        /// The search climbs past inactive parents and can return their components; Unity's
        /// overload without includeInactive only returns components on active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = tr; t != null; t = t.par)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject unityGo;
        internal bool unityAwoken, unityStarted;

        public GameObject gameObject => unityGo;
        public Transform transform => unityGo.transform;

        public override string name
        {
            get => unityGo != null ? unityGo.name : base.name;
            set { if (unityGo != null) unityGo.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => unityGo.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => unityGo.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => unityGo.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform par;
        internal List<Transform> kids = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Transform parent => par;

        public Vector3 position
        {
            get => par == null ? lp : par.TransformPoint(lp);
            set => lp = par == null ? value : par.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => par == null ? lr : par.rotation * lr;
            set => lr = par == null ? value : Quaternion.Inverse(par.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform Find(string n) => kids.FirstOrDefault(k => k.name == n);
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.par) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 w = lr * Vector3.Scale(ls, p) + lp;
            return par == null ? w : par.TransformPoint(w);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (par != null) p = par.InverseTransformPoint(p);
            p = Quaternion.Inverse(lr) * (p - lp);
            return new Vector3(p.x / ls.x, p.y / ls.y, p.z / ls.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Attach(parent, worldPositionStays);
            FrameLoop.Wake(gameObject);
        }

        internal void Attach(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position;
            Quaternion wr = rotation;
            par?.kids.Remove(this);
            par = p;
            p?.kids.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; }
        }
    }

    // A screen-space rectangle centred on its position.
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        /// <summary>
        /// Anchors, offsets, pivot, rotation and scale play no part here; Unity builds the corners
        /// from the rect these define and carries them through the whole transform into world
        /// space.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Vector3 p = position;
            float w = sizeDelta.x * 0.5f, h = sizeDelta.y * 0.5f;
            fourCornersArray[0] = p + new Vector3(-w, -h);
            fourCornersArray[1] = p + new Vector3(-w, h);
            fourCornersArray[2] = p + new Vector3(w, h);
            fourCornersArray[3] = p + new Vector3(w, -h);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored and the point is compared with the corners directly,
        /// while Unity projects through the given camera for canvases that are not overlay.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
        {
            var c = new Vector3[4];
            rect.GetWorldCorners(c);
            return screenPoint.x >= c[0].x && screenPoint.x <= c[2].x && screenPoint.y >= c[0].y && screenPoint.y <= c[2].y;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable reaches the new instance here, though Unity sends both when a
        /// ScriptableObject is created.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    // The host's side of the engine: one Step is one frame of the player loop.
    public static class FrameLoop
    {
        /// <summary>
        /// There is no OnEnable or OnDisable message, so enabling a behaviour or activating its
        /// GameObject never runs such a method here, unlike Unity.
        /// </summary>
        internal enum Msg { Awake, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDestroy }

        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();

        public static float DeltaTime { get; set; } = 0.02f;
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static void Step()
        {
            Time.frameCount++;
            Time.deltaTime = Time.fixedDeltaTime = DeltaTime;
            Time.now += DeltaTime;
            Input.BeginFrame();
            Run(Msg.Start);
            // FixedUpdate runs exactly once per Step with fixedDeltaTime equal to the frame's
            // delta, whereas Unity runs it zero or more times per frame on its own fixed step.
            Run(Msg.FixedUpdate);
            Run(Msg.Update);
            Run(Msg.LateUpdate);
            foreach (Event e in Event.FrameEvents())
            {
                Event.current = e;
                Run(Msg.OnGUI);
            }
        }

        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++) Step();
        }

        public static void Run(float seconds)
        {
            double end = Time.now + seconds - 1e-6;
            while (Time.now < end) Step();
        }

        static void Run(Msg m)
        {
            var list = GameObject.live.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.comps.OfType<MonoBehaviour>()).Where(b => Method(b.GetType(), m) != null).ToList();
            foreach (var b in list)
            {
                if (b.unityDestroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (m == Msg.Start)
                {
                    if (b.unityStarted) continue;
                    b.unityStarted = true;
                }
                Send(b, m);
            }
        }

        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var c in g.comps.ToArray()) Awake(c);
            foreach (var k in g.transform.kids.ToArray()) Wake(k.gameObject);
        }

        internal static void Awake(Component c)
        {
            if (c.unityAwoken || c.unityDestroyed) return;
            c.unityAwoken = true;
            Send(c, Msg.Awake);
        }

        internal static void Send(Component c, Msg m)
        {
            var mi = Method(c.GetType(), m);
            if (mi == null) return;
            try { mi.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                Exceptions.Add(e.InnerException ?? e);
                System.Console.WriteLine("[Exception] " + (e.InnerException ?? e));
            }
        }

        // Messages are found by name on the component's class and its bases, private ones too.
        static MethodInfo Method(Type type, Msg m)
        {
            if (!messages.TryGetValue(type, out var found))
            {
                found = Enum.GetNames(typeof(Msg)).Select(n =>
                {
                    for (Type t = type; typeof(MonoBehaviour).IsAssignableFrom(t) && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        var mi = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (mi != null) return mi;
                    }
                    return null;
                }).ToArray();
                messages[type] = found;
            }
            return found[(int)m];
        }
    }

    public static class Time
    {
        internal static double now;
        public static float time => (float)now;
        /// <summary>
        /// This is the simulated game time and only moves when Step runs; in Unity it is wall-clock
        /// time since startup.
        /// </summary>
        public static float realtimeSinceStartup => (float)now;
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// The generator starts from a fixed seed, so every run draws the same sequence unless
        /// InitState is called; Unity seeds it differently on each start.
        /// </summary>
        static System.Random rng = new System.Random(12345);

        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;
        /// <summary>
        /// Because NextDouble never reaches 1, the maximum is never returned here, while Unity's
        /// float Range and value can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => default;
        public static Vector2 one => new Vector2(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector2 normalized { get { float m = magnitude; return m > 1E-05f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);

        public override bool Equals(object other) => other is Vector2 v && x == v.x && y == v.y;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }

        internal float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : z;
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }

        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1E-05f ? this / m : zero; } }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return d < 1E-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            double h = angle * Mathf.Deg2Rad * 0.5;
            float s = (float)Math.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }

        // Rotates about z, then x, then y, as the engine does.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public Vector3 eulerAngles
        {
            get
            {
                float m12 = 2f * (y * z - w * x);
                if (Math.Abs(m12) > 0.99999f)
                {
                    float m20 = 2f * (x * z - w * y), m00 = 1f - 2f * (y * y + z * z);
                    return new Vector3(Wrap(Math.Asin(-Math.Sign(m12))), Wrap(Math.Atan2(-m20, m00)), 0f);
                }
                float m02 = 2f * (x * z + w * y), m22 = 1f - 2f * (x * x + y * y);
                float m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z);
                return new Vector3(Wrap(Math.Asin(-m12)), Wrap(Math.Atan2(m02, m22)), Wrap(Math.Atan2(m10, m11)));
            }
        }

        static float Wrap(double radians)
        {
            float d = (float)(radians * Mathf.Rad2Deg % 360.0);
            return d < 0f ? d + 360f : d + 0f;
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return d > 0.999999f ? 0f : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float a = Angle(from, to);
            return a == 0f ? to : Slerp(from, to, Math.Min(1f, maxDegreesDelta / a));
        }

        static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b);
            if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            float sa = 1f - t, sb = t;
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), s = Math.Sin(th);
                sa = (float)(Math.Sin((1 - t) * th) / s);
                sb = (float)(Math.Sin(t * th) / s);
            }
            var q = new Quaternion(a.x * sa + b.x * sb, a.y * sa + b.y * sb, a.z * sa + b.z * sb, a.w * sa + b.w * sb);
            float n = (float)Math.Sqrt(Dot(q, q));
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Math.Abs(f.x) < 0.9f ? Vector3.right : Vector3.up, f);
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            float t = r.x + u.y + f.z, s;
            if (t > 0f)
            {
                s = (float)Math.Sqrt(t + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
            }
            if (r.x > u.y && r.x > f.z)
            {
                s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            s = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, s / 4f, (r.y - u.x) / s);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
            float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2, xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
            float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            return new Vector3(
                (1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
                (xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
                (xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }


        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) => Hex(color.r) + Hex(color.g) + Hex(color.b);
        static string Hex(float f) => ((int)Math.Round(Mathf.Clamp01(f) * 255f)).ToString("X2");
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        float[] Rows() => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };

        static Matrix4x4 FromRows(float[] a) => new Matrix4x4
        {
            m00 = a[0], m01 = a[1], m02 = a[2], m03 = a[3], m10 = a[4], m11 = a[5], m12 = a[6], m13 = a[7],
            m20 = a[8], m21 = a[9], m22 = a[10], m23 = a[11], m30 = a[12], m31 = a[13], m32 = a[14], m33 = a[15],
        };

        public static Matrix4x4 identity => Scale(Vector3.one);
        public static Matrix4x4 Scale(Vector3 v) => FromRows(new[] { v.x, 0f, 0f, 0f, 0f, v.y, 0f, 0f, 0f, 0f, v.z, 0f, 0f, 0f, 0f, 1f });

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 r = q * Vector3.right * s.x, u = q * Vector3.up * s.y, f = q * Vector3.forward * s.z;
            return FromRows(new[] { r.x, u.x, f.x, pos.x, r.y, u.y, f.y, pos.y, r.z, u.z, f.z, pos.z, 0f, 0f, 0f, 1f });
        }

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            float[] a = lhs.Rows(), b = rhs.Rows(), r = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += a[i * 4 + k] * b[k * 4 + j];
            return FromRows(r);
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Matrix4x4 inverse
        {
            get
            {
                float[] a = Rows(), inv = identity.Rows();
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                    if (a[p * 4 + c] == 0f) return default;
                    for (int k = 0; k < 4; k++)
                    {
                        (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]);
                        (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]);
                    }
                    float d = a[c * 4 + c];
                    for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c) continue;
                        float f = a[r * 4 + c];
                        for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                    }
                }
                return FromRows(inv);
            }
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;

        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return new Vector3(Mathf.Clamp(point.x, lo.x, hi.x), Mathf.Clamp(point.y, lo.y, hi.y), Mathf.Clamp(point.z, lo.z, hi.z));
        }

        // Slab test: distance along the ray to the entry face (negative when the origin is inside) and that face's normal.
        internal bool IntersectRay(Vector3 o, Vector3 d, out float distance, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            Vector3 lo = min, hi = max;
            distance = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin)
                {
                    tmin = t1;
                    normal = Vector3.zero;
                    normal[i] = -Math.Sign(d[i]);
                }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmax < 0f) return false;
            distance = tmin;
            return true;
        }
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public struct LayerMask
    {
        static readonly List<string> names = new List<string> { "Default" };

        // Names get bits in the order first asked for; every object lies on "Default" (bit 0).
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                // An unknown name gets a new bit here, whereas Unity gives a name with no layer
                // defined no bit at all.
                if (!names.Contains(n)) names.Add(n);
                mask |= 1 << names.IndexOf(n);
            }
            return mask;
        }
    }

    // A box of `size` at the transform's position plus `center`.
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds => new Bounds(transform.position + center, size);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.Cast(this, ray.origin, ray.direction, 0f, maxDistance, out hitInfo);
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
    }

    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            if ((layerMask & 1) == 0) return Enumerable.Empty<Collider>();
            return GameObject.live.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.comps.OfType<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, q)) if (Cast(c, origin, direction, radius, maxDistance, out var h)) hits.Add(h);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // A ray starting inside a box misses it; a sphere starting inside reports distance 0 and point zero, as the engine does.
        internal static bool Cast(Collider c, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f) return false;
            Bounds b = c.bounds;
            var grown = new Bounds(b.center, b.size + Vector3.one * (2f * radius));
            if (!grown.IntersectRay(origin, d, out float t, out Vector3 n) || t > maxDistance) return false;
            if (t < 0f)
            {
                if (radius <= 0f) return false;
                hit = new RaycastHit { collider = c, normal = -d };
                return true;
            }
            Vector3 p = origin + d * t;
            hit = new RaycastHit { collider = c, distance = t, normal = n, point = radius > 0f ? b.ClosestPoint(p) : p };
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Velocity is only stored: nothing moves the body by it, while Unity's physics moves it
        /// each fixed step.
        /// </summary>
        public Vector3 velocity { get; set; }
    }

    public class Joint : Component { }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];

        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; } = UnityEngine.Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material material { get => materials.FirstOrDefault(); set => mats = new[] { value }; }

        // Reading gives this renderer its own copies of the materials it shares, as the engine does.
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && mats[i].owner != this) mats[i] = new Material(mats[i]) { owner = this };
                return (Material[])mats.Clone();
            }
            set => mats = (Material[])value.Clone();
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public class Camera : Behaviour
    {
        static Camera mainCamera;

        /// <summary>
        /// When no camera is cached, one is created and kept; Unity returns the first enabled
        /// camera tagged MainCamera, or null when there is none.
        /// </summary>
        public static Camera main => mainCamera ? mainCamera : mainCamera = new GameObject("Main Camera").AddComponent<Camera>();

        // A 60-degree perspective looking down the camera's forward axis; z is the depth.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 l = transform.InverseTransformPoint(position);
            float f = Screen.height * 0.5f / (float)Math.Tan(30.0 * Math.PI / 180.0);
            return new Vector3(Screen.width * 0.5f + l.x * f / l.z, Screen.height * 0.5f + l.y * f / l.z, l.z);
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color> { ["_Color"] = Color.white };
        internal Renderer owner;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors);
            name = source.name;
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// Only colours set on this material, and the preset _Color, count as properties; Unity
        /// asks the shader whether it defines the name.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        /// <summary>
        /// Always returns true without drawing anything, while Unity activates that shader pass for
        /// rendering.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, whereas Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                return white;
            }
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels: " + colors.Length + " colours for a " + width + "x" + height + " texture");
            pixels = (Color[])colors.Clone();
        }

        /// <summary>
        /// Does nothing in this stub; in Unity, Apply uploads the pixel changes to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// The pivot and pixelsPerUnit arguments are ignored here; Unity uses them to lay out the
        /// sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture, textureRect = rect };
    }

    public class ParticleSystem : Component
    {
        public int particleCount { get; set; }
        public void Clear() => particleCount = 0;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; } = true;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum HideFlags { None, HideAndDontSave = 61 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
}
