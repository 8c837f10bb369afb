// Stand-in for the Unity engine: meshes, materials, shaders, textures, renderers, cameras and animators; they keep their data, nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum CullMode { Off }
    public enum ShadowCastingMode { Off, On }
    public enum RenderQueue { Transparent = 3000 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { Tight = 1 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum StereoTargetEyeMask { None, Both = 3 }

    public sealed class Shader : Object
    {
        // The built-in shaders the stand-in knows, with the properties each declares.
        private static readonly Dictionary<string, string[]> BuiltIn = new()
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_EmissionColor" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Unlit/Transparent"] = new[] { "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["UI/Default"] = new[] { "_MainTex", "_Color" },
            ["Legacy Shaders/Particles/Additive"] = new[] { "_TintColor", "_MainTex", "_InvFade" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex", "_InvFade" },
        };
        private static readonly Dictionary<string, Shader> Loaded = new();
        private static readonly List<string> PropertyNames = new();
        internal string[] Properties = Array.Empty<string>();

        public static Shader Find(string name)
        {
            lock (Loaded)
            {
                if (Loaded.TryGetValue(name ?? string.Empty, out var s) && s) return s;
                // Only the names in the table above are found, and any other name gives null, even
                // one that Unity would load because the shader is included in the build.
                if (name is null || !BuiltIn.TryGetValue(name, out var props)) return null;
                return Loaded[name] = new Shader { name = name, Properties = props, hideFlags = HideFlags.DontUnloadUnusedAsset };
            }
        }

        public static int PropertyToID(string name)
        {
            lock (PropertyNames)
            {
                var i = PropertyNames.IndexOf(name);
                if (i < 0) { PropertyNames.Add(name); i = PropertyNames.Count - 1; }
                return i;
            }
        }

        internal static string PropertyName(int id) { lock (PropertyNames) return PropertyNames[id]; }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new();
        public void SetColor(string name, Color value) => Values[name] = value;
        public void SetColor(int id, Color value) => Values[Shader.PropertyName(id)] = value;
        public void SetTexture(string name, Texture value) => Values[name] = value;
        public void Clear() => Values.Clear();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new();
        public Shader shader { get; set; }
        /// <summary>
        /// The queue stays at 2000 until it is set, whatever the shader; Unity reports the shader's
        /// own queue until then, such as 3000 for a transparent shader.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? string.Empty; }

        public bool HasProperty(string name) => shader is not null && Array.IndexOf(shader.Properties, name) >= 0;
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetInt(string name, int value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        public Bounds bounds { get; private set; }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); } }
        /// <summary>
        /// triangles, colors and uv keep and return the very array they were given, with no copy
        /// and no check against the vertex count; Unity copies these arrays and refuses any that do
        /// not match the vertices.
        /// </summary>
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public int vertexCount => _vertices.Length;
        /// <summary>
        /// This is a plain settable count with no shapes behind it; in Unity the count is read-only
        /// and reflects the blend shapes the mesh actually holds.
        /// </summary>
        public int blendShapeCount { get; set; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // The outline of Unity's primitive meshes, enough for their bounds.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var (x, y, z) = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => (0.5f, 1f, 0.5f),
                PrimitiveType.Plane => (5f, 0f, 5f),
                PrimitiveType.Quad => (0.5f, 0.5f, 0f),
                _ => (0.5f, 0.5f, 0.5f)
            };
            var corners = new List<Vector3>();
            foreach (var sx in new[] { -1, 1 })
                foreach (var sy in new[] { -1, 1 })
                    foreach (var sz in new[] { -1, 1 })
                        corners.Add(new Vector3(sx * x, sy * y, sz * z));
            return new Mesh { name = type.ToString(), vertices = corners.Distinct().ToArray() };
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        private readonly MaterialPropertyBlock _block = new();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new[] { value }; else _materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.Values.Clear();
            foreach (var pair in _block.Values) block.Values[pair.Key] = pair.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            _block.Values.Clear();
            if (block is not null) foreach (var pair in block.Values) _block.Values[pair.Key] = pair.Value;
        }

        public Bounds bounds => WorldBounds(LocalBounds, BoundsSpace);
        internal virtual Bounds LocalBounds => default;
        internal virtual Transform BoundsSpace => transform;

        // The world-axis box around the eight corners of a local box.
        internal static Bounds WorldBounds(Bounds local, Transform space)
        {
            if (space is null) return local;
            var result = new Bounds(space.TransformPoint(local.center), Vector3.zero);
            for (var i = 0; i < 8; i++)
            {
                var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                result.Encapsulate(space.TransformPoint(corner));
            }
            return result;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> _weights = new();
        private Bounds? _localBounds;
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new(0);
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get => _localBounds ?? sharedMesh?.bounds ?? default; set => _localBounds = value; }
        public float GetBlendShapeWeight(int index) => _weights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => _weights[index] = value;
        internal override Bounds LocalBounds => localBounds;
        internal override Transform BoundsSpace => rootBone ? rootBone : transform;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }

        /// <summary>
        /// Only the points are counted, so the line's width is left out and a straight line along x
        /// gets zero height and depth; Unity's bounds include the width.
        /// </summary>
        internal override Bounds LocalBounds
        {
            get
            {
                if (_positions.Length == 0) return default;
                var b = new Bounds(_positions[0], Vector3.zero);
                foreach (var p in _positions) b.Encapsulate(p);
                return b;
            }
        }
        internal override Transform BoundsSpace => useWorldSpace ? null : transform;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            _pixels = new Color32[Math.Max(0, width * height)];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white) return _white;
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", hideFlags = HideFlags.DontUnloadUnusedAsset };
                Array.Fill(_white._pixels, new Color32(255, 255, 255, 255));
                _white._pixels = null;
                return _white;
            }
        }

        private Color32[] Readable => _pixels ?? throw new InvalidOperationException($"Texture '{name}' is not readable.");
        public void SetPixels(Color[] colors)
        {
            var p = Readable;
            if (colors.Length != p.Length) throw new ArgumentException("The pixel array does not match the texture size.");
            for (var i = 0; i < p.Length; i++) p[i] = colors[i];
        }
        public void SetPixels32(Color32[] colors)
        {
            var p = Readable;
            if (colors.Length != p.Length) throw new ArgumentException("The pixel array does not match the texture size.");
            Array.Copy(colors, p, p.Length);
        }

        public void LoadRawTextureData(byte[] data)
        {
            var p = Readable;
            int stride = format == TextureFormat.RGB24 ? 3 : 4;
            if (data.Length < p.Length * stride) throw new ArgumentException("Not enough data provided (will result in overread).");
            for (var i = 0; i < p.Length; i++)
            {
                var o = i * stride;
                p[i] = format switch
                {
                    TextureFormat.RGB24 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    TextureFormat.ARGB32 => new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]),
                    _ => new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]),
                };
            }
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            _ = Readable;
            if (makeNoLongerReadable) _pixels = null;
        }

        // Sizes the texture from an encoded PNG or JPEG header; the pixels are not decoded.
        internal bool LoadEncoded(byte[] data, bool markNonReadable)
        {
            if (!ImageHeader.TryReadSize(data, out var w, out var h)) return false;
            width = w; height = h;
            // The format stays as constructed, and readable pixels are all zero; Unity decodes the
            // image's colors and switches the format to ARGB32 for PNG and RGB24 for JPEG.
            _pixels = markNonReadable ? null : new Color32[w * h];
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false) => tex.LoadEncoded(data, markNonReadable);
    }

    internal static class ImageHeader
    {
        internal static bool TryReadSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d is null || d.Length < 24) return false;
            // PNG: signature, then the IHDR chunk holding big-endian width and height.
            if (d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                width = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
                height = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
                return width > 0 && height > 0;
            }
            if (d[0] != 0xFF || d[1] != 0xD8) return false;
            // JPEG: walk the segments to a start-of-frame marker.
            var i = 2;
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) { i++; continue; }
                var marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker is 0xD8 or 0x01 or >= 0xD0 and <= 0xD7) { i += 2; continue; }
                var length = d[i + 2] << 8 | d[i + 3];
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                {
                    height = d[i + 5] << 8 | d[i + 6];
                    width = d[i + 7] << 8 | d[i + 8];
                    return width > 0 && height > 0;
                }
                i += 2 + length;
            }
            return false;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public int depth { get; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int antiAliasing { get; set; } = 1;

        /// <summary>
        /// The depth and format arguments are dropped, so depth always reads 0; Unity keeps the
        /// requested depth-buffer bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height;
        }
        // There is no GPU: creating and releasing the texture have nothing to allocate.
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("The sprite rect lies outside the texture.");
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => LiveOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// The aspect is fixed at 1 until it is set; Unity derives a camera's aspect from the size
        /// of the screen or of the target texture.
        /// </summary>
        public float aspect { get; set; } = 1f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        // Nothing is drawn.
        public void Render() { }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<HumanBodyBones, Transform> _bones = new();
        /// <summary>
        /// The animator counts as humanoid as soon as any bone is mapped; Unity decides this from
        /// the avatar.
        /// </summary>
        public bool isHuman => _bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones bone) => _bones.TryGetValue(bone, out var t) && t ? t : null;
        // Stand-in hook: the humanoid mapping Unity reads from an avatar asset is set by the game stand-in.
        public void SetBoneTransform(HumanBodyBones bone, Transform transform) => _bones[bone] = transform;
    }

    public static class Cursor
    {
    }
}
