// Stand-in for UnityEngine.Mesh as data: vertex arrays, sub-mesh index lists, bone weights, blend-shape frames and
// bounds (kept by RecalculateBounds); also BoneWeight and the small box meshes behind GameObject.CreatePrimitive.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        internal sealed class BlendShapeFrame
        {
            public string name; public float weight; public Vector3[] deltaVertices, deltaNormals, deltaTangents;
        }

        internal Vector3[] verts = new Vector3[0];
        internal Vector3[] norms = new Vector3[0];
        internal Vector2[] uvs = new Vector2[0];
        internal Color[] cols = new Color[0];
        internal BoneWeight[] weights = new BoneWeight[0];
        internal Matrix4x4[] binds = new Matrix4x4[0];
        internal List<int[]> subMeshes = new List<int[]> { new int[0] };
        internal List<BlendShapeFrame> blendShapes = new List<BlendShapeFrame>();

        public Mesh() { }

        public Bounds bounds { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; }
        /// <summary>
        /// isReadable is fixed at true in this stub, while in Unity a mesh imported without
        /// Read/Write enabled reports false.
        /// </summary>
        public bool isReadable { get { return true; } }
        public int vertexCount { get { return verts.Length; } }
        // The array properties copy in and out, as Unity's do.
        public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = Copy(value); } }
        public Vector3[] normals { get { return (Vector3[])norms.Clone(); } set { norms = Copy(value); } }
        public Vector2[] uv { get { return (Vector2[])uvs.Clone(); } set { uvs = Copy(value); } }
        public BoneWeight[] boneWeights { get { return (BoneWeight[])weights.Clone(); } set { weights = Copy(value); } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])binds.Clone(); } set { binds = Copy(value); } }

        // All sub-meshes one after another; setting it leaves a single sub-mesh.
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] s in subMeshes) all.AddRange(s); return all.ToArray(); }
            // No check is made here that the index count is a multiple of three or that indices
            // stay within the vertex count; Unity refuses such arrays and logs an error.
            set { subMeshes = new List<int[]> { Copy(value) }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                var next = new List<int[]>();
                for (int i = 0; i < value; i++) next.Add(i < subMeshes.Count ? subMeshes[i] : new int[0]);
                subMeshes = next;
            }
        }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        public void SetTriangles(int[] tris, int submesh) { SetSubMesh(tris, submesh, true); }
        public void SetTriangles(List<int> tris, int submesh) { SetSubMesh(tris.ToArray(), submesh, true); }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds) { SetSubMesh(tris.ToArray(), submesh, calculateBounds); }
        void SetSubMesh(int[] tris, int submesh, bool calculateBounds)
        {
            var next = new List<int[]>(subMeshes);
            // A submesh number outside the current count throws from the list indexer in this
            // stub, whereas Unity logs an error and leaves the mesh unchanged; out-of-range vertex
            // indices also pass here unchecked.
            next[submesh] = Copy(tris);
            subMeshes = next;
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) { return (int[])subMeshes[submesh].Clone(); }

        public void SetVertices(List<Vector3> list) { verts = list.ToArray(); }
        public void SetNormals(List<Vector3> list) { norms = list.ToArray(); }
        /// <summary>
        /// Only channel 0 is kept and every other channel is silently dropped, unlike Unity, which
        /// stores several UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) { if (channel == 0) uvs = list.ToArray(); }
        public void SetColors(List<Color> list) { cols = list.ToArray(); }
        public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(verts); }
        public void GetNormals(List<Vector3> list) { list.Clear(); list.AddRange(norms); }

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0]; cols = new Color[0];
            weights = new BoneWeight[0]; binds = new Matrix4x4[0]; blendShapes = new List<BlendShapeFrame>();
            var empty = new List<int[]>();
            for (int i = 0; i < subMeshes.Count; i++) empty.Add(new int[0]);
            subMeshes = empty;
            bounds = new Bounds();
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed at each corner.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] s in subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    Vector3 face = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        // Tangents are never read back, so there is nothing to keep.
        public void RecalculateTangents() { }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var next = new List<BlendShapeFrame>(blendShapes);
            next.Add(new BlendShapeFrame { name = shapeName, weight = frameWeight, deltaVertices = Copy(deltaVertices), deltaNormals = Copy(deltaNormals), deltaTangents = Copy(deltaTangents) });
            blendShapes = next;
        }

        // Geometry of this mesh copied into another (SkinnedMeshRenderer.BakeMesh).
        internal void CopyInto(Mesh target, Vector3[] posedVertices, Vector3[] posedNormals)
        {
            target.verts = posedVertices; target.norms = posedNormals;
            target.uvs = (Vector2[])uvs.Clone(); target.cols = (Color[])cols.Clone();
            target.weights = new BoneWeight[0]; target.binds = new Matrix4x4[0]; target.blendShapes = new List<BlendShapeFrame>();
            target.subMeshes = new List<int[]>(subMeshes);
            target.RecalculateBounds();
        }

        // A box standing in for every primitive, sized like Unity's: 1 m sphere and cube, 2 m tall capsule and cylinder,
        // a flat 10 x 10 plane (XZ) and a flat 1 x 1 quad (XY).
        internal static Mesh Primitive(PrimitiveType type)
        {
            Vector3 size;
            switch (type)
            {
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: size = new Vector3(1f, 2f, 1f); break;
                case PrimitiveType.Plane: size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: size = new Vector3(1f, 1f, 0f); break;
                default: size = Vector3.one; break;
            }
            Vector3 h = size * 0.5f;
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            var mesh = new Mesh { name = type.ToString() };
            mesh.verts = v;
            mesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
