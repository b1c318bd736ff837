// Stand-in for the Unity engine (UnityEngine): objects, game objects, components, rect transforms
// and the value types, with only the members that the plug-in, the game stand-in and the host
// example call. Nothing is drawn; layout groups don't move their children.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a scene as plain objects. Each GameObject holds its components in a list with its
    /// Transform first, and the parent and child links live in the Transforms, which
    /// activeInHierarchy, GetComponentsInChildren, Destroy and Clone walk. Awake and OnDestroy are
    /// found by reflection and called through MonoBehaviour.SendMessage when a component is added,
    /// cloned or removed. RectTransform works out its rect and pivot position from its anchors,
    /// pivot and sizeDelta up the chain of RectTransform parents, and RectTransformUtility adds
    /// those positions up to box a subtree in a root's space.
    /// </summary>
    public class Object
    {
        private bool _destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction happens at once, and any OnDestroy runs during this call. Unity instead
        /// defers the actual destruction until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject gameObject) gameObject.DestroyTree();
            else if (obj is Component component) component.gameObject.RemoveComponent(component);
            else obj._destroyed = true;
        }

        internal void MarkDestroyed() => _destroyed = true;

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject copy = original.Clone();
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        /// <summary>
        /// A component passed here is copied memberwise and still points at the same game object.
        /// Unity instead copies the component's whole game object and returns the matching
        /// component on that copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return original is GameObject gameObject ? (T)(Object)gameObject.Clone() : (T)original.MemberwiseClone();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Adding a MonoBehaviour runs its Awake, as Unity does.
        public Component AddComponent(Type type)
        {
            // Awake runs here even when the game object is inactive, and neither OnEnable nor
            // Start is called. Unity calls Awake only once the object is active.
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            (component as MonoBehaviour)?.SendMessage("Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(_components.OfType<T>());
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Collect(found, includeInactive);
        }

        // A copy with a copy of each component and child, as Instantiate makes in Unity.
        internal GameObject Clone()
        {
            var copy = new GameObject(name + "(Clone)");
            copy._components.Clear();
            copy._active = _active;
            foreach (Component component in _components)
            {
                Component cloned = component.CloneFor(copy);
                copy._components.Add(cloned);
                if (cloned is Transform t) copy.transform = t;
            }
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Clone().transform.SetParent(copy.transform, false);
            foreach (MonoBehaviour behaviour in copy._components.OfType<MonoBehaviour>()) behaviour.SendMessage("Awake");
            return copy;
        }

        internal void DestroyTree()
        {
            while (transform.childCount > 0) transform.GetChild(0).gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (Component component in _components.ToArray()) RemoveComponent(component);
            MarkDestroyed();
        }

        // Destroying a MonoBehaviour runs its OnDestroy, as Unity does.
        internal void RemoveComponent(Component component)
        {
            (component as MonoBehaviour)?.SendMessage("OnDestroy");
            _components.Remove(component);
            component.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal Component CloneFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            copy.OnCloned();
            return copy;
        }

        internal virtual void OnCloned()
        {
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();

        public Transform parent => _parent;
        public int childCount => _children.Count;
        /// <summary>
        /// This is a plain stored value that a parent's movement does not change, unlike Unity's
        /// world position, which is derived from the parent chain.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        /// <summary>
        /// worldPositionStays is ignored. In Unity, true adjusts the local position, rotation and
        /// scale so that the world values stay the same.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// This matches only a direct child's exact name. Unity's Find also takes a path such as
        /// "a/b" to reach deeper children.
        /// </summary>
        public Transform Find(string childName) => _children.FirstOrDefault(child => child.name == childName);
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetAsFirstSibling()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(0, this);
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        internal override void OnCloned()
        {
            _parent = null;
            _children = new List<Transform>();
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        // In the rect's own space, whose origin is its pivot.
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = sizeDelta + Vector2.Scale(parentSize, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Where the pivot sits in the parent's space.
        internal Vector2 PivotInParent
        {
            get
            {
                Rect parentRect = parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
                Vector2 low = parentRect.min + Vector2.Scale(parentRect.size, anchorMin);
                Vector2 high = parentRect.min + Vector2.Scale(parentRect.size, anchorMax);
                return low + Vector2.Scale(high - low, pivot) + anchoredPosition;
            }
        }
    }

    public static class RectTransformUtility
    {
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) => CalculateRelativeRectTransformBounds(trans, trans);

        // The box around child's rect and its children's rects, in root's space.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            Vector2 rootOrigin = Origin(root);
            RectTransform[] rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            foreach (RectTransform rect in rects)
            {
                Vector2 offset = Origin(rect) - rootOrigin;
                min = Vector2.Min(min, rect.rect.min + offset);
                max = Vector2.Max(max, rect.rect.max + offset);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        private static Vector2 Origin(Transform transform)
        {
            Vector2 origin = Vector2.zero;
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (t is RectTransform rect) origin += rect.PivotInParent;
            }
            return origin;
        }
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas canvas = t.GetComponent<Canvas>();
                    if (canvas != null) root = canvas;
                }
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public sealed class Animator : Behaviour
    {
    }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    // The layout groups' padding; nothing is laid out, so the sides are not kept.
    public sealed class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// This compares channels exactly. Unity treats two colors that differ only by a tiny
        /// amount as equal.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) => Hex(color.r) + Hex(color.g) + Hex(color.b);
        public static string ToHtmlStringRGBA(Color color) => ToHtmlStringRGB(color) + Hex(color.a);

        private static string Hex(float channel) => Mathf.RoundToInt(Mathf.Clamp(channel, 0f, 1f) * 255f).ToString("X2");

        // Takes "#RRGGBB" or "#RRGGBBAA".
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Only the 7- and 9-character hex forms are accepted. Unity also parses "#RGB",
            // "#RGBA" and named colors such as "red", which here return false.
            if (htmlString == null || !htmlString.StartsWith("#") || (htmlString.Length != 7 && htmlString.Length != 9)) return false;
            var channels = new float[] { 1f, 1f, 1f, 1f };
            for (int i = 0; i * 2 + 1 < htmlString.Length; i++)
            {
                if (!int.TryParse(htmlString.Substring(i * 2 + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out int value)) return false;
                channels[i] = value / 255f;
            }
            color = new Color(channels[0], channels[1], channels[2], channels[3]);
            return true;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        /// <summary>
        /// This compares components exactly. Unity counts two vectors within a very small distance
        /// of each other as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        public override string ToString() => "(" + x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ", " + y.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
        public float xMin => x;
        public float yMin => y;
        public Vector2 min => new Vector2(x, y);
        public Vector2 max => new Vector2(x + width, y + height);
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; }
        public Vector3 size { get; }
        public Vector3 min => new Vector3(center.x - size.x / 2f, center.y - size.y / 2f, center.z - size.z / 2f);
        public Vector3 max => new Vector3(center.x + size.x / 2f, center.y + size.y / 2f, center.z + size.z / 2f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Abs(float f) => Math.Abs(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public static class Time
    {
        // Advanced by the host, one frame at a time.
        public static float unscaledTime { get; set; }
    }
}
