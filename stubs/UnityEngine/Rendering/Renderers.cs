// Stand-in for UnityEngine's renderers as data: Renderer (materials, shadow flags, property blocks, world bounds),
// MeshFilter, MeshRenderer, SkinnedMeshRenderer (with a plain BakeMesh), LineRenderer, LODGroup/LOD; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum SkinQuality { Auto = 0, Bone2 = 2, Bone4 = 4 }
    public enum LineTextureMode { Stretch, Tile }

    // In Unity a Renderer is a Component with its own enabled flag, not a Behaviour.
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        // Property blocks by material index, -1 for the whole renderer. Replaced, never changed in place, so a copy
        // made by Instantiate never shares changes with its original.
        Dictionary<int, Dictionary<string, object>> blocks = new Dictionary<int, Dictionary<string, object>>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set
            {
                var next = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1];
                next[0] = value;
                mats = next;
            }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { SetPropertyBlock(properties, -1); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var next = new Dictionary<int, Dictionary<string, object>>(blocks);
            if (properties == null) next.Remove(materialIndex);
            else next[materialIndex] = new Dictionary<string, object>(properties.values);
            blocks = next;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { GetPropertyBlock(dest, -1); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.values = blocks.TryGetValue(materialIndex, out var v) ? new Dictionary<string, object>(v) : new Dictionary<string, object>();
        }

        // World-space bounds; a renderer with no geometry is a point at its position.
        public Bounds bounds { get { return WorldBounds(); } }
        internal virtual Bounds WorldBounds() { return new Bounds(transform.position, Vector3.zero); }

        internal static Bounds Through(Bounds local, Matrix4x4 m)
        {
            Vector3 min = local.min, max = local.max;
            Bounds b = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
            return b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return base.WorldBounds();
            return Through(filter.sharedMesh.bounds, transform.localToWorldMatrix);
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];
        bool hasLocalBounds;
        Bounds ownBounds;
        // Blend-shape weights, copied before the first change in a copy made by Instantiate (owner is the id it belongs to).
        float[] shapeWeights = new float[0];
        int shapeOwner;

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get { return (Transform[])boneList.Clone(); } set { boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); } }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public Bounds localBounds
        {
            get { return hasLocalBounds ? ownBounds : sharedMesh != null ? sharedMesh.bounds : new Bounds(); }
            set { ownBounds = value; hasLocalBounds = true; }
        }

        internal override Bounds WorldBounds()
        {
            Transform space = rootBone != null ? rootBone : transform;
            return Through(localBounds, space.localToWorldMatrix);
        }

        public float GetBlendShapeWeight(int index) { return index < shapeWeights.Length ? shapeWeights[index] : 0f; }
        public void SetBlendShapeWeight(int index, float value)
        {
            if (shapeOwner != id || index >= shapeWeights.Length)
            {
                var next = new float[Math.Max(shapeWeights.Length, index + 1)];
                shapeWeights.CopyTo(next, 0);
                shapeWeights = next;
                shapeOwner = id;
            }
            shapeWeights[index] = value;
        }

        // The shared mesh as posed now: blend shapes at their weights (one frame per shape), then each vertex moved by
        // its weighted bones (bone * bindpose), in this renderer's local space.
        public void BakeMesh(Mesh mesh)
        {
            Mesh src = sharedMesh;
            if (src == null || mesh == null) return;
            Vector3[] v = (Vector3[])src.verts.Clone(), n = (Vector3[])src.norms.Clone();
            for (int s = 0; s < src.blendShapes.Count; s++)
            {
                Mesh.BlendShapeFrame frame = src.blendShapes[s];
                float f = frame.weight == 0f ? 0f : GetBlendShapeWeight(s) / frame.weight;
                if (f == 0f) continue;
                for (int i = 0; i < v.Length && i < frame.deltaVertices.Length; i++) v[i] += frame.deltaVertices[i] * f;
                for (int i = 0; i < n.Length && i < frame.deltaNormals.Length; i++) n[i] += frame.deltaNormals[i] * f;
            }
            BoneWeight[] w = src.weights;
            Matrix4x4[] binds = src.binds;
            // With no bones, no bind poses, or a weight count that differs from the vertex count,
            // skinning is skipped. The baked mesh then keeps the shared mesh's positions with only
            // blend shapes applied.
            if (boneList.Length > 0 && w.Length == v.Length && binds.Length > 0)
            {
                Matrix4x4 toLocal = transform.worldToLocalMatrix;
                var skin = new Matrix4x4[boneList.Length];
                for (int b = 0; b < skin.Length; b++)
                    skin[b] = boneList[b] != null && b < binds.Length ? toLocal * boneList[b].localToWorldMatrix * binds[b] : Matrix4x4.identity;
                for (int i = 0; i < v.Length; i++)
                {
                    BoneWeight bw = w[i];
                    Vector3 p = Vector3.zero, q = Vector3.zero;
                    Skin(skin, bw.boneIndex0, bw.weight0, v[i], i < n.Length ? n[i] : Vector3.zero, ref p, ref q);
                    Skin(skin, bw.boneIndex1, bw.weight1, v[i], i < n.Length ? n[i] : Vector3.zero, ref p, ref q);
                    Skin(skin, bw.boneIndex2, bw.weight2, v[i], i < n.Length ? n[i] : Vector3.zero, ref p, ref q);
                    Skin(skin, bw.boneIndex3, bw.weight3, v[i], i < n.Length ? n[i] : Vector3.zero, ref p, ref q);
                    v[i] = p;
                    if (i < n.Length) n[i] = q.normalized;
                }
            }
            src.CopyInto(mesh, v, n);
        }

        static void Skin(Matrix4x4[] skin, int bone, float weight, Vector3 v, Vector3 n, ref Vector3 p, ref Vector3 q)
        {
            if (weight == 0f || bone < 0 || bone >= skin.Length) return;
            p += skin[bone].MultiplyPoint3x4(v) * weight;
            q += skin[bone].MultiplyVector(n) * weight;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        // Points, copied before the first change in a copy made by Instantiate (owner is the id they belong to).
        Vector3[] points = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        int pointsOwner;

        public int positionCount
        {
            get { return points.Length; }
            set { var next = new Vector3[Math.Max(0, value)]; Array.Copy(points, next, Math.Min(points.Length, next.Length)); points = next; pointsOwner = id; }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (pointsOwner != id) { points = (Vector3[])points.Clone(); pointsOwner = id; }
            points[index] = position;
        }
        public void SetPositions(Vector3[] positions) { points = (Vector3[])positions.Clone(); pointsOwner = id; }
        public int GetPositions(Vector3[] positions)
        {
            int count = Math.Min(positions.Length, points.Length);
            Array.Copy(points, positions, count);
            return count;
        }

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }

        internal override Bounds WorldBounds()
        {
            if (points.Length == 0) return base.WorldBounds();
            Matrix4x4 m = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            // The bounds cover the points alone and take no account of startWidth, endWidth or
            // widthMultiplier, whereas Unity's line bounds include the line's width.
            Bounds b = new Bounds(m.MultiplyPoint3x4(points[0]), Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(m.MultiplyPoint3x4(p));
            return b;
        }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    // A Component with its own enabled flag, as in Unity.
    public sealed class LODGroup : Component
    {
        LOD[] levels = new LOD[0];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Always an empty array here, since nothing in this stub ever fills levels; a Unity
        /// LODGroup returns the levels given to it through SetLODs.
        /// </summary>
        public LOD[] GetLODs() { return (LOD[])levels.Clone(); }
    }
}
