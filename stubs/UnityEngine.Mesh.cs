// Stand-in for the host engine's meshes and skin weights: a plain data holder that keeps the vertex channels,
// sub-meshes, bones and blend shapes the plug-in sets, with real bounds and normals, so its code runs.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine {
    public struct BoneWeight {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object {
        Vector3[] verts = new Vector3[0];
        readonly List<int[]> subs = new List<int[]> { new int[0] };
        readonly Dictionary<int, List<Vector4>> uvs = new Dictionary<int, List<Vector4>>();
        internal readonly List<(string name, float weight, Vector3[] vertices, Vector3[] normals, Vector3[] tangents)> blendShapes = new List<(string, float, Vector3[], Vector3[], Vector3[])>();
        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Color[] colors = new Color[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// Always true in this stub; in Unity a mesh imported without read/write access reports
        /// false.
        /// </summary>
        public bool isReadable => true;
        public bool dynamic { get; private set; }
        public int vertexCount => verts.Length;
        public int blendShapeCount => blendShapes.Count;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector2[] uv {
            get { var l = uvs.TryGetValue(0, out var c) ? c : new List<Vector4>(); var r = new Vector2[l.Count]; for (int i = 0; i < r.Length; i++) r[i] = new Vector2(l[i].x, l[i].y); return r; }
            set { var l = new List<Vector4>(); foreach (Vector2 v in value) l.Add(v); uvs[0] = l; }
        }
        public int subMeshCount {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); if (subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
        }
        public int[] triangles {
            get { var all = new List<int>(); foreach (int[] s in subs) all.AddRange(s); return all.ToArray(); }
            // Indices are stored unchecked here, while Unity rejects indices that reach past the
            // vertex count.
            set { subs.Clear(); subs.Add((int[])value.Clone()); RecalculateBounds(); }
        }
        protected internal override Object CloneAsset() {
            var m = new Mesh { name = name, verts = (Vector3[])verts.Clone(), normals = (Vector3[])normals.Clone(), tangents = (Vector4[])tangents.Clone(),
                colors = (Color[])colors.Clone(), boneWeights = (BoneWeight[])boneWeights.Clone(), bindposes = (Matrix4x4[])bindposes.Clone(), bounds = bounds, indexFormat = indexFormat };
            m.subs.Clear(); foreach (int[] s in subs) m.subs.Add((int[])s.Clone());
            foreach (var p in uvs) m.uvs[p.Key] = new List<Vector4>(p.Value);
            m.blendShapes.AddRange(blendShapes);
            return m;
        }
        public void Clear() {
            verts = new Vector3[0]; normals = new Vector3[0]; tangents = new Vector4[0]; colors = new Color[0];
            boneWeights = new BoneWeight[0]; bindposes = new Matrix4x4[0]; uvs.Clear(); blendShapes.Clear();
            subs.Clear(); subs.Add(new int[0]); bounds = default;
        }
        public void MarkDynamic() => dynamic = true;
        public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(verts); }
        public void SetUVs(int channel, List<Vector4> list) => uvs[channel] = new List<Vector4>(list);
        public void GetUVs(int channel, List<Vector4> list) { list.Clear(); if (uvs.TryGetValue(channel, out var l)) list.AddRange(l); }
        public void SetTriangles(int[] indices, int submesh, bool calculateBounds) {
            // Grows the sub-mesh count to fit the index, where Unity rejects a sub-mesh index at
            // or past subMeshCount.
            subMeshCount = System.Math.Max(subMeshCount, submesh + 1);
            subs[submesh] = (int[])indices.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        /// <summary>
        /// Keeps the given arrays as they are, so later edits to them show through. Unity copies
        /// the frame data and checks each array's length against the vertex count.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
            => blendShapes.Add((shapeName, frameWeight, deltaVertices, deltaNormals, deltaTangents));
        public void RecalculateBounds() {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals() {
            var n = new Vector3[verts.Length];
            foreach (int[] s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3) {
                    Vector3 f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }
}
