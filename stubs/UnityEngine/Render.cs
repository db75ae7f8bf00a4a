// Stand-in for Unity's rendering types (Shader, Material, Texture2D, Mesh, MeshFilter, Renderer,
// Sprite, TextMesh, AssetBundle, Rendering.ShadowCastingMode): nothing is drawn; materials hold
// their shader's properties and renderers know their bounds, as in the game. Shader.Find knows
// the game's two HDRP shaders and nothing else.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only On exists in this stub. Unity's ShadowCastingMode also has Off, TwoSided and
    /// ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { On }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new()
        {
            ["HDRP/Lit"] = new Shader("HDRP/Lit", "_BaseColor", "_Metallic", "_Smoothness", "_BaseColorMap"),
            ["HDRP/Unlit"] = new Shader("HDRP/Unlit", "_UnlitColor"),
        };
        internal readonly string[] Properties;
        Shader(string name, params string[] props) { this.name = name; Properties = props; }
        public static Shader Find(string name) => Known.TryGetValue(name, out var s) ? s : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; _values = new(source._values); }
        public bool HasProperty(string n) => shader != null && shader.Properties.Contains(n);
        public void SetColor(string n, Color c) => _values[n] = c;
        public Color GetColor(string n) => _values.TryGetValue(n, out var v) ? (Color)v : Color.black;
        public void SetFloat(string n, float f) => _values[n] = f;
        public void SetTexture(string n, Texture t) => _values[n] = t;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        readonly Color[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        /// <summary>
        /// Apply does nothing here, while Unity uploads the set pixels to the GPU. This stub only
        /// keeps them in the array.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object { }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }

        internal static Mesh Primitive(PrimitiveType t) => new()
        {
            name = t.ToString(),
            bounds = new Bounds(Vector3.zero, t switch
            {
                PrimitiveType.Cylinder or PrimitiveType.Capsule => new Vector3(1, 2, 1),
                PrimitiveType.Quad => new Vector3(1, 1, 0),
                PrimitiveType.Plane => new Vector3(10, 0, 10),
                _ => Vector3.one,
            }),
        };
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        bool _own;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }

        // The first read makes this renderer its own copy of the material.
        public Material material
        {
            get
            {
                if (!_own && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial); _own = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; _own = true; }
        }

        // The mesh's box under this object's transform, as an axis-aligned box in the world.
        public Bounds bounds
        {
            get
            {
                var m = GetComponent<MeshFilter>()?.sharedMesh;
                var local = m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    /// <summary>
    /// Like MeshRenderer, this stub's SkinnedMeshRenderer takes its bounds from a MeshFilter on the
    /// same object. Unity's uses its own skinned mesh and bounds instead.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer { }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float characterSize { get; set; } = 1f;
    }

    public class AssetBundle : Object
    {
        // No bundle can be read here: a file gives a bundle with nothing in it.
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;
        public T LoadAsset<T>(string name) where T : Object => null;
    }
}
