// Stand-in for the host engine's rendering objects (renderers, materials, property blocks, shaders, command
// buffers, blits, frustum tests): plain data holders that keep what the plug-in sets, so its code runs.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine {
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum BuiltinShaderType { DeferredShading = 0, DeferredReflections = 1, LegacyDeferredLighting = 2, ScreenSpaceShadows = 3, DepthNormals = 4, MotionVectors = 5, LightHalo = 6, LensFlare = 7 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public static class QualitySettings {
        public static ColorSpace activeColorSpace = ColorSpace.Linear;
        public static int antiAliasing = 0;
    }

    public class Shader : Object {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> builtins = new Dictionary<string, Shader>();
        public bool isSupported { get; internal set; } = true;
        public int passCount { get; internal set; } = 1;
        internal readonly HashSet<int> properties = new HashSet<int>();
        public Shader() { }
        public Shader(string name, int passCount, bool isSupported, IEnumerable<string> properties = null) {
            this.name = name; this.passCount = passCount; this.isSupported = isSupported;
            if (properties != null) foreach (string p in properties) this.properties.Add(PropertyToID(p));
        }
        /// <summary>
        /// IDs here are handed out in first-use order starting at 1 and never reset, whereas
        /// Unity's IDs are arbitrary numbers that can differ between runs, so no code should rely
        /// on their values.
        /// </summary>
        public static int PropertyToID(string name) {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        // The engine's own built-in shaders, reached by name.
        static Shader FindBuiltin(string name) {
            if (name != "Hidden/Internal-Colored" && name != "Hidden/Internal-DepthNormalsTexture") return null;
            if (!builtins.TryGetValue(name, out Shader s) || !s) builtins[name] = s = new Shader(name, 1, true);
            return s;
        }
        internal static Shader Builtin(string name) => FindBuiltin(name);
    }

    public class Material : Object {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal readonly Dictionary<int, Vector2> offsets = new Dictionary<int, Vector2>(), scales = new Dictionary<int, Vector2>();
        internal readonly Dictionary<int, Matrix4x4> matrices = new Dictionary<int, Matrix4x4>();
        internal readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        internal readonly HashSet<string> keywords = new HashSet<string>(), disabledPasses = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public string[] shaderKeywords { get => new List<string>(keywords).ToArray(); set { keywords.Clear(); foreach (string k in value) keywords.Add(k); } }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { name = source.name; CopyPropertiesFromMaterial(source); }
        public void CopyPropertiesFromMaterial(Material m) {
            shader = m.shader; renderQueue = m.renderQueue; enableInstancing = m.enableInstancing;
            Copy(m.floats, floats); Copy(m.vectors, vectors); Copy(m.textures, textures); Copy(m.offsets, offsets);
            Copy(m.scales, scales); Copy(m.matrices, matrices); Copy(m.tags, tags);
            keywords.Clear(); keywords.UnionWith(m.keywords); disabledPasses.Clear(); disabledPasses.UnionWith(m.disabledPasses);
        }
        static void Copy<K, V>(Dictionary<K, V> from, Dictionary<K, V> to) { to.Clear(); foreach (var p in from) to[p.Key] = p.Value; }
        protected internal override Object CloneAsset() => new Material(this);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Unlike Unity, which only asks whether the shader declares the property, this also
        /// answers true for any float, vector, texture or matrix set on the material itself, so
        /// setting a value makes HasProperty true.
        /// </summary>
        public bool HasProperty(int id) => floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id) || matrices.ContainsKey(id) || (shader && shader.properties.Contains(id));
        public void SetFloat(string name, float value) => floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetColor(string name, Color value) => vectors[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => vectors.TryGetValue(Shader.PropertyToID(name), out Vector4 v) ? (Color)v : default;
        public void SetVector(string name, Vector4 value) => vectors[Shader.PropertyToID(name)] = value;
        public void SetMatrix(string name, Matrix4x4 value) => matrices[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => textures[Shader.PropertyToID(name)] = value;
        public void SetTextureOffset(string name, Vector2 value) => offsets[Shader.PropertyToID(name)] = value;
        public void SetTextureScale(string name, Vector2 value) => scales[Shader.PropertyToID(name)] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public void SetShaderPassEnabled(string pass, bool enabled) { if (enabled) disabledPasses.Remove(pass); else disabledPasses.Add(pass); }
    }

    public sealed class MaterialPropertyBlock {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public bool HasProperty(int id) => values.ContainsKey(id);
        public float GetFloat(int id) => values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = (Vector4)value;
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public void SetMatrix(int id, Matrix4x4 value) => values[id] = value;
        internal void CopyFrom(Dictionary<int, object> other) { values.Clear(); if (other != null) foreach (var p in other) values[p.Key] = p.Value; }
    }

    public class Renderer : Component {
        // Property blocks are replaced, never changed in place, so a cloned renderer keeps its own.
        Dictionary<int, object> block = new Dictionary<int, object>();
        Dictionary<int, Dictionary<int, object>> blocks = new Dictionary<int, Dictionary<int, object>>();
        Material[] materials = new Material[0];
        Bounds? local;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public void GetSharedMaterials(List<Material> list) { list.Clear(); list.AddRange(materials); }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds localBounds {
            get { if (local.HasValue) return local.Value; Mesh mesh = BoundsMesh; return mesh ? mesh.bounds : default; }
            set => local = value;
        }
        public Bounds bounds {
            get {
                Bounds b = localBounds; Matrix4x4 m = localToWorldMatrix;
                Bounds world = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }
        public bool HasPropertyBlock() => block.Count > 0 || blocks.Count > 0;
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock source) => block = source == null ? new Dictionary<int, object>() : new Dictionary<int, object>(source.values);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int index) => dest.CopyFrom(blocks.TryGetValue(index, out var b) ? b : null);
        public void SetPropertyBlock(MaterialPropertyBlock source, int index) {
            blocks = new Dictionary<int, Dictionary<int, object>>(blocks);
            if (source == null) blocks.Remove(index); else blocks[index] = new Dictionary<int, object>(source.values);
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;
        // Bakes the mesh as posed by the current bones (linear blend skinning) into the given mesh.
        public void BakeMesh(Mesh target, bool useScale) {
            Mesh src = sharedMesh;
            target.Clear();
            if (!src) return;
            Vector3[] v = src.vertices, n = (Vector3[])src.normals.Clone(); BoneWeight[] w = src.boneWeights; Matrix4x4[] bind = src.bindposes;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            // If the bone weights, bind poses or bone count do not line up, the source vertices
            // and normals are copied unskinned; Unity would apply the bone pose anyway.
            if (w.Length == v.Length && bind.Length > 0 && bones.Length == bind.Length) {
                var skin = new Matrix4x4[bones.Length];
                for (int i = 0; i < skin.Length; i++) skin[i] = bones[i] ? toLocal * bones[i].localToWorldMatrix * bind[i] : Matrix4x4.identity;
                for (int i = 0; i < v.Length; i++) {
                    BoneWeight b = w[i]; Vector3 p = v[i];
                    v[i] = skin[b.boneIndex0].MultiplyPoint3x4(p) * b.weight0 + skin[b.boneIndex1].MultiplyPoint3x4(p) * b.weight1
                         + skin[b.boneIndex2].MultiplyPoint3x4(p) * b.weight2 + skin[b.boneIndex3].MultiplyPoint3x4(p) * b.weight3;
                    if (i < n.Length) n[i] = (skin[b.boneIndex0].MultiplyVector(n[i]) * b.weight0 + skin[b.boneIndex1].MultiplyVector(n[i]) * b.weight1
                         + skin[b.boneIndex2].MultiplyVector(n[i]) * b.weight2 + skin[b.boneIndex3].MultiplyVector(n[i]) * b.weight3).normalized;
                }
            }
            target.normals = n; target.uv = src.uv; target.colors = (Color[])src.colors.Clone();
            target.vertices = v;
            target.subMeshCount = src.subMeshCount;
            for (int i = 0; i < src.subMeshCount; i++) target.SetTriangles(src.GetTriangles(i), i, false);
            target.RecalculateBounds();
        }
    }

    public static class Graphics {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null, -1);
        /// <summary>
        /// Nothing is copied: the call only remembers the last source, material and pass on dest,
        /// and a null dest, which Unity treats as the screen, is dropped.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material material, int pass) {
            if (dest) dest.lastBlit = new RenderTexture.BlitRecord { source = source, material = material, pass = pass };
        }
    }

    public static class GL {
        // Converts a projection to the graphics API's clip space: depth 0..1 reversed (as on D3D-like devices),
        // and flipped vertically when rendering into a texture.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) {
            Matrix4x4 m = proj;
            for (int c = 0; c < 4; c++) {
                if (renderIntoTexture) m[1, c] = -proj[1, c];
                m[2, c] = -0.5f * proj[2, c] + 0.5f * proj[3, c];
            }
            return m;
        }
    }

    public static class GeometryUtility {
        // Left, right, bottom, top, near, far planes of a world-to-clip matrix, normals pointing inward.
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes) {
            Vector4 r3 = m.GetRow(3);
            for (int i = 0; i < 6; i++) {
                Vector4 r = m.GetRow(i / 2); float s = (i & 1) == 0 ? 1f : -1f;
                Vector3 n = new Vector3(r3.x + s * r.x, r3.y + s * r.y, r3.z + s * r.z); float len = n.magnitude;
                planes[i] = new Plane(n * (1f / len), (r3.w + s * r.w) / len);
            }
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds b) {
            foreach (Plane p in planes) {
                Vector3 n = p.normal, e = b.extents;
                float r = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
                if (p.GetDistanceToPoint(b.center) + r < 0f) return false;
            }
            return true;
        }
    }
}

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    [Flags] public enum UVChannelFlags { UV0 = 1, UV1 = 2, UV2 = 4, UV3 = 8 }
    public enum CameraEvent { BeforeDepthTexture = 0, AfterDepthTexture = 1, BeforeDepthNormalsTexture = 2, AfterDepthNormalsTexture = 3, BeforeGBuffer = 4, AfterGBuffer = 5, BeforeLighting = 6, AfterLighting = 7, BeforeFinalPass = 8, AfterFinalPass = 9, BeforeForwardOpaque = 10, AfterForwardOpaque = 11, BeforeImageEffectsOpaque = 12, AfterImageEffectsOpaque = 13, BeforeSkybox = 14, AfterSkybox = 15, BeforeForwardAlpha = 16, AfterForwardAlpha = 17, BeforeImageEffects = 18, AfterImageEffects = 19, AfterEverything = 20 }
    public enum BuiltinRenderTextureType { None = 0, CameraTarget = 2, Depth = 3, DepthNormals = 4 }

    public struct RenderTargetIdentifier {
        public readonly BuiltinRenderTextureType type;
        public readonly RenderTexture texture;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; texture = null; }
        public RenderTargetIdentifier(RenderTexture texture) { type = BuiltinRenderTextureType.None; this.texture = texture; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(RenderTexture texture) => new RenderTargetIdentifier(texture);
    }

    // Records the commands it is given; the stand-in draws nothing.
    public class CommandBuffer : IDisposable {
        public readonly List<string> commands = new List<string>();
        public string name { get; set; }
        /// <summary>
        /// Counts recorded commands, not bytes as in Unity, so it is zero exactly when the buffer
        /// is empty.
        /// </summary>
        public int sizeInBytes => commands.Count;
        public void Clear() => commands.Clear();
        public void ClearRenderTarget(bool depth, bool color, Color background) => commands.Add("ClearRenderTarget");
        public void SetRenderTarget(RenderTargetIdentifier color) => commands.Add("SetRenderTarget");
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => commands.Add("SetRenderTarget");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submesh, int pass, MaterialPropertyBlock properties) => commands.Add("DrawMesh " + (mesh ? mesh.name : ""));
        public void DrawRenderer(Renderer renderer, Material material, int submesh, int pass) => commands.Add("DrawRenderer " + (renderer ? renderer.name : ""));
        public void Release() => commands.Clear();
        public void Dispose() => Release();
    }

    public static class GraphicsSettings {
        public static Shader GetCustomShader(BuiltinShaderType type) => type == BuiltinShaderType.DepthNormals ? Shader.Builtin("Hidden/Internal-DepthNormalsTexture") : null;
    }
}
