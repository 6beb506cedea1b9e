// Stand-in for the Unity engine (UnityEngine, its input system and Addressables): a hierarchy of
// plain objects, textures as RGBA bytes and a frame loop driven by the host. Nothing is drawn.
using System.Collections;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SystemLanguage { ChineseSimplified = 40, ChineseTraditional = 41, English = 10, Japanese = 22 }

    public class Object : Il2CppSystem.Object
    {
        private static readonly MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;
        private string objectName = "";
        internal bool destroyed;
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object value) => value != null;
        public override bool Equals(object other) => other is Object value ? this == value : other is null && this == null;
        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>Destroys at once: children and components go too, and behaviours get OnDestroy.</summary>
        public static void Destroy(Object target)
        {
            // Unity only marks the object and destroys it after the current frame's Update loop;
            // this stub tears it down before returning.
            if (target is null || target.destroyed) return;
            target.OnDestroying();
        }
        private protected virtual void OnDestroying() => destroyed = true;

        /// <summary>Copies the whole hierarchy; references inside it are pointed at the copies.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = Copy(original, null, map);
            // instantiateInWorldSpace is ignored: reparenting never moves anything in this stub.
            copy.transform.SetParent(parent, false);
            copy.name = original.name + "(Clone)";
            foreach (var item in map.Values.OfType<Component>().Where(c => c is not Transform).ToArray()) Remap(item, map);
            foreach (var item in map.Values.OfType<Component>()) item.Cloned();
            return copy;
        }
        private static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            // Only name, layer, hideFlags and active state are carried over, so the copy's
            // transform position stays zero, whereas Unity copies each transform's local position.
            var copy = new GameObject(source.name) { layer = source.layer, hideFlags = source.hideFlags };
            copy.activeSelf = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components.Where(c => c is not Transform))
            {
                var item = (Component)clone.Invoke(component, null)!;
                item.Pointer = Fresh();
                item.gameObject = copy;
                copy.components.Add(item);
                map[component] = item;
            }
            copy.transform.SetParent(parent, false);
            foreach (var child in source.transform.children.ToArray()) Copy(child.gameObject, copy.transform, map);
            return copy;
        }
        private static void Remap(Component item, Dictionary<Object, Object> map)
        {
            for (var type = item.GetType(); type != null && type.Assembly == typeof(Object).Assembly; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(item);
                    if (value is Object target && map.TryGetValue(target, out var mapped)) field.SetValue(item, mapped);
                    else if (value is IEnumerable items && field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(Il2CppReferenceArray<>))
                    {
                        var element = field.FieldType.GetGenericArguments()[0];
                        var copied = items.Cast<object>().Select(o => o is Object x && map.TryGetValue(x, out var m) ? m : o).ToArray();
                        var array = Array.CreateInstance(element, copied.Length);
                        Array.Copy(copied, array, copied.Length);
                        field.SetValue(item, Activator.CreateInstance(field.FieldType, array));
                    }
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> components = new();
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Live.Add(this);
        }
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>Types of the stand-in are made as they are; any other type is an injected class and
        /// needs the class injector's registration, then is built through its IntPtr constructor.</summary>
        public Component AddComponent(Type type)
        {
            Component component;
            if (type.Assembly == typeof(GameObject).Assembly) component = (Component)Activator.CreateInstance(type)!;
            else if (!ClassInjector.IsTypeRegisteredInIl2Cpp(type)) throw new InvalidOperationException($"{type} is not registered in IL2CPP.");
            else component = (Component)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { Fresh() }, null)!;
            component.gameObject = this;
            components.Add(component);
            component.Cloned();
            return component;
        }
        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        private protected override void OnDestroying()
        {
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var component in components.ToArray()) Destroy(component);
            transform.SetParent(null, false);
            Live.Remove(this);
            base.OnDestroying();
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> Live = new();
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        /// <summary>Runs when the component is added or copied into a new hierarchy.</summary>
        internal virtual void Cloned() => Live.Add(this);
        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Visit(Transform node)
            {
                if (!includeInactive && !node.gameObject.activeInHierarchy) return;
                found.AddRange(node.gameObject.components.OfType<T>());
                foreach (var child in node.children) Visit(child);
            }
            Visit(transform);
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var node = transform; node is not null; node = node.parent)
                if (node.gameObject.components.OfType<T>().FirstOrDefault() is { } found) return found;
            return default;
        }
        private protected override void OnDestroying()
        {
            gameObject?.components.Remove(this);
            Live.Remove(this);
            base.OnDestroying();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        /// <summary>
        /// Always one: scale is not modelled here, whereas Unity multiplies the scales up the
        /// hierarchy.
        /// </summary>
        public Vector3 lossyScale => Vector3.one;
        /// <summary>
        /// worldPositionStays is ignored: position is a single stored value that reparenting never
        /// changes, whereas Unity keeps either the world or the local position.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
        internal override void Cloned() { }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
        private protected override void OnDestroying()
        {
            StandIn.Engine.Call(this, "OnDestroy");
            base.OnDestroying();
        }
    }

    public class Collider : Component { public bool enabled { get; set; } = true; }
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }
    public sealed class MeshFilter : Component { }
    public sealed class MeshRenderer : Component
    {
        /// <summary>The drawn extent: a text's measured size around its object, or nothing.</summary>
        public Bounds bounds
        {
            get
            {
                // Unity takes the bounds from the rendered mesh in world space; this stub asks the
                // object's FastText for its measured size instead.
                var text = GetComponent<FastText.FastText>();
                var size = text != null ? text.Measure() : Vector2.zero;
                return new Bounds(transform.position, new Vector3(size.x, size.y, 0));
            }
        }
        public Material material { get; set; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public class Material : Object
    {
        public Material() { }
        public Material(Material source)
        {
            mainTexture = source.mainTexture;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
        }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
    }

    public class Texture : Object
    {
        /// <summary>RGBA32, four bytes a pixel, rows from the bottom up.</summary>
        internal byte[] pixels = Array.Empty<byte>();
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal static readonly List<Texture2D> Live = new();
        private static Texture2D white;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // textureFormat and mipChain are ignored: the buffer is always four bytes a pixel,
            // with no mip levels.
            pixels = new byte[width * height * 4];
            Live.Add(this);
        }
        public static Texture2D whiteTexture => white ??= Filled(4, 4, Color.white, "UnityWhite");
        internal static Texture2D Filled(int width, int height, Color color, string name)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name };
            byte[] rgba = { (byte)(color.r * 255), (byte)(color.g * 255), (byte)(color.b * 255), (byte)(color.a * 255) };
            for (var i = 0; i < texture.pixels.Length; i++) texture.pixels[i] = rgba[i % 4];
            Live.Remove(texture);
            return texture;
        }
        public void LoadRawTextureData(Il2CppStructArray<byte> data)
        {
            if (data.Length != pixels.Length) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            pixels = data.ToArray();
        }
        public Il2CppStructArray<byte> GetRawTextureData() => new(pixels);
        /// <summary>
        /// A no-op: the pixel array is the only copy, so nothing is uploaded, and
        /// makeNoLongerReadable does not drop the data as Unity does.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>Copies from the active render texture into this texture at the destination.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels without an active render texture.");
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx >= width || dy >= height) continue;
                    Buffer.BlockCopy(from.pixels, (sy * from.width + sx) * 4, pixels, (dy * width + dx) * 4, 4);
                }
        }
        private protected override void OnDestroying() { Live.Remove(this); base.OnDestroying(); }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) { this.width = width; this.height = height; pixels = new byte[width * height * 4]; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call makes a new texture and ignores depthBuffer, while Unity may hand back a
        /// pooled one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new(width, height);
        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }

    public static class Graphics
    {
        /// <summary>
        /// Unlike Unity, Blit here leaves RenderTexture.active unchanged.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        /// <summary>Nearest-neighbour copy of the source region given by scale and offset.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                {
                    var u = offset.x + scale.x * (x + .5f) / dest.width;
                    var v = offset.y + scale.y * (y + .5f) / dest.height;
                    // Source coordinates are clamped whatever the wrapMode, and filterMode is
                    // ignored; Unity samples through a shader that honours both.
                    var sx = Math.Clamp((int)Math.Floor(u * source.width), 0, source.width - 1);
                    var sy = Math.Clamp((int)Math.Floor(v * source.height), 0, source.height - 1);
                    Buffer.BlockCopy(source.pixels, (sy * source.width + sx) * 4, dest.pixels, (y * dest.width + x) * 4, 4);
                }
        }
    }

    public static class Application
    {
        public static string dataPath { get; internal set; } = Path.Combine(AppContext.BaseDirectory, "Game", "infalsus_Data");
        public static string streamingAssetsPath { get; internal set; } = Path.Combine(AppContext.BaseDirectory, "Game", "infalsus_Data", "StreamingAssets");
        /// <summary>
        /// Fixed here; Unity reports the operating system's language.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.ChineseSimplified;
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        /// <summary>
        /// Exact comparison of each component, whereas Unity's Vector2, Vector3 and Color equality
        /// operators treat nearly equal values as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public bool Equals(Vector2 other) => this == other;
        public override bool Equals(object other) => other is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public bool Equals(Vector3 other) => this == other;
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public bool Equals(Color other) => this == other;
        public override bool Equals(object other) => other is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Ray { public Vector3 origin, direction; }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Abs(float value) => Math.Abs(value);
    }

}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete
    }

    public sealed class KeyControl { public bool isPressed { get; internal set; } }

    public sealed class Keyboard
    {
        /// <summary>
        /// Never null here, whereas the input system leaves current null when no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current { get; internal set; } = new();
        public KeyControl shiftKey { get; } = new();
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class Operation
    {
        internal int Frame;
        internal string Key;
        internal AsyncOperationStatus Status;
        internal object Result;
        internal Exception Error;
    }

    public readonly struct AsyncOperationHandle<TObject>
    {
        private readonly Operation operation;
        internal AsyncOperationHandle(Operation operation) => this.operation = operation;
        internal Operation Operation => operation;
        public bool IsValid() => operation != null;
        public bool IsDone => operation?.Status is AsyncOperationStatus.Succeeded or AsyncOperationStatus.Failed;
        public AsyncOperationStatus Status => operation?.Status ?? AsyncOperationStatus.None;
        public TObject Result => operation?.Result is TObject result ? result : default;
        public Exception OperationException => operation?.Error;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public class AssetReference
    {
        public AssetReference(string guid) => AssetGUID = guid;
        public string AssetGUID { get; }
        public object RuntimeKey => AssetGUID;
    }

    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }

    /// <summary>Loads complete on a frame after the one that asked; an unknown key fails.</summary>
    public static class Addressables
    {
        internal static readonly Dictionary<string, Object> Catalog = new();
        private static readonly List<Operation> pending = new();

        static Addressables() => StandIn.Engine.FrameWork.Add(Complete);

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var operation = new Operation { Frame = StandIn.Engine.FrameCount, Key = key is AssetReference reference ? reference.AssetGUID : key?.ToString() };
            pending.Add(operation);
            return new AsyncOperationHandle<TObject>(operation);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            // The handle stays valid and keeps its status after release, whereas Addressables
            // invalidates a released handle.
            if (handle.Operation is { } operation) { pending.Remove(operation); operation.Result = null; }
        }

        private static void Complete(int frame)
        {
            foreach (var operation in pending.Where(o => o.Frame < frame).ToArray())
            {
                pending.Remove(operation);
                // A failed load carries an InvalidOperationException, whereas Addressables reports
                // an unknown key with its own InvalidKeyException.
                if (operation.Key != null && Catalog.TryGetValue(operation.Key, out var asset) && asset != null)
                    (operation.Status, operation.Result) = (AsyncOperationStatus.Succeeded, asset);
                else
                    (operation.Status, operation.Error) = (AsyncOperationStatus.Failed, new InvalidOperationException($"Invalid key '{operation.Key}'."));
            }
        }
    }
}

namespace StandIn
{
    using System.Reflection;
    using UnityEngine;

    /// <summary>The frame loop: the host calls Frame(); every active behaviour's Update runs, and
    /// loads asked for in an earlier frame complete.</summary>
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        internal static readonly List<Action<int>> FrameWork = new();
        public static int FrameCount { get; private set; }

        public static void Frame()
        {
            FrameCount++;
            foreach (var work in FrameWork.ToArray()) work(FrameCount);
            // Only Update is called each frame, and OnDestroy on destruction; Unity also calls
            // Awake, OnEnable, Start, LateUpdate and OnDisable, which this stub never does, not
            // even from SetActive or enabled.
            foreach (var behaviour in Component.Live.OfType<MonoBehaviour>().ToArray())
                if (!behaviour.destroyed && behaviour.isActiveAndEnabled) Call(behaviour, "Update");
        }

        internal static void Call(object target, string name)
        {
            var key = (target.GetType(), name);
            if (!methods.TryGetValue(key, out var method))
            {
                for (var type = target.GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException exception) { Console.WriteLine($"[Error  :Unity] {exception.InnerException}"); }
        }
    }
}
