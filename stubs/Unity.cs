// Stand-in for Unity's engine core (UnityEngine): objects and their lifetime, game objects,
// components, transforms with real rect math, and the value types the plug-in uses. No engine
// runs here; the host loop (Host.cs) drives frames, keys and messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly HashSet<Object> Live = new HashSet<Object>();
        bool _dead;
        string _name;
        public Object() { Live.Add(this); }
        public virtual string name { get => _name; set => _name = value; }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._dead;
        // A destroyed object compares equal to null, as in Unity.
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// The object dies at once here and drops out of Live. Unity only destroys it at the end of
        /// the current frame, so there it still tests alive until then.
        /// </summary>
        public static void Destroy(Object o) { if (o && !(o is Transform)) o.Kill(); }
        internal virtual void Kill() { _dead = true; Live.Remove(this); }
        /// <summary>
        /// Empty in this stub, since there are no scene loads here. Unity keeps the object across
        /// them.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        /// <summary>
        /// The copy keeps the original's name, and no Awake runs on its components. Unity appends
        /// "(Clone)" to the name and runs Awake on the components of an active copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent) => original.Copy(parent);

        internal Object Clone()
        {
            var o = (Object)MemberwiseClone();
            o._dead = false; Live.Add(o);
            return o;
        }
    }

    public class GameObject : Object
    {
        internal List<Component> Comps = new List<Component>();
        bool _active = true;

        GameObject(bool bare) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.gameObject = this; Comps.Add(t);
            foreach (var c in components) AddComponent(c);
        }

        public Transform transform => (Transform)Comps[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here. Unity also runs OnEnable or OnDisable on the components when
        /// the active state changes.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>Adds the component and runs its Awake, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this; Comps.Add(c);
            // Awake runs here even when the object is inactive, whereas Unity defers it until the
            // object first becomes active in the hierarchy.
            c.Message("Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => Comps.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Comps.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk(includeInactive).SelectMany(t => t.gameObject.Comps.OfType<T>()).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }

        internal override void Kill()
        {
            transform.Detach();
            foreach (var ch in transform.Children.ToList()) ch.gameObject.Kill();
            foreach (var c in Enumerable.Reverse(Comps.ToList())) c.Kill();
            base.Kill();
        }

        /// <summary>Deep copy: the hierarchy and its components, references inside the copy
        /// pointed at their copies, events keeping persistent calls but not code listeners.</summary>
        internal GameObject Copy(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Clone(map);
            foreach (var c in map.Values.OfType<Component>())
                foreach (var f in Fields(c.GetType()))
                {
                    var v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out var m)) f.SetValue(c, m);
                    else if (v is Events.UnityEventBase e) f.SetValue(c, e.Copy(map));
                }
            copy.transform.SetParent(parent, false);
            return copy;
        }

        GameObject Clone(Dictionary<Object, Object> map)
        {
            var g = new GameObject(true) { name = name, _active = _active };
            map[this] = g;
            foreach (var c in Comps)
            {
                var k = (Component)c.Clone();
                k.gameObject = g; g.Comps.Add(k); map[c] = k;
            }
            g.transform.Children = new List<Transform>();
            g.transform.Parent = null;
            foreach (var ch in transform.Children)
            {
                var cg = ch.gameObject.Clone(map);
                cg.transform.Parent = g.transform; g.transform.Children.Add(cg.transform);
            }
            return g;
        }

        static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type t)
        {
            if (_fields.TryGetValue(t, out var fs)) return fs;
            var all = new List<FieldInfo>();
            for (var x = t; x != typeof(Object); x = x.BaseType)
                all.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return _fields[t] = all.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void Kill()
        {
            Message("OnDestroy");
            gameObject.Comps.Remove(this);
            base.Kill();
        }

        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Calls a message method (Awake, Update, ...) of any visibility; an exception is
        /// logged and the caller goes on, as in Unity.</summary>
        internal void Message(string method)
        {
            var key = (GetType(), method);
            if (!_messages.TryGetValue(key, out var m))
            {
                for (var t = GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[key] = m;
            }
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { System.Console.Error.WriteLine($"{GetType().Name}.{method}: {e.InnerException}"); }
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component, IEnumerable
    {
        internal Transform Parent;
        internal List<Transform> Children = new List<Transform>();
        Vector3 _local;
        public Vector3 localScale = Vector3.one;

        public Transform parent => Parent;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        /// <summary>
        /// Only direct children are matched, by exact name. Unity's Find also accepts a path such
        /// as "a/b" and walks down through the children.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);
        public void SetAsLastSibling() { if (Parent) { Parent.Children.Remove(this); Parent.Children.Add(this); } }
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var w = position;
            Detach();
            Parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = w;
        }
        internal void Detach() { Parent?.Children.Remove(this); Parent = null; }

        internal IEnumerable<Transform> Walk(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in Children.ToList()) foreach (var d in c.Walk(includeInactive)) yield return d;
        }

        public virtual Vector3 localPosition { get => _local; set => _local = value; }
        public Vector3 position
        {
            get => Parent ? Parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = Parent ? Parent.InverseTransformPoint(value) : value;
        }
        /// <summary>
        /// Only position and scale count here, because these transforms have no rotation, unlike
        /// Unity's.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var l = localPosition + Vector3.Scale(localScale, p);
            return Parent ? Parent.TransformPoint(l) : l;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = (Parent ? Parent.InverseTransformPoint(p) : p) - localPosition;
            return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z);
        }
    }

    /// <summary>Unity's rect layout: anchors in the parent's rect, a pivot, and offsets.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);
        float _z;

        Rect ParentRect => Parent is RectTransform p ? p.rect : default;
        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        /// <summary>The point in the parent's rect that anchoredPosition is measured from.</summary>
        Vector2 AnchorRef
        {
            get
            {
                var pr = ParentRect;
                return new Vector2(pr.x + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                                   pr.y + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }
        public override Vector3 localPosition
        {
            get { var a = AnchorRef + anchoredPosition; return new Vector3(a.x, a.y, _z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorRef; _z = value.z; }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }
    }

    public class Canvas : MonoBehaviour { public RenderMode renderMode; public int sortingOrder; }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Camera : MonoBehaviour { }
    public class Material : Object { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time { public static int frameCount { get; internal set; } }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        /// <summary>True only in the frame the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, KeypadEnter = 271,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class UnityException : Exception { public UnityException(string m) : base(m) { } }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        internal Color[] Pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public bool isReadable { get; internal set; } = true;
        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        internal void Resize(int w, int h) { width = w; height = h; Pixels = new Color[w * h]; }
        /// <summary>Throws on a texture that is not readable, as Unity does.</summary>
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (!isReadable) throw new UnityException($"Texture '{name}' is not readable");
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = Pixels[(y + j) * width + x + i];
            return r;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the PNG's size from its header; the pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)) return false;
            int Int(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            // Resize makes a fresh pixel array, so GetPixels on a loaded texture gives all-zero
            // colors here, unlike Unity, which decodes the image.
            tex.Resize(Int(16), Int(20));
            tex.isReadable = !markNonReadable;
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, textureRect = rect, name = texture.name };
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        /// <summary>
        /// The comparison is exact here. Unity's Vector2 == also treats vectors within a tiny
        /// distance of each other as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public float xMin => x;
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c)
        {
            int B(float v) => (int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255);
            return $"{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}";
        }
    }

    public static class Mathf
    {
        public static float Abs(float v) => Math.Abs(v);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Round(float v) => (float)Math.Round(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }
}
