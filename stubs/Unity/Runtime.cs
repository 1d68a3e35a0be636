// Stand-in for the Unity engine's time, input, application, physics, rendering and texture types:
// the members the plugin and the game stand-in use, doing the plain real thing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
        Mouse0, Mouse1, Mouse2,
        JoystickButton0, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9
    }

    public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer, WindowsEditor, OSXEditor, LinuxEditor }

    public static class Application
    {
        /// <summary>
        /// This is always LinuxPlayer here, while Unity reports the platform the game is actually
        /// running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// This is a field the host can set, where Unity has a read-only property.
        /// </summary>
        public static bool isFocused = true;
    }

    /// <summary>One frame is 1/60 s of game time.</summary>
    public static class Time
    {
        public const float FrameSeconds = 1f / 60f;
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime => FrameSeconds;

        internal static void Advance()
        {
            frameCount++;
            time += FrameSeconds;
            unscaledTime += FrameSeconds;
        }
    }

    /// <summary>
    /// Keyboard and mouse as the host sets them: a change made between frames is seen by the next
    /// frame, down and up flags last that one frame, and the wheel delta lasts one frame.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new(), Down = new(), Up = new();
        private static readonly List<(KeyCode key, bool down)> Queued = new();
        private static Vector2 _queuedScroll;
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; private set; }

        public static void Press(KeyCode key) => Queued.Add((key, true));
        public static void Release(KeyCode key) => Queued.Add((key, false));
        public static void Scroll(float delta) => _queuedScroll += new Vector2(0f, delta);

        internal static void BeginFrame()
        {
            foreach (var (key, down) in Queued)
            {
                if (down && Held.Add(key)) Down.Add(key);
                if (!down && Held.Remove(key)) Up.Add(key);
            }
            Queued.Clear();
            mouseScrollDelta = _queuedScroll;
            _queuedScroll = Vector2.zero;
        }

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            mouseScrollDelta = Vector2.zero;
        }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => Up.Contains(KeyCode.Mouse0 + button);
    }

    public struct LayerMask
    {
        public static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
            "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
            "character_net", "character_noenv", "vehicle", "smoke", "", ""
        };

        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names) { int layer = NameToLayer(n); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>A box collider whose bounds stay world-aligned.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        /// <summary>
        /// The transform's scale is not applied to the size, unlike Unity, whose box bounds grow
        /// with the object's scale.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hit, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hit = default;
            float best = float.MaxValue;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, triggers))
            {
                // A ray whose origin lies inside a box hits it at distance 0 here, unlike Unity,
                // which does not report colliders that contain the ray's origin. Every hit is also
                // tested against axis-aligned bounds, not against the collider's real shape.
                if (!c.bounds.IntersectRay(origin, dir, out float d) || d > maxDistance || d >= best) continue;
                best = d;
                hit = new RaycastHit { collider = c, point = origin + dir * d };
            }
            return hit.collider != null;
        }

        /// <summary>
        /// The orientation argument is ignored and every box is axis-aligned, unlike Unity, which
        /// rotates the query box by it.
        /// </summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction triggers)
        {
            var box = new Bounds(center, halfExtents * 2f);
            int n = 0;
            foreach (Collider c in Candidates(mask, triggers))
            {
                if (n >= results.Length) break;
                if (box.Intersects(c.bounds)) results[n++] = c;
            }
            return n;
        }
    }

    public class Camera : Behaviour { }
    public class Light : Behaviour { }
    public class Joint : Component { }
    public class Rigidbody : Component { }
    public class ParticleSystem : Component { }
    public class ParticleSystemForceField : Behaviour { }
    public class AudioSource : Behaviour { }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new();
        public Material(string name, params (string key, float value)[] floats) { this.name = name; foreach (var f in floats) _floats[f.key] = f.value; }
        public Material(Material source) { name = source.name; _floats = new Dictionary<string, float>(source._floats); }
        public bool HasProperty(string property) => _floats.ContainsKey(property);
        public float GetFloat(string property) => _floats.TryGetValue(property, out float v) ? v : 0f;
        public void SetFloat(string property, float value) => _floats[property] = value;
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public enum TextureFormat { RGBA32, ARGB32, RGB24 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        private Color32[] _pixels;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        /// <summary>
        /// The format and mipChain arguments are ignored, and pixels are always kept as Color32.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect, pivot and pixelsPerUnit arguments are ignored, unlike Unity, which builds the
        /// sprite from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Events
{
    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<Action> _calls = new();
        public void AddListener(Action call) => _calls.Add(call);
        public void Invoke() { foreach (Action a in _calls.ToArray()) a(); }
    }
}
