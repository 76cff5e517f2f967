/*
 * Drives a 15-bone skinned view of a unit from its physics bodies and limb anchors. The
 * constructor records which of the unit's renderers and LOD groups are enabled and builds a root
 * holding one transform per rest anchor. Mesh and Renderer then build translation-only skinned
 * meshes on those bones and note which vertices follow each foot. Step does nothing until Bind has
 * stored the bodies' offsets and anchors. Each Step then places the root on the main body,
 * measures foot clearance and feeds tracked points to PhysicalSkinPose, which solves the bone
 * poses that are copied onto the transforms. Dispose restores the recorded enabled states and
 * destroys the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace MarvelPrototype {
    /// <summary>
    /// Three axis vectors forming a rotation frame, with no translation.
    /// </summary>
    internal struct RigBasis {
        internal RigPoint X, Y, Z;
        internal static RigBasis Identity {
            get { return new RigBasis { X = new RigPoint(1, 0, 0), Y = new RigPoint(0, 1, 0), Z = new RigPoint(0, 0, 1) }; }
        }
        /// <summary>
        /// Maps a point in the frame's local coordinates into the outer space as a weighted sum of
        /// the axes.
        /// </summary>
        internal RigPoint Apply(RigPoint p) { return X * p.X + Y * p.Y + Z * p.Z; }

        /// <summary>
        /// Returns target unchanged if it lies within `degrees` of parent; otherwise it returns
        /// parent turned toward target by exactly the limit. Entry m_ij is parent axis i dotted
        /// with target axis j, so m is target's rotation relative to parent, expressed in parent
        /// coordinates. For example, a 60° relative turn with a 40° limit yields parent rotated 40°
        /// about the same axis. A non-finite target or a degenerate quaternion falls back to
        /// parent.
        /// </summary>
        internal static RigBasis Limited(RigBasis parent, RigBasis target, float degrees) {
            if (!PhysicalSkinPose.Finite(target.X) || !PhysicalSkinPose.Finite(target.Y) || !PhysicalSkinPose.Finite(target.Z)) return parent;
            float m00 = RigPoint.Dot(parent.X, target.X), m01 = RigPoint.Dot(parent.X, target.Y), m02 = RigPoint.Dot(parent.X, target.Z);
            float m10 = RigPoint.Dot(parent.Y, target.X), m11 = RigPoint.Dot(parent.Y, target.Y), m12 = RigPoint.Dot(parent.Y, target.Z);
            float m20 = RigPoint.Dot(parent.Z, target.X), m21 = RigPoint.Dot(parent.Z, target.Y), m22 = RigPoint.Dot(parent.Z, target.Z);
            float w, x, y, z, n;
            float trace = m00 + m11 + m22;
            // Standard matrix-to-quaternion conversion. For identity m, trace is 3 and n is
            // sqrt(4)*2 = 4, giving w = 1 and x = y = z = 0, so the angle is 0 and target is
            // returned. The other branches divide by the largest diagonal term so n stays away
            // from zero.
            if (trace > 0f) { n = (float)Math.Sqrt(trace + 1f) * 2f; w = .25f * n; x = (m21 - m12) / n; y = (m02 - m20) / n; z = (m10 - m01) / n; }
            else if (m00 > m11 && m00 > m22) { n = (float)Math.Sqrt(Math.Max(0f, 1f + m00 - m11 - m22)) * 2f; x = .25f * n; y = (m01 + m10) / n; z = (m02 + m20) / n; w = (m21 - m12) / n; }
            else if (m11 > m22) { n = (float)Math.Sqrt(Math.Max(0f, 1f + m11 - m00 - m22)) * 2f; y = .25f * n; x = (m01 + m10) / n; z = (m12 + m21) / n; w = (m02 - m20) / n; }
            else { n = (float)Math.Sqrt(Math.Max(0f, 1f + m22 - m00 - m11)) * 2f; z = .25f * n; x = (m02 + m20) / n; y = (m12 + m21) / n; w = (m10 - m01) / n; }
            float length = (float)Math.Sqrt(w * w + x * x + y * y + z * z);
            if (!HulkRules.Finite(length) || length < 1e-5f) return parent;
            w /= length; x /= length; y /= length; z /= length;
            // Flipping to w ≥ 0 picks the short arc, so the angle lies in [0, π] and compares
            // directly with the limit.
            if (w < 0f) { w = -w; x = -x; y = -y; z = -z; }
            float angle = 2f * (float)Math.Acos(Math.Max(-1f, Math.Min(1f, w)));
            // The limit is clamped to 0–180 degrees before converting to radians.
            float limit = Math.Max(0f, Math.Min(180f, degrees)) * (float)Math.PI / 180f;
            if (angle <= limit + 1e-5f) return target;
            // The axis is in parent-local coordinates, so the unit axes are rotated there and then
            // carried out through parent.Apply.
            RigPoint axis = new RigPoint(x, y, z).Normalized;
            float c = (float)Math.Cos(limit), s = (float)Math.Sin(limit);
            return new RigBasis {
                X = parent.Apply(Rotate(new RigPoint(1, 0, 0), axis, c, s)),
                Y = parent.Apply(Rotate(new RigPoint(0, 1, 0), axis, c, s)),
                Z = parent.Apply(Rotate(new RigPoint(0, 0, 1), axis, c, s))
            };
        }
        /// <summary>
        /// Returns basis turned by the smallest rotation that makes the basis-applied `from`
        /// direction point along `to`. If either direction does not normalize to roughly unit
        /// length, or both already agree, basis is returned as is.
        /// </summary>
        internal static RigBasis Align(RigPoint from, RigPoint to, RigBasis basis) {
            RigPoint f = basis.Apply(from).Normalized, t = to.Normalized;
            if (f.Length < .5f || t.Length < .5f) return basis;
            float c = Math.Max(-1f, Math.Min(1f, RigPoint.Dot(f, t)));
            if (c > .999999f) return basis;
            RigPoint a = RigPoint.Cross(f, t);
            float s = a.Length;
            // Opposite directions give a near-zero cross product, so any axis perpendicular to f
            // is taken from basis Z, or Y if Z is parallel. With c = -1 this gives a half turn.
            if (s < 1e-5f) {
                a = RigPoint.Cross(f, basis.Z);
                if (a.Length < 1e-5f) a = RigPoint.Cross(f, basis.Y);
            }
            a = a.Normalized;
            return new RigBasis { X = Rotate(basis.X, a, c, s), Y = Rotate(basis.Y, a, c, s), Z = Rotate(basis.Z, a, c, s) };
        }
        /// <summary>
        /// Rodrigues' formula with cos and sin precomputed; the axis must be unit length.
        /// </summary>
        private static RigPoint Rotate(RigPoint p, RigPoint axis, float c, float s) { return p * c + RigPoint.Cross(axis, p) * s + axis * (RigPoint.Dot(axis, p) * (1 - c)); }
    }
    /// <summary>
    /// Holds the 15 rest anchors and the solved world pose per bone. The layout is 0 hip, 1 torso,
    /// 2 head, 3–5 left arm, 6–8 right arm, 9–11 left leg and 12–14 right leg, each limb running
    /// root, middle joint, end.
    /// </summary>
    internal sealed class PhysicalSkinPose {
        internal readonly RigPoint[] Rest;
        internal readonly SkinBonePose[] Bones = new SkinBonePose[15];
        /// <summary>
        /// The input is 45 floats, read as 15 consecutive x,y,z triples.
        /// </summary>
        internal PhysicalSkinPose(float[] rest) {
            if (rest == null || rest.Length != 45) throw new ArgumentException("15 rest anchors required");
            Rest = new RigPoint[15];
            for (int i = 0; i < 15; i++) Rest[i] = new RigPoint(rest[i * 3], rest[i * 3 + 1], rest[i * 3 + 2]);
        }
        internal static bool Finite(RigPoint p) { return HulkRules.Finite(p.X) && HulkRules.Finite(p.Y) && HulkRules.Finite(p.Z); }
        /// <summary>
        /// Pulls a measurement to within tolerance of the expected point. For example, expected
        /// (0,0,0), measured (0,3,0) and tolerance 1 give (0,1,0). An untracked or non-finite
        /// measurement returns expected, and a negative tolerance also collapses to expected.
        /// </summary>
        internal static RigPoint Attach(RigPoint expected, RigPoint measured, bool tracked, float tolerance) {
            if (!tracked || !Finite(measured)) return expected;
            RigPoint delta = measured - expected;
            float length = delta.Length;
            return expected + (length > tolerance ? delta * (Math.Max(0f, tolerance) / length) : delta);
        }
        /// <summary>
        /// Invalid size or hip leaves Bones holding the previous solve. Torso and head fall back to
        /// the hip frame when untracked.
        /// </summary>
        internal void Step(float size, RigPoint hip, RigBasis hipFrame, RigPoint torso, RigBasis torsoFrame, bool trackTorso, RigPoint head, RigBasis headFrame, bool trackHead, RigPoint[] endpoints, bool[] tracked, float shoulders = 0f, float hips = 0f, bool coherentBody = false) {
            if (!HulkRules.Finite(size) || size <= 0f || !Finite(hip)) return;
            // Torso may turn 40° from the hips, and head 45° from the hips and then 55° from the
            // limited torso. An untracked head starts from the already limited torso frame.
            if (coherentBody) {
                torsoFrame = RigBasis.Limited(hipFrame, trackTorso ? torsoFrame : hipFrame, 40f);
                headFrame = RigBasis.Limited(hipFrame, trackHead ? headFrame : torsoFrame, 45f);
                headFrame = RigBasis.Limited(torsoFrame, headFrame, 55f);
            }
            Bones[0] = new SkinBonePose { Point = hip, Basis = hipFrame };
            // The expected torso point is the rest hip-to-torso offset turned by the hip frame and
            // scaled. The measured torso may stray from it by at most 0.14 × size.
            RigPoint expected = hip + hipFrame.Apply(Rest[1] - Rest[0]) * size;
            Bones[1] = new SkinBonePose { Point = Attach(expected, torso, trackTorso, .14f * size), Basis = trackTorso ? torsoFrame : hipFrame };
            expected = Bones[1].Point + Bones[1].Basis.Apply(Rest[2] - Rest[1]) * size;
            Bones[2] = new SkinBonePose { Point = Attach(expected, head, trackHead, .12f * size), Basis = trackHead ? headFrame : Bones[1].Basis };
            for (int side = 0; side < 2; side++) {
                int first = side == 0 ? 3 : 6, leg = side == 0 ? 9 : 12;
                float sign = side == 0 ? -1 : 1;
                RigBasis basis = Bones[1].Basis;
                // Shoulders are pushed outward along the torso's local X by `shoulders` in rest
                // units, with sign −1 for the left side.
                RigPoint sh = Bones[1].Point + basis.Apply(Rest[first] - Rest[1] + new RigPoint(sign * shoulders, 0, 0)) * size;
                RigPoint hand = basis.Apply(Rest[first + 2] - Rest[first]) * size + sh;
                // Reach is the rest upper plus lower segment length, scaled, with 6% slack.
                float span = ((Rest[first + 1] - Rest[first]).Length + (Rest[first + 2] - Rest[first + 1]).Length) * size * 1.06f;
                // Attach always runs as tracked, so the hand is clamped to the reach sphere around
                // the shoulder. An untracked hand uses the rest hand offset, which lies within
                // reach and is kept.
                hand = Attach(sh, tracked[side] ? endpoints[side] : hand, true, span);
                // The pole hint sits outward, down and back from the shoulder in torso
                // coordinates, and steers where the elbow bends.
                Chain(first, sh, hand, sh + basis.Apply(new RigPoint(sign * .4f, -.35f, -.16f)) * size, basis, size);
                basis = Bones[0].Basis;
                RigPoint hipJoint = hip + basis.Apply(Rest[leg] - Rest[0] + new RigPoint(sign * hips, 0, 0)) * size;
                RigPoint foot = hipJoint + basis.Apply(Rest[leg + 2] - Rest[leg]) * size;
                span = ((Rest[leg + 1] - Rest[leg]).Length + (Rest[leg + 2] - Rest[leg + 1]).Length) * size * 1.06f;
                foot = Attach(hipJoint, tracked[side + 2] ? endpoints[side + 2] : foot, true, span);
                // Legs use the hip frame and a pole down and forward of the hip joint, so knees
                // bend toward it.
                Chain(leg, hipJoint, foot, hipJoint + basis.Apply(new RigPoint(0, -.2f, .5f)) * size, basis, size);
            }
        }
        /// <summary>
        /// Solves one three-bone limb. Segment lengths come from the rest anchors times size. Each
        /// segment's basis is aligned from its rest direction to its solved direction, starting
        /// from the limb's parent frame rather than the previous bone. The end bone copies the
        /// lower segment's basis.
        /// </summary>
        private void Chain(int first, RigPoint start, RigPoint end, RigPoint pole, RigBasis basis, float size) {
            float a = (Rest[first + 1] - Rest[first]).Length * size, b = (Rest[first + 2] - Rest[first + 1]).Length * size;
            RigPoint joint = HulkRigRules.Elbow(start, end, pole, a, b);
            Bones[first] = new SkinBonePose { Point = start, Basis = RigBasis.Align(Rest[first + 1] - Rest[first], joint - start, basis) };
            Bones[first + 1] = new SkinBonePose { Point = joint, Basis = RigBasis.Align(Rest[first + 2] - Rest[first + 1], end - joint, basis) };
            Bones[first + 2] = new SkinBonePose { Point = end, Basis = Bones[first + 1].Basis };
        }
        /// <summary>
        /// Replaces the foot bone's basis (11 left, 14 right). It must follow Step, which rewrites
        /// that bone.
        /// </summary>
        internal void FootFrame(bool left, RigBasis basis) { int i = left ? 11 : 14; SkinBonePose p = Bones[i]; p.Basis = basis; Bones[i] = p; }
        /// <summary>
        /// Values stores eight floats per vertex, the first three being the rest position. The
        /// vertex is carried by its two bones' solved frames relative to their rest anchors and
        /// blended linearly, with weight w on Bone0.
        /// </summary>
        internal RigPoint Vertex(SkinAssetData mesh, int vertex, float size) {
            int t = vertex * 8;
            RigPoint p = new RigPoint(mesh.Values[t], mesh.Values[t + 1], mesh.Values[t + 2]);
            int a = mesh.Bone0[vertex], b = mesh.Bone1[vertex];
            float w = mesh.Weights[vertex];
            RigPoint pa = Bones[a].Point + Bones[a].Basis.Apply(p - Rest[a]) * size;
            RigPoint pb = Bones[b].Point + Bones[b].Basis.Apply(p - Rest[b]) * size;
            return pa * w + pb * (1 - w);
        }
    }
    /// <summary>
    /// Keeps the unit's own renderers hidden while the skin is shown, and puts them back on
    /// Dispose.
    /// </summary>
    internal sealed class PhysicalSkinRig {
        internal readonly GameObject Root;
        internal bool CoherentBody;
        private readonly UnitRef unit;
        private readonly MeshAsset rest;
        private readonly PhysicalSkinPose pose;
        /// <summary>
        /// Mesh and skinned renderers under the unit, with their enabled states at construction so
        /// Dispose can restore them.
        /// </summary>
        private readonly Renderer[] hidden;
        private readonly bool[] hiddenState;
        private readonly LODGroup[] lods;
        private readonly bool[] lodState;
        private bool bound, disposed;
        internal readonly Transform[] Bones = new Transform[15];
        internal bool HideNative = true;
        /// <summary>
        /// Slot 0 is the unit's main body, and slots 1 and 2 are torso and head, each null when
        /// absent or duplicated.
        /// </summary>
        private readonly Rigidbody[] body = new Rigidbody[3];
        private readonly NativeLimbAnchor[] endpoints = new NativeLimbAnchor[4];
        private readonly Dictionary<Mesh, MeshAsset> sources = new Dictionary<Mesh, MeshAsset>();
        private readonly List<FootView> footViews = new List<FootView>();
        private readonly float[] footClearance = new float[2];
        /// <summary>
        /// Indices holds, per side, the vertices that follow that foot bone most strongly. Blend is
        /// the blend-shape index, -1 until FootMorph sets it.
        /// </summary>
        private sealed class FootView { internal SkinnedMeshRenderer View; internal MeshAsset Asset, Morph; internal int Blend = -1; internal int[][] Indices; }
        private readonly RigPoint[] sampled = new RigPoint[4];
        private readonly bool[] tracked = new bool[4];
        /// <summary>
        /// Per body, the bone offset and the root rotation in the body's local frame, captured once
        /// in Bind.
        /// </summary>
        private readonly Vector3[] offset = new Vector3[3];
        private readonly Quaternion[] rotation = new Quaternion[3];

        /// <summary>
        /// Places the root so rest anchor 0 lands on the unit's position at the unit's scale,
        /// facing its forward. A near-zero forward falls back to world forward.
        /// </summary>
        internal PhysicalSkinRig(UnitRef u, MeshAsset a, string name) {
            u.UsePelvis(); WobblerWardrobe.Capture(u); unit = u; rest = a;
            float[] p = new float[45];
            for (int i = 0; i < 15; i++) { p[i * 3] = a.Rest[i].x; p[i * 3 + 1] = a.Rest[i].y; p[i * 3 + 2] = a.Rest[i].z; }
            pose = new PhysicalSkinPose(p);
            hidden = u.Unit.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
            hiddenState = hidden.Select(r => r.enabled).ToArray();
            lods = u.Unit.GetComponentsInChildren<LODGroup>(true); lodState = lods.Select(l => l.enabled).ToArray();
            Quaternion q = Quaternion.LookRotation(u.Forward.sqrMagnitude > .01f ? u.Forward : Vector3.forward, Vector3.up);
            Root = new GameObject("Marvel_" + name + "_PhysicalSkin");
            Root.transform.SetParent(u.Unit.transform, false);
            Root.transform.position = u.Position - q * a.Rest[0] * u.Scale; Root.transform.rotation = q; HawkeyeAssets.WorldScale(Root.transform, u.Scale);
            for (int i = 0; i < 15; i++) {
                GameObject g = new GameObject(name + "_ViewBone_" + a.Names[i]);
                g.transform.SetParent(Root.transform, false);
                g.transform.localPosition = a.Rest[i];
                Bones[i] = g.transform;
            }
        }
        internal Mesh Mesh(MeshAsset a, string name) {
            // Meshes must share this rig's rest anchors, since the bones are laid out from them.
            for (int i = 0; i < 15; i++) if (a.Rest[i] != rest.Rest[i]) throw new InvalidOperationException("Physical skin rest rig mismatch: " + name);
            Matrix4x4[] bind = new Matrix4x4[15];
            // Bones sit at their rest anchors with no rotation, so each bindpose is just the
            // inverse translation.
            for (int i = 0; i < 15; i++) bind[i] = Matrix4x4.Translate(a.Rest[i]).inverse;
            Mesh m = new Mesh { name = name, vertices = a.Vertices, normals = a.Normals, uv = a.UV, boneWeights = a.Weights, bindposes = bind, triangles = a.Triangles };
            // Registering the source asset lets Renderer look it up. Passing a mesh not built here
            // makes the dictionary lookup throw.
            m.RecalculateBounds(); sources[m] = a; return m;
        }
        /// <summary>
        /// The world point of the skin's hand bone (5 left, 8 right), which Step sets from the
        /// tracked palm anchor.
        /// </summary>
        internal Vector3 Hand(bool left) { return Bones[left ? 5 : 8].position; }
        /// <summary>
        /// Builds a two-bone skinned renderer on the shared bone transforms. A vertex is listed for
        /// a side when foot bone 11 or 14 holds at least half its weight in either slot.
        /// </summary>
        internal SkinnedMeshRenderer Renderer(Mesh mesh, string name) {
            GameObject g = new GameObject("Marvel_" + name);
            g.transform.SetParent(Root.transform, false);
            SkinnedMeshRenderer r = g.AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = mesh; r.bones = Bones; r.rootBone = Bones[0]; r.updateWhenOffscreen = true; r.quality = SkinQuality.Bone2;
            r.shadowCastingMode = ShadowCastingMode.On; r.receiveShadows = true;
            MeshAsset a = sources[mesh]; List<int>[] lists = { new List<int>(), new List<int>() };
            for (int vertex = 0; vertex < a.Vertices.Length; vertex++) for (int side = 0; side < 2; side++) {
                int foot = side == 0 ? 11 : 14; BoneWeight w = a.Weights[vertex];
                if ((w.boneIndex0 == foot && w.weight0 >= .5f) || (w.boneIndex1 == foot && w.weight1 >= .5f)) lists[side].Add(vertex);
            }
            footViews.Add(new FootView { View = r, Asset = a, Indices = new[] { lists[0].ToArray(), lists[1].ToArray() } });
            return r;
        }
        /// <summary>
        /// Attaches a deformed copy of the view's asset and the blend-shape index whose weight
        /// mixes it in. Vertex counts must match.
        /// </summary>
        internal void FootMorph(SkinnedMeshRenderer view, MeshAsset target, int blend) {
            FootView v = footViews.Find(f => f.View == view);
            if (v == null || target.Vertices.Length != v.Asset.Vertices.Length) throw new InvalidOperationException("Foot morph mismatch");
            v.Morph = target; v.Blend = blend;
        }
        /// <summary>
        /// Clearance per side is the maximum over every enabled, active view's foot vertices, reset
        /// to 0 each call. No visible views gives 0. Blend weight runs 0–100, so it is scaled to
        /// 0–1.
        /// </summary>
        private void MeasureFeet() {
            footClearance[0] = footClearance[1] = 0f;
            foreach (FootView v in footViews) {
                if (!v.View || !v.View.enabled || !v.View.gameObject.activeInHierarchy) continue;
                float weight = v.Morph != null ? Mathf.Clamp01((float)v.View.GetBlendShapeWeight(v.Blend) / 100f) : 0f;
                for (int side = 0; side < 2; side++) {
                    foreach (int i in v.Indices[side]) {
                        float rawY = v.Asset.Vertices[i].y;
                        float deformedY = v.Morph != null ? v.Morph.Vertices[i].y : rawY;
                        footClearance[side] = Mathf.Max(footClearance[side], NativeLimbRules.VertexClearance(rest.Rest[side == 0 ? 11 : 14].y, rawY, deformedY, weight));
                    }
                }
            }
        }
        /// <summary>
        /// LOD groups are always disabled, while native renderers are hidden only when `hide` is
        /// set.
        /// </summary>
        internal void Commit(bool hide = true) { HideNative = hide; foreach (LODGroup l in lods) if (l) l.enabled = false; if (hide) Hide(); }
        private void Hide() { foreach (Renderer r in hidden) if (r) r.enabled = false; }
        /// <summary>
        /// Resolves the limb anchors through the unit's native rig. It stores each body's offset to
        /// its bone and its rotation relative to the root, then runs one Step at growth 1. Step
        /// does nothing before this.
        /// </summary>
        internal void Bind(Rigidbody torso, Rigidbody head, Rigidbody left, Rigidbody right, Rigidbody footL, Rigidbody footR) {
            body[0] = unit.Main;
            body[1] = torso && torso != unit.Main ? torso : null;
            body[2] = head && head != unit.Main && head != torso ? head : null;
            NativeHeroRig rig = NativeHeroRig.For(unit);
            endpoints[0] = rig.Anchor(left); endpoints[1] = rig.Anchor(right); endpoints[2] = rig.Anchor(footL); endpoints[3] = rig.Anchor(footR);
            for (int i = 0; i < 3; i++) if (body[i]) {
                offset[i] = Quaternion.Inverse(body[i].rotation) * (Bones[i].position - body[i].position);
                // Torso and head offsets are capped at 0.32 × scale, so a body far from its bone
                // does not drag the skin with it.
                if (i > 0) offset[i] = Vector3.ClampMagnitude(offset[i], .32f * unit.Scale);
                rotation[i] = Quaternion.Inverse(body[i].rotation) * Root.transform.rotation;
            }
            bound = true; Step(unit.Scale, 1);
        }
        private static RigPoint P(Vector3 p) { return new RigPoint(p.x, p.y, p.z); }
        private static Vector3 V(RigPoint p) { return new Vector3(p.X, p.Y, p.Z); }
        /// <summary>
        /// A quaternion becomes a frame by rotating the three unit axes.
        /// </summary>
        private static RigBasis Basis(Quaternion q) { return new RigBasis { X = P(q * Vector3.right), Y = P(q * Vector3.up), Z = P(q * Vector3.forward) }; }
        internal void Step(float size, float growth, float shoulders = 0, float hips = 0) {
            // Skips silently once disposed, before Bind, or when the root, unit or main body is
            // gone.
            if (disposed || !bound || !Root || !unit.Unit || !unit.Main) return;
            Quaternion hq = unit.Main.rotation * rotation[0];
            Root.transform.position = unit.Main.position - hq * rest.Rest[0] * size;
            Root.transform.rotation = hq;
            HawkeyeAssets.WorldScale(Root.transform, size);
            MeasureFeet();
            for (int i = 0; i < 4; i++) {
                NativeLimbAnchor e = endpoints[i];
                tracked[i] = e != null && e.Body && HulkCombat.Finite(e.Point);
                // Hands use the anchor point directly. Feet are placed from sole and up vectors
                // with that side's measured clearance. Untracked slots stay at the default point,
                // which the pose ignores.
                sampled[i] = tracked[i] ? (i < 2 ? P(e.Point) : NativeLimbRules.SkinFoot(P(e.Sole), P(e.Up), footClearance[i - 2], size)) : new RigPoint();
            }
            bool tracksTorso = body[1] && HulkCombat.Finite(body[1].position), tracksHead = body[2] && HulkCombat.Finite(body[2].position);
            // growth scales the stored body-local offset, so the torso point follows size changes.
            RigPoint torso = tracksTorso ? P(body[1].position + body[1].rotation * offset[1] * growth) : new RigPoint();
            RigPoint head = tracksHead ? P(body[2].position + body[2].rotation * offset[2] * growth) : new RigPoint();
            pose.Step(size, P(unit.Main.position), Basis(hq), torso, tracksTorso ? Basis(body[1].rotation * rotation[1]) : Basis(hq), tracksTorso, head, tracksHead ? Basis(body[2].rotation * rotation[2]) : Basis(hq), tracksHead, sampled, tracked, shoulders, hips, CoherentBody);
            // Tracked feet take the anchor's frame after solving, overriding the leg chain's foot
            // basis.
            for (int i = 0; i < 2; i++) if (tracked[i + 2]) pose.FootFrame(i == 0, Basis(endpoints[i + 2].Frame));
            for (int i = 0; i < 15; i++) {
                // The pose's Z and Y axes become a look rotation. Scale is reset, since the root
                // already carries size.
                SkinBonePose b = pose.Bones[i]; Bones[i].position = V(b.Point); Bones[i].rotation = Quaternion.LookRotation(V(b.Basis.Z), V(b.Basis.Y)); Bones[i].localScale = Vector3.one;
            }
            // Hides native renderers again on every step while HideNative is set, undoing any
            // re-enabling.
            if (HideNative) Hide();
        }
        /// <summary>
        /// Repeated calls are ignored, so states are restored and the root destroyed only once.
        /// </summary>
        internal void Dispose() {
            if (disposed) return; disposed = true;
            for (int i = 0; i < hidden.Length; i++) if (hidden[i]) hidden[i].enabled = hiddenState[i];
            for (int i = 0; i < lods.Length; i++) if (lods[i]) lods[i].enabled = lodState[i];
            if (Root) UnityEngine.Object.Destroy(Root);
        }
    }
}
