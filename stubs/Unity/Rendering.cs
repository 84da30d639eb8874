// Stand-in for Unity's meshes, renderers, materials, sprites and textures: they keep what is set on them
// so that it can be read back, and draw nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4
    }

    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum IndexFormat
    {
        UInt32
    }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private List<int[]> _triangles = new List<int[]> { new int[0] };

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Color[] colors { get; set; } = new Color[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// This is always true here, whereas Unity reports false for meshes imported without
        /// read/write access.
        /// </summary>
        public bool isReadable { get; } = true;
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => _triangles.Count;
            set
            {
                while (_triangles.Count < value) _triangles.Add(new int[0]);
                if (value < _triangles.Count) _triangles.RemoveRange(value, _triangles.Count - value);
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in _triangles) all.AddRange(sub);
                return all.ToArray();
            }
            set => _triangles = new List<int[]> { (int[])value.Clone() };
        }

        public int[] GetTriangles(int submesh) => (int[])_triangles[submesh].Clone();
        public void SetTriangles(List<int> triangles, int submesh) => _triangles[submesh] = triangles.ToArray();
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Channels other than 0 and 1 are silently dropped here, whereas Unity also stores
            // channels 2 to 7.
            if (channel == 0) uv = uvs.ToArray();
            else if (channel == 1) uv2 = uvs.ToArray();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var sum = new Vector3[_vertices.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 n = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                sum[t[i]] += n;
                sum[t[i + 1]] += n;
                sum[t[i + 2]] += n;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normals = sum;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public class Light : Behaviour
    {
    }

    // Sprites/Default, the one built-in shader asked for, is known.
    public class Shader : Object
    {
        private static Shader s_sprites;

        public static Shader Find(string name) => name == "Sprites/Default" ? s_sprites ??= new Shader { name = name } : null;
    }

    public class Material : Object
    {
        /// <summary>
        /// The shader argument is discarded here, whereas a Unity material keeps it as its shader.
        /// </summary>
        public Material(Shader shader)
        {
        }
    }

    public struct GradientColorKey
    {
        /// <summary>
        /// Both color and time are discarded here, whereas Unity stores them in the key.
        /// </summary>
        public GradientColorKey(Color col, float time)
        {
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
        }
    }

    public class Gradient
    {
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        /// <summary>
        /// The colorKeys argument is ignored here, whereas Unity stores it alongside the alpha
        /// keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.alphaKeys = alphaKeys;
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; set; }
        public int height { get; set; }
    }

    public static class ImageConversion
    {
        // Reads a PNG's header (signature, then IHDR with the size); the pixels themselves are not needed.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // JPEG data is rejected here, whereas Unity's LoadImage also accepts JPG.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != signature[i]) return false;
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit => 100f;

        // The quad's corners in units, around the pivot.
        public Vector2[] vertices
        {
            get
            {
                Vector2 min = -pivot / pixelsPerUnit, max = (rect.size - pivot) / pixelsPerUnit;
                return new[] { min, new Vector2(min.x, max.y), max, new Vector2(max.x, min.y) };
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { rect = rect, pivot = Vector2.Scale(pivot, rect.size) };
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is fixed here, whereas Unity reports the graphics API actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
    }

    public static class Screen
    {
        /// <summary>
        /// This size is fixed here, whereas Unity returns the current window or screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
