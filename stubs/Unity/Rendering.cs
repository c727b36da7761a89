/*
 * Stand-in for Unity's rendering objects. Nothing is drawn on a screen: meshes keep what is set on
 * them, renderers keep their settings, and textures, render textures and
 * Graphics.Blit hold and copy real pixels, so icons made from other icons can be read back.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps mesh data, renderer settings and texture pixels in memory, with Blit and ReadPixels
    /// copying pixels between textures through RenderTexture.active.
    /// </summary>
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }
}

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
    }

    public sealed class Mesh : Object
    {
        private readonly List<int[]> _subMeshes = new List<int[]> { new int[0] };

        /// <summary>
        /// The format is only stored: the vertex count isn't limited to what 16-bit indices can
        /// reach, as it is in Unity.
        /// </summary>
        public Rendering.IndexFormat indexFormat { get; set; }

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; set; }

        public int vertexCount => vertices.Length;

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value)
                {
                    _subMeshes.Add(new int[0]);
                }
                _subMeshes.RemoveRange(value, _subMeshes.Count - value);
            }
        }

        /// <summary>The triangles of every submesh, one after another.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                _subMeshes.ForEach(all.AddRange);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndices(value, MeshTopology.Triangles, 0);
            }
        }

        // Only meaningful to the GPU's upload; kept for the calls.
        public void MarkDynamic()
        {
        }

        public void Clear()
        {
            vertices = new Vector3[0];
            colors = new Color[0];
            for (int i = 0; i < _subMeshes.Count; i++)
            {
                _subMeshes[i] = new int[0];
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();

        public void SetIndices(IList<int> indices, MeshTopology topology, int submesh)
        {
            foreach (int index in indices)
            {
                // The engine refuses indices past the vertex buffer as well.
                if (index < 0 || index >= vertices.Length)
                {
                    throw new ArgumentException($"Mesh.SetIndices: index {index} is out of bounds for {vertices.Length} vertices.");
                }
            }
            var copy = new int[indices.Count];
            indices.CopyTo(copy, 0);
            _subMeshes[submesh] = copy;
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var box = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 vertex in vertices)
            {
                box.Encapsulate(vertex);
            }
            bounds = box;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Shader : Object
    {
        // The built-in shaders that can be asked for by name.
        private static readonly Dictionary<string, Shader> BuiltIn = new Dictionary<string, Shader>();

        static Shader()
        {
            foreach (string name in new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Hidden/Internal-Colored" })
            {
                BuiltIn[name] = new Shader { name = name };
            }
        }

        /// <summary>
        /// Only the three names registered above are found; any other Unity built-in shader gives
        /// null here.
        /// </summary>
        public static Shader Find(string name) => BuiltIn.TryGetValue(name, out Shader shader) ? shader : null;
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            name = shader != null ? shader.name : "";
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum RenderTextureReadWrite
    {
        sRGB = 2,
    }

    /// <summary>Pixels in rows from the bottom up, as the engine keeps them.</summary>
    public class Texture : Object
    {
        internal Color[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }

        public int height { get; }

        // Nearest pixel at uv, clamped to the edge.
        internal Color Sample(float u, float v)
        {
            int x = Mathf.Clamp((int)Math.Floor(u * width), 0, width - 1);
            int y = Mathf.Clamp((int)Math.Floor(v * height), 0, height - 1);
            return pixels[y * width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The format and mipChain arguments are ignored, so the texture always holds one level of
        /// pixels and no mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : base(width, height)
        {
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels: the array's size doesn't match the texture.");
            }
            colors.CopyTo(pixels, 0);
        }

        /// <summary>
        /// Out-of-range coordinates always clamp to the edge here, whereas Unity clamps or repeats
        /// them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && x < width && y >= 0 && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        /// <summary>Reads the rectangle of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            if (active == null)
            {
                throw new InvalidOperationException("Texture2D.ReadPixels: no RenderTexture is active.");
            }
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fromX = (int)source.x + x;
                    int fromY = (int)source.y + y;
                    if (fromX < active.width && fromY < active.height)
                    {
                        SetPixel(destX + x, destY + y, active.pixels[fromY * active.width + fromX]);
                    }
                }
            }
        }

        // The pixels live on this side already; nothing to upload.
        public void Apply()
        {
        }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height)
            : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture and ignores depthBuffer, format and readWrite, where Unity
        /// reuses temporary textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temporary) => temporary.destroyed = true;
    }

    public static class Graphics
    {
        /// <summary>Each pixel of dest at uv takes the source's pixel at uv * scale + offset.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Unlike Unity, this Blit leaves RenderTexture.active unchanged and takes the nearest
            // source pixel rather than following the texture's filter mode.
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x;
                    float v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    dest.pixels[y * dest.width + x] = source.Sample(u, v);
                }
            }
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        // Sprites here aren't packed into atlases, so the texture rect is the sprite's rect.
        public Rect textureRect => rect;

        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// The pivot argument is ignored and not stored, unlike Unity, where it becomes the
        /// sprite's pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite
            {
                texture = texture,
                rect = rect,
                pixelsPerUnit = pixelsPerUnit,
            };
    }
}
