/*
 * Stand-in for Unity's rendering types (Mesh, Material, Shader, Texture2D, renderers, TextMesh,
 * Font, Camera): they keep what is set on them, and meshes and textures keep their data, but
 * nothing is drawn; there is no renderer here.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology { Triangles, Lines }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextAlignment { Left, Center, Right }
    public enum TextAnchor { UpperLeft, MiddleCenter }

    public sealed class Mesh : Object
    {
        internal Vector3[] _vertices = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        internal int[][] _indices = { new int[0] };

        public Bounds bounds { get; set; }
        // Like Unity, the array getters hand out copies.
        public Vector3[] vertices { get { return (Vector3[])_vertices.Clone(); } set { _vertices = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])_uv.Clone(); } set { _uv = (Vector2[])value.Clone(); } }
        public Color[] colors { get { return (Color[])_colors.Clone(); } set { _colors = (Color[])value.Clone(); } }
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in _indices) all.AddRange(sub);
                return all.ToArray();
            }
            set { _indices = new[] { (int[])value.Clone() }; }
        }
        public int subMeshCount
        {
            get { return _indices.Length; }
            set { Array.Resize(ref _indices, value); for (int i = 0; i < value; i++) if (_indices[i] == null) _indices[i] = new int[0]; }
        }

        public void Clear() { _vertices = new Vector3[0]; _uv = new Vector2[0]; _colors = new Color[0]; _indices = new[] { new int[0] }; }
        public void SetVertices(List<Vector3> inVertices) { _vertices = inVertices.ToArray(); }
        /// <summary>
        /// Channels other than 0 are dropped in this stub, while Unity keeps the UVs of each
        /// channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) { _colors = inColors.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh) { _indices[submesh] = triangles.ToArray(); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { _indices[submesh] = (int[])indices.Clone(); }
        /// <summary>
        /// This does nothing here, so the stub holds no normals, while Unity computes them from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        internal override Object Clone()
        {
            var m = (Mesh)base.Clone();
            m._indices = (int[][])_indices.Clone();
            return m;
        }

        /// <summary>A UV sphere, the mesh of the sphere primitive.</summary>
        internal static Mesh Sphere(float radius, int slices, int stacks)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i <= stacks; i++)
            {
                float lat = Mathf.Deg2Rad * (180f * i / stacks - 90f);
                for (int j = 0; j <= slices; j++)
                {
                    float lon = Mathf.Deg2Rad * 360f * j / slices;
                    verts.Add(new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon)) * radius);
                    if (i < stacks && j < slices)
                    {
                        int a = i * (slices + 1) + j, b = a + slices + 1;
                        tris.Add(a); tris.Add(b); tris.Add(a + 1);
                        tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                    }
                }
            }
            var m = new Mesh { name = "Sphere" };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }
    }

    public sealed class Shader : Object
    {
        internal static readonly List<Shader> Loaded = new List<Shader>();

        public bool isSupported { get { return true; } }

        /// <summary>Any name gives a shader (the same one each time).</summary>
        public static Shader Find(string name)
        {
            // Unity's Find gives null for a shader it doesn't have, which this stub never does.
            foreach (Shader s in Loaded) if (s.name == name) return s;
            var shader = new Shader { name = name };
            Loaded.Add(shader);
            return shader;
        }

        internal bool Has(string property)
        {
            switch (property)
            {
                case "_Color": return true;
                case "_Cutoff": return name.Contains("Cutout");
                case "_Glossiness": case "_Metallic": return name == "Standard";
                default: return false;
            }
        }
    }

    public class Material : Object
    {
        private readonly Shader _shader;
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Material(Shader shader) { _shader = shader; color = Color.white; }

        public Color color { get; set; }
        public Texture mainTexture { get; set; }
        public bool HasProperty(string name) { return _shader != null && _shader.Has(name); }
        public void SetFloat(string name, float value) { _floats[name] = value; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) { _colors[name] = value; }
    }

    public class Texture : Object
    {
        internal int Width, Height;

        public int width { get { return Width; } }
        public int height { get { return Height; } }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>The pixels, RGBA32 rows from the bottom up.</summary>
        internal byte[] Data;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Width = width; Height = height;
            Data = new byte[width * height * 4];
        }

        public void LoadRawTextureData(byte[] data) { Data = (byte[])data.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            Data = new byte[colors.Length * 4];
            for (int i = 0; i < colors.Length; i++)
            {
                Data[i * 4] = colors[i].r; Data[i * 4 + 1] = colors[i].g; Data[i * 4 + 2] = colors[i].b; Data[i * 4 + 3] = colors[i].a;
            }
        }

        /// <summary>
        /// This does nothing in this stub, as nothing goes to the GPU, while Unity uploads the
        /// pixels and, when asked, rebuilds the mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Takes a PNG's size from its header; its pixels are not decoded (nothing is drawn).</summary>
        public bool LoadImage(byte[] data)
        {
            // Only a PNG header is recognised here, while Unity's LoadImage also takes JPG data.
            if (data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[12] != (byte)'I') return false;
            Width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            Height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            Data = new byte[Width * Height * 4];
            return true;
        }

        /// <summary>Lays the textures out in rows in one atlas and returns their rects in 0 to 1 coordinates.</summary>
        public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize, bool makeNoLongerReadable)
        {
            var at = new Vector2[textures.Length];
            int x = 0, y = 0, row = 0, w = 0;
            for (int i = 0; i < textures.Length; i++)
            {
                if (x > 0 && x + textures[i].Width > maximumAtlasSize) { x = 0; y += row + padding; row = 0; }
                at[i] = new Vector2(x, y);
                x += textures[i].Width + padding;
                row = Math.Max(row, textures[i].Height);
                w = Math.Max(w, x);
            }
            // The atlas grows to a power of two that holds every texture, whatever
            // maximumAtlasSize is, while Unity scales the textures down when they don't fit within
            // it.
            int size = 1;
            while (size < Math.Max(w, y + row)) size *= 2;
            Width = Height = size;
            Data = new byte[size * size * 4];
            var rects = new Rect[textures.Length];
            for (int i = 0; i < textures.Length; i++)
            {
                Texture2D t = textures[i];
                int tx = (int)at[i].x, ty = (int)at[i].y;
                for (int r = 0; r < t.Height && ty + r < size; r++)
                    Array.Copy(t.Data, r * t.Width * 4, Data, ((ty + r) * size + tx) * 4, Math.Min(t.Width, size - tx) * 4);
                rects[i] = new Rect(tx / (float)size, ty / (float)size, t.Width / (float)size, t.Height / (float)size);
            }
            return rects;
        }
    }

    public sealed class Font : Object
    {
        public Material material { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; }
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { _materials = new[] { value }; }
        }
        /// <summary>
        /// Both properties share one material here, while Unity's material getter clones the shared
        /// material for this renderer on first use.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public Material[] sharedMaterials { get { return (Material[])_materials.Clone(); } set { _materials = (Material[])value.Clone(); } }
        /// <summary>
        /// The block is dropped in this stub, while Unity applies its values when drawing the
        /// renderer.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }

        /// <summary>The world box around the object's mesh.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                return Physics.WorldBox(transform, mf.sharedMesh.bounds);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public Color color { get; set; }
        public TextAlignment alignment { get; set; }
        public TextAnchor anchor { get; set; }
    }

    public class Camera : Behaviour
    {
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera c in Object.FindObjectsOfType<Camera>()) if (c.enabled) list.Add(c);
                return list.ToArray();
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
