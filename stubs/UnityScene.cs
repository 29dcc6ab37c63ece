// Stand-in for Unity's scene, navigation, physics, camera and asset types (not the real engine):
// UnityEngine.SceneManagement, UnityEngine.AI (a flat open world), Camera/Physics/Ray, Screen, Application,
// Resources, Canvas/CanvasGroup, Texture2D/Sprite/Font holders, ScriptableObject, LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>A scene handle; default(Scene) is invalid (what prefabs report).</summary>
    public struct Scene
    {
        private readonly string _name;

        internal Scene(string name) { _name = name; }

        public string name => _name;

        public bool IsValid() => _name != null;
    }

    public static class SceneManager
    {
        /// <summary>Stand-in only: name of the active scene (the host sets it when it "loads" a scene).</summary>
        public static string ActiveSceneName = "Main";

        public static Scene GetActiveScene() => new Scene(ActiveSceneName);
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2,
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
    }

    public class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    /// <summary>A flat, open world: every point is on the mesh and every path is a straight line.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>Settable in the stand-in.</summary>
        public static int width { get; set; } = 1920;

        /// <summary>Settable in the stand-in.</summary>
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>Settable in the stand-in.</summary>
        public static bool isFocused { get; set; } = true;
    }

    public struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        /// <summary>Stand-in only: the screen area (x, y, width, height in pixels) a screen-point ray hits it in.</summary>
        public Rect ScreenArea { get; set; }
    }

    /// <summary>There is no geometry: a ray from a screen point hits the first active collider on a masked layer whose screen area holds the point.</summary>
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                var area = collider.ScreenArea;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (ray.origin.x < area.x || ray.origin.x > area.x + area.width || ray.origin.y < area.y || ray.origin.y > area.y + area.height) continue;
                hitInfo = new RaycastHit { collider = collider };
                return true;
            }
            return false;
        }
    }

    public struct LayerMask
    {
        private static readonly string[] Builtin = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        /// <summary>Built-in layer names map to their numbers; "Overlay" is layer 8 here; unknown names give -1.</summary>
        public static int NameToLayer(string layerName)
        {
            if (layerName == "Overlay") return 8;
            var i = Array.IndexOf(Builtin, layerName);
            return string.IsNullOrEmpty(layerName) ? -1 : i;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>A ray from the screen point straight into the scene (orthographic, along +z).</summary>
        public Ray ScreenPointToRay(Vector3 pos) => new Ray(new Vector3(pos.x, pos.y, 0f), Vector3.forward);
    }

    public class Canvas : Behaviour
    {
        public Camera worldCamera { get; set; }

        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class ScriptableObject : Object
    {
    }

    public class Font : Object
    {
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    /// <summary>A pixel holder.</summary>
    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private static Texture2D _white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[Math.Max(0, width * height)];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (var i = 0; i < _white._pixels.Length; i++) _white._pixels[i] = Color.white;
                }
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        public void SetPixels32(Color32[] colors)
        {
            for (var i = 0; i < Math.Min(colors.Length, _pixels.Length); i++)
                _pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }

        public void Apply() { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> BuiltIn = new Dictionary<string, Object>();

        /// <summary>One shared instance per (type, path), created on first request.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            var key = typeof(T).FullName + ":" + path;
            if (!BuiltIn.TryGetValue(key, out var res) || res == null)
                BuiltIn[key] = res = new T { name = path };
            return (T)res;
        }

        /// <summary>Every live object of type T, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in Object.Live)
                if (o is T t) found.Add(t);
            return found.ToArray();
        }
    }
}
