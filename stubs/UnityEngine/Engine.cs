// Stand-in for Unity's engine services the plugin calls: Screen, Time and Input (state set by the
// host each frame), Application, Cursor, Camera (perspective world-to-screen projection), Canvas,
// physics over the scene's sphere colliders, LayerMask, Sprite/Texture2D pixels, Font, Resources
// and JsonUtility (handed on to Newtonsoft.Json).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Time
    {
        public static float time;
        public static float unscaledTime;
        public static float deltaTime = 1f / 60f;
        public static float unscaledDeltaTime = 1f / 60f;
        public static int frameCount;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static Vector3 mousePosition;
        public static Vector2 mouseScrollDelta;

        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetMouseButton(int b) => Held.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => Down.Contains(KeyCode.Mouse0 + b);

        // Host side: press, hold and release keys; Down lasts one frame.
        public static void Press(KeyCode k) { Held.Add(k); Down.Add(k); }
        public static void Release(KeyCode k) => Held.Remove(k);
        public static void EndFrame() { Down.Clear(); mouseScrollDelta = Vector2.zero; }
    }

    public static class Application
    {
        public static bool isFocused = true;
        public static event Action onBeforeRender;
        public static void InvokeOnBeforeRender() => onBeforeRender?.Invoke();
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// The cursor starts locked and hidden here, while Unity starts with CursorLockMode.None
        /// and a visible cursor.
        /// </summary>
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour
    {
        public static Camera main;
        public float fieldOfView = 65f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = transform.InverseTransformPoint(p);
            float f = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(Screen.width * 0.5f + v.x / v.z * f, Screen.height * 0.5f + v.y / v.z * f, v.z);
        }
    }

    // A root canvas in a screen-space mode covers the screen: an overlay one in pixels, a camera
    // one at its plane in front of its camera, scaled so that a canvas unit shows as a pixel. A
    // world-space canvas keeps its own position and size, in world units.
    public class Canvas : Behaviour, INeedsRect
    {
        private RenderMode mode;
        private Camera cam;
        private float plane = 100f;
        public RenderMode renderMode { get => mode; set { mode = value; Layout(); } }
        public Camera worldCamera { get => cam; set { cam = value; Layout(); } }
        public float planeDistance { get => plane; set { plane = value; Layout(); } }
        public int sortingOrder;
        public float scaleFactor = 1f;

        internal override void OnAdded() => Layout();

        private void Layout()
        {
            var rt = (RectTransform)transform;
            if (rt.parent != null || mode == RenderMode.WorldSpace) return;
            rt.sizeDelta = new Vector2(Screen.width, Screen.height);
            if (mode == RenderMode.ScreenSpaceCamera && cam != null)
            {
                float unit = 2f * plane * (float)Math.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f) / Screen.height;
                rt.localRotation = cam.transform.rotation;
                rt.localScale = new Vector3(unit, unit, unit);
                rt.localPosition = cam.transform.position + cam.transform.forward * plane;
                return;
            }
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;
            rt.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    /// <summary>
    /// The physics queries below treat every collider, whatever its subtype, as a sphere of this
    /// radius around center. Unity's Collider base has neither field, and each Unity shape is
    /// tested with its own geometry.
    /// </summary>
    public class Collider : Component
    {
        public Vector3 center;
        public float radius = 0.5f;
        public bool isTrigger;
        public bool enabled = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal Vector3 WorldCenter => transform.TransformPoint(center);
    }

    public class SphereCollider : Collider { }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool sleeping;
        public bool IsSleeping() => sleeping;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // The game's layer names, in order; the mask bit is the index.
        internal static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Water", "UI", "effect", "character", "piece",
            "terrain", "character_net", "character_ghost", "character_noenv", "vehicle", "static_solid",
            "Default_small", "piece_nonsolid", "item", "viewblock", "pathblock", "hitbox", "smoke"
        };

        public static int NameToLayer(string n) => Array.IndexOf(Names, n);

        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names) { int i = NameToLayer(n); if (i >= 0) m |= 1 << i; }
            return m;
        }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Colliders()
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.Components) if (c is Collider col && col.enabled) yield return col;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders())
            {
                if ((mask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                // Ray against the collider's sphere.
                Vector3 oc = origin - c.WorldCenter;
                float b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - c.radius * c.radius, disc = b * b - cc;
                if (disc < 0f) continue;
                float t = -b - (float)Math.Sqrt(disc);
                // Here a ray that starts inside a sphere hits at the far side. Unity's raycasts
                // report nothing for a collider the ray starts inside.
                if (t < 0f) t = -b + (float)Math.Sqrt(disc);
                if (t < 0f || t > maxDistance) continue;
                Vector3 point = origin + dir * t;
                hits.Add(new RaycastHit { point = point, distance = t, collider = c, normal = (point - c.WorldCenter).normalized });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 pos, float radius)
        {
            var list = new List<Collider>();
            foreach (Collider c in Colliders())
                if (Vector3.Distance(c.WorldCenter, pos) <= radius + c.radius) list.Add(c);
            return list.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 pos, float radius, Collider[] results)
        {
            Collider[] all = OverlapSphere(pos, radius);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

    public class Texture2D : Object
    {
        private Color32[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode;
        public bool isReadable = true;

        public Texture2D(int width, int height) { Reinitialize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; return true; }
        public void SetPixels32(Color32[] p) => pixels = (Color32[])p.Clone();
        /// <summary>
        /// Coordinates outside the texture are clamped to the edge pixel whatever the wrap mode,
        /// while Unity's GetPixel follows the texture's wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// The pivot is kept as passed, normalized to the rect, while Unity's Sprite.pivot gives it
        /// in pixels.
        /// </summary>
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = tex, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public static class Resources
    {
        internal static readonly List<Object> Loaded = new List<Object>();

        /// <summary>
        /// This returns only what the host has put in Loaded, so objects made in the scene at run
        /// time are missing, unlike in Unity.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Loaded) if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }

    /// <summary>
    /// Newtonsoft.Json also writes public properties and reads top-level arrays, which Unity's
    /// JsonUtility does not.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static string ToJson(object o) => JsonConvert.SerializeObject(o, Settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }

    /// <summary>
    /// All three levels go to standard error with no level mark, while Unity's log tags warnings
    /// and errors.
    /// </summary>
    public static class Debug
    {
        public static void Log(object o) => System.Console.Error.WriteLine(o);
        public static void LogWarning(object o) => System.Console.Error.WriteLine(o);
        public static void LogError(object o) => System.Console.Error.WriteLine(o);
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object { }
}
