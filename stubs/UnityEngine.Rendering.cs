// Stand-in for the engine's rendering and audio-source types (UnityEngine, UnityEngine.Rendering,
// UnityEngine.Audio): meshes, materials, shaders and textures that hold their data (images
// decode with StbImageSharp), renderers with world bounds, and audio sources that keep what
// they played so a run can see what was heard.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class Sprite : Object { }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;
        internal bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // textureFormat and mipChain are ignored, and pixels are always kept as Color32.
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!readable) throw new UnityException("Texture '" + name + "' is not readable.");
            if (colors.Length != width * height) throw new ArgumentException("Wrong number of pixels.");
            pixels = (Color32[])colors.Clone();
        }

        // Drops the CPU-side copy when asked to make the texture no longer readable.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // updateMipmaps is ignored and nothing is uploaded; the pixel array is kept, and only
            // later SetPixels32 calls are refused.
            if (makeNoLongerReadable) readable = false;
        }
    }

    public static class ImageConversion
    {
        // Decodes a PNG or JPEG into the texture and takes the image's own size; undecodable data
        // gives false.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult img;
            // Undecodable data leaves the texture unchanged here, whereas the engine fills it with
            // a small question-mark image.
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.width = img.Width;
            tex.height = img.Height;
            tex.pixels = new Color32[img.Width * img.Height];
            // Rows are copied in file order with the top row first, while the engine's pixel
            // arrays start at the bottom row.
            for (int i = 0; i < tex.pixels.Length; i++)
                tex.pixels[i] = new Color32(img.Data[i * 4], img.Data[i * 4 + 1], img.Data[i * 4 + 2], img.Data[i * 4 + 3]);
            tex.readable = !markNonReadable;
            return true;
        }
    }

    public class Shader : Object
    {
        internal HashSet<string> properties;

        // The host's lit shader and the properties it has.
        static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            { "HDRP/Lit", new[] { "_BaseColorMap", "_BaseColor", "_Smoothness", "_Metallic", "_EmissiveColor", "_EmissiveExposureWeight" } },
        };

        /// <summary>
        /// Only HDRP/Lit is known, so every other name gives null. Each call makes a new Shader
        /// rather than returning the same one.
        /// </summary>
        public static Shader Find(string name) =>
            known.TryGetValue(name, out string[] props) ? new Shader { name = name, properties = new HashSet<string>(props) } : null;
    }

    public class Material : Object
    {
        internal readonly Shader shader;
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class Mesh : Object
    {
        internal List<int[]> triangles = new List<int[]>();
        internal Bounds meshBounds;
        internal bool hasTangents;

        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];

        public int subMeshCount
        {
            get => triangles.Count;
            set { while (triangles.Count < value) triangles.Add(new int[0]); if (triangles.Count > value) triangles.RemoveRange(value, triangles.Count - value); }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// UV channels other than 0 are silently dropped, while the engine keeps up to eight.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);

        public void SetTriangles(int[] tris, int submesh)
        {
            // Unlike the engine's SetTriangles, this stub does not check that the index count is a
            // multiple of three, grows the mesh for a too-high submesh instead of failing, and
            // never recalculates the bounds.
            foreach (int i in tris)
                if (i < 0 || i >= vertices.Length) throw new ArgumentException("Triangle index out of range: " + i);
            if (submesh >= triangles.Count) subMeshCount = submesh + 1;
            triangles[submesh] = (int[])tris.Clone();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { meshBounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(new Bounds(v, Vector3.zero));
            meshBounds = b;
        }

        // Tangents come from normals and UVs, so both must be set first.
        public void RecalculateTangents()
        {
            if (normals.Length != vertices.Length || uv.Length != vertices.Length)
                throw new InvalidOperationException("RecalculateTangents needs normals and UVs for every vertex.");
            // Only a flag is set; no tangent values are computed or stored.
            hasTangents = true;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        internal virtual Bounds LocalBounds
        {
            get { MeshFilter f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.meshBounds : default; }
        }

        // The world-space box around what it draws.
        public Bounds bounds
        {
            get { Bounds local = LocalBounds; return transform.WorldBox(local.center, local.size); }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        internal override Bounds LocalBounds => localBounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Animator : Behaviour { }
    public class Camera : Behaviour { }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        [NonSerialized] readonly List<AudioClip> played = new List<AudioClip>();
        [NonSerialized] float clipStart = float.NaN;

        // Every clip this source started, in order (host's part: what was heard).
        public IReadOnlyList<AudioClip> Played => played;

        public bool isPlaying => clip != null && !float.IsNaN(clipStart) && (loop || Time.time < clipStart + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));

        public void Play()
        {
            clipStart = Time.time;
            if (clip != null) played.Add(clip);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// volumeScale is ignored, and the one-shot is only recorded.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) played.Add(clip); }

        // Stops the clip and cuts any one-shots still sounding.
        public void Stop() { clipStart = float.NaN; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        public AudioMixer(params string[] groupNames)
        {
            foreach (string n in groupNames) groups.Add(new AudioMixerGroup { name = n });
        }

        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.FindAll(g => g.name.StartsWith(subPath, StringComparison.Ordinal)).ToArray();
    }
}
