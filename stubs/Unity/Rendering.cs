// Stand-in for Unity's rendering (UnityEngine, UnityEngine.Rendering): shaders and materials as property
// bags, meshes, renderers with world bounds, cameras, particle counts and GUI labels; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology
    {
        /// <summary>
        /// Unity's MeshTopology also has Quads, Lines, LineStrip and Points. Here only Triangles
        /// exists, and GetTopology returns it for every valid submesh.
        /// </summary>
        Triangles = 0
    }

    /// <summary>
    /// A named shader with a list of named, typed properties. A property is declared when it is
    /// first set on a material that uses the shader.
    /// </summary>
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Registry = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> IdNames = new List<string>();

        private readonly List<(int id, ShaderPropertyType type)> m_Properties = new List<(int, ShaderPropertyType)>();

        internal Shader(string name)
        {
            this.name = name;
        }

        /// <summary>The shader of that name, made the first time it is asked for.</summary>
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            // Unity's Shader.Find returns null when no shader has the name. This stub makes and
            // registers a new shader with no properties for any non-null name, so the lookup only
            // fails on null.
            if (!Registry.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader(name);
                Registry[name] = shader;
            }
            return shader;
        }

        /// <summary>A stable id per property name.</summary>
        public static int PropertyToID(string name)
        {
            name ??= "";
            if (!Ids.TryGetValue(name, out int id))
            {
                id = IdNames.Count;
                Ids[name] = id;
                IdNames.Add(name);
            }
            return id;
        }

        internal static string IdToName(int id) => id >= 0 && id < IdNames.Count ? IdNames[id] : "";

        public int GetPropertyCount() => m_Properties.Count;

        public string GetPropertyName(int propertyIndex) => IdToName(m_Properties[propertyIndex].id);

        public int GetPropertyNameId(int propertyIndex) => m_Properties[propertyIndex].id;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_Properties[propertyIndex].type;

        internal bool Declares(int id) => m_Properties.Exists(p => p.id == id);

        /// <summary>Declares the property if the shader does not have it yet.</summary>
        internal void Declare(int id, ShaderPropertyType type)
        {
            if (!Declares(id))
            {
                m_Properties.Add((id, type));
            }
        }

        public static void SetGlobalFloat(int nameID, float value) => StandIn.RenderWorld.GlobalFloats[nameID] = value;

        public static float GetGlobalFloat(int nameID) =>
            StandIn.RenderWorld.GlobalFloats.TryGetValue(nameID, out float value) ? value : 0f;

        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));

        public static void SetGlobalColor(int nameID, Color value) => StandIn.RenderWorld.GlobalColors[nameID] = value;

        public static Color GetGlobalColor(int nameID) =>
            StandIn.RenderWorld.GlobalColors.TryGetValue(nameID, out Color value) ? value : default;

        internal static void ClearRegistry()
        {
            Registry.Clear();
        }
    }

    public partial class Texture : Object
    {
    }

    /// <summary>A bag of properties over a shader; setting a property declares it on the shader.</summary>
    public partial class Material : Object
    {
        private readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> m_Colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, Vector2> m_Offsets = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, Vector2> m_Scales = new Dictionary<int, Vector2>();
        private string[] m_Keywords = Array.Empty<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>A copy of the source: its shader, name, queue, keywords and every property.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_RenderQueue = source.m_RenderQueue;
            m_Keywords = (string[])source.m_Keywords.Clone();
            foreach (var pair in source.m_Floats)
            {
                m_Floats[pair.Key] = pair.Value;
            }
            foreach (var pair in source.m_Colors)
            {
                m_Colors[pair.Key] = pair.Value;
            }
            foreach (var pair in source.m_Vectors)
            {
                m_Vectors[pair.Key] = pair.Value;
            }
            foreach (var pair in source.m_Textures)
            {
                m_Textures[pair.Key] = pair.Value;
            }
            foreach (var pair in source.m_Offsets)
            {
                m_Offsets[pair.Key] = pair.Value;
            }
            foreach (var pair in source.m_Scales)
            {
                m_Scales[pair.Key] = pair.Value;
            }
        }

        public Shader shader { get; set; }

        /// <summary>The material's own queue, or 2000 (the geometry queue, every shader's here) when it has none.</summary>
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : 2000;
            set => m_RenderQueue = value;
        }

        public string[] shaderKeywords
        {
            get => (string[])m_Keywords.Clone();
            set => m_Keywords = value != null ? (string[])value.Clone() : Array.Empty<string>();
        }

        /// <summary>Whether the shader has the property.</summary>
        public bool HasProperty(int nameID) => shader != null && shader.Declares(nameID);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>
        /// Every setter declares its property on the shader, so HasProperty,
        /// GetTexturePropertyNameIDs and the shader's property list grow as values are set. The
        /// shader is shared, so a property set on one material also shows on every other material
        /// that uses it. In Unity, a shader's properties come from its source, and setting a value
        /// on a material never adds one.
        /// </summary>
        private void Declare(int id, ShaderPropertyType type)
        {
            shader?.Declare(id, type);
        }

        public void SetFloat(int nameID, float value)
        {
            Declare(nameID, ShaderPropertyType.Float);
            m_Floats[nameID] = value;
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public float GetFloat(int nameID) => m_Floats.TryGetValue(nameID, out float value) ? value : 0f;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value)
        {
            Declare(nameID, ShaderPropertyType.Color);
            m_Colors[nameID] = value;
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public Color GetColor(int nameID) => m_Colors.TryGetValue(nameID, out Color value) ? value : default;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value)
        {
            Declare(nameID, ShaderPropertyType.Vector);
            m_Vectors[nameID] = value;
        }

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public Vector4 GetVector(int nameID) => m_Vectors.TryGetValue(nameID, out Vector4 value) ? value : default;

        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));

        /// <summary>Sets the texture of a slot; null empties it.</summary>
        public void SetTexture(int nameID, Texture value)
        {
            Declare(nameID, ShaderPropertyType.Texture);
            m_Textures[nameID] = value;
        }

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public Texture GetTexture(int nameID) => m_Textures.TryGetValue(nameID, out Texture value) ? value : null;

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public void SetTextureOffset(string name, Vector2 value)
        {
            int id = Shader.PropertyToID(name);
            Declare(id, ShaderPropertyType.Texture);
            m_Offsets[id] = value;
        }

        public Vector2 GetTextureOffset(string name) =>
            m_Offsets.TryGetValue(Shader.PropertyToID(name), out Vector2 value) ? value : Vector2.zero;

        public void SetTextureScale(string name, Vector2 value)
        {
            int id = Shader.PropertyToID(name);
            Declare(id, ShaderPropertyType.Texture);
            m_Scales[id] = value;
        }

        /// <summary>The tiling of a texture slot; (1, 1) until set.</summary>
        public Vector2 GetTextureScale(string name) =>
            m_Scales.TryGetValue(Shader.PropertyToID(name), out Vector2 value) ? value : new Vector2(1f, 1f);

        /// <summary>Ids of the shader's texture properties.</summary>
        public int[] GetTexturePropertyNameIDs()
        {
            var ids = new List<int>();
            if (shader != null)
            {
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                {
                    if (shader.GetPropertyType(i) == ShaderPropertyType.Texture)
                    {
                        ids.Add(shader.GetPropertyNameId(i));
                    }
                }
            }
            return ids.ToArray();
        }
    }

    /// <summary>
    /// Vertices and triangles per submesh; arrays are replaced, never changed in place. Normals, UVs and
    /// tangents are not kept: nothing reads them.
    /// </summary>
    public partial class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private int[][] m_SubMeshes = { Array.Empty<int>() };

        public Mesh()
        {
        }

        public Bounds bounds { get; set; }

        /// <summary>Whether the mesh's data can be read; a host may make a mesh unreadable.</summary>
        public bool isReadable { get; internal set; } = true;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
        }

        /// <summary>Setting a count keeps the first submeshes and adds empty ones.</summary>
        public int subMeshCount
        {
            get => m_SubMeshes.Length;
            set
            {
                var resized = new int[Math.Max(value, 0)][];
                for (int i = 0; i < resized.Length; i++)
                {
                    resized[i] = i < m_SubMeshes.Length ? m_SubMeshes[i] : Array.Empty<int>();
                }
                m_SubMeshes = resized;
            }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            m_Vertices = inVertices.ToArray();
        }

        public void SetNormals(List<Vector3> inNormals)
        {
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
        }

        public MeshTopology GetTopology(int submesh)
        {
            CheckSubMesh(submesh);
            return MeshTopology.Triangles;
        }

        public int[] GetTriangles(int submesh)
        {
            CheckSubMesh(submesh);
            return (int[])m_SubMeshes[submesh].Clone();
        }

        /// <summary>Replaces one submesh's triangles; bounds are recomputed unless told not to.</summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            CheckSubMesh(submesh);
            if (triangles.Count % 3 != 0)
            {
                throw new ArgumentException("The number of indices must be a multiple of 3.");
            }
            foreach (int index in triangles)
            {
                if (index < 0 || index >= m_Vertices.Length)
                {
                    throw new ArgumentException($"Index {index} is out of bounds of the {m_Vertices.Length} vertices.");
                }
            }
            var subMeshes = (int[][])m_SubMeshes.Clone();
            subMeshes[submesh] = triangles.ToArray();
            m_SubMeshes = subMeshes;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        /// <summary>The box around every vertex.</summary>
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var box = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 vertex in m_Vertices)
            {
                box.Encapsulate(vertex);
            }
            bounds = box;
        }

        public void RecalculateNormals()
        {
        }

        public void RecalculateTangents()
        {
        }

        private void CheckSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Length)
            {
                throw new IndexOutOfRangeException($"Submesh index {submesh} is out of range ({m_SubMeshes.Length} submeshes).");
            }
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
        private Material m_Instance;

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        /// <summary>A copy of the material array; setting stores a copy.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
        }

        /// <summary>The first material; setting replaces the first slot.</summary>
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                var materials = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                materials[0] = value;
                m_Materials = materials;
            }
        }

        /// <summary>The first material as this renderer's own copy, made on first use like Unity.</summary>
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null || shared == m_Instance)
                {
                    return shared;
                }
                m_Instance = new Material(shared) { name = shared.name + " (Instance)" };
                sharedMaterial = m_Instance;
                return m_Instance;
            }
            set => sharedMaterial = value;
        }

        /// <summary>World-space box of what the renderer draws.</summary>
        public Bounds bounds
        {
            get
            {
                if (TryGetLocalBounds(out Bounds local))
                {
                    return StandIn.PhysicsWorld.TransformBounds(local, transform.localToWorldMatrix);
                }
                return new Bounds(transform.position, Vector3.zero);
            }
        }

        internal virtual bool TryGetLocalBounds(out Bounds local)
        {
            local = default;
            return false;
        }
    }

    /// <summary>Draws the mesh of the MeshFilter on its GameObject.</summary>
    public partial class MeshRenderer : Renderer
    {
        internal override bool TryGetLocalBounds(out Bounds local)
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                local = filter.sharedMesh.bounds;
                return true;
            }
            local = default;
            return false;
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
    }

    public partial struct LOD
    {
        public Renderer[] renderers;
    }

    public partial class LODGroup : Component
    {
        private LOD[] m_Lods = Array.Empty<LOD>();

        /// <summary>
        /// Nothing here fills m_Lods, so this always returns an empty array. Unity's GetLODs
        /// returns the LODs the group was given.
        /// </summary>
        public LOD[] GetLODs() => (LOD[])m_Lods.Clone();
    }

    public partial class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active GameObject tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (camera != null && camera.isActiveAndEnabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture
    }

    /// <summary>
    /// Unity's ShadowCastingMode also has TwoSided and ShadowsOnly. This stub has only Off and On.
    /// </summary>
    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32
    }

    /// <summary>Passed to camera events; carries nothing here.</summary>
    public partial struct ScriptableRenderContext
    {
    }

    public static partial class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void BeginCamera(ScriptableRenderContext context, Camera camera) => beginCameraRendering?.Invoke(context, camera);

        internal static void EndCamera(ScriptableRenderContext context, Camera camera) => endCameraRendering?.Invoke(context, camera);

        internal static void ClearHandlers()
        {
            beginCameraRendering = null;
            endCameraRendering = null;
        }
    }
}
