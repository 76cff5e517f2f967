/*
 * Loads a named character rig from a packed binary asset and a PNG texture, and keeps one instance
 * per name in a static cache. Get creates or looks up the instance, and Ensure runs Load once.
 * Load parses bones, skinned vertices, submeshes, animation clips, capsules, eyes and optional
 * anchors in a fixed order, then builds the Mesh, derives an idle pose and stride tables, and
 * creates the materials. At runtime, Clip.Sample fills a rotation buffer, Amplify exaggerates hip
 * swing, and World turns local poses into parent-first world matrices. Release destroys the Unity
 * objects and empties the cache, so the next Get starts fresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    // Runtime access to the Meshy single-skin rig: one skinned mesh bound to a
    // humanoid bone hierarchy with walk and run cycles, collision capsules, eyes
    // and anchors, all read from a packed binary asset.
    internal sealed class MeshyRig
    {
        /// <summary>
        /// Entries stay cached even after a failed load, so Get returns null for that name without
        /// retrying until Release clears the dictionary.
        /// </summary>
        private static readonly Dictionary<string, MeshyRig> rigs = new Dictionary<string, MeshyRig>();

        /// <summary>
        /// One animation cycle stored per frame, with a hips position and a local rotation for
        /// every bone. Stride is the foot travel per cycle with no amplification. StrideK holds 13
        /// values for amplification factors 1.0 to 2.2 in steps of 0.1.
        /// </summary>
        internal sealed class Clip
        {
            internal string Name;
            internal float Fps;
            internal Vector3[] Hips;
            internal Quaternion[][] Rot;
            internal float Stride;
            internal float[] StrideK;

            internal int Frames { get { return Hips.Length; } }
            /// <summary>
            /// Load guarantees at least 2 frames and Fps of at least 1, so this is positive; for
            /// example, 31 frames at 30 fps gives 1 second.
            /// </summary>
            internal float Length { get { return (Frames - 1) / Fps; } }

            /// <summary>
            /// Phase wraps into [0,1) and is scaled over the frame span; for example, phase 1.25
            /// with 11 frames gives f = 2.5, so frames 2 and 3 are blended at t = 0.5. A weight of
            /// 1 or more overwrites the buffer; a smaller weight blends from its current contents
            /// toward the sample. The blended hips position is returned, not stored.
            /// </summary>
            internal Vector3 Sample(float phase, Quaternion[] into, float weight)
            {
                var f = Mathf.Repeat(phase, 1f) * (Frames - 1);
                var i0 = Mathf.Clamp((int)f, 0, Frames - 1);
                var i1 = Mathf.Min(i0 + 1, Frames - 1);
                var t = f - i0;
                // Only as many bones as both the buffer and the clip hold are written; entries
                // past that are left untouched.
                var n = Mathf.Min(into.Length, Rot[i0].Length);
                for (var i = 0; i < n; i++)
                {
                    var q = Quaternion.Slerp(Rot[i0][i], Rot[i1][i], t);
                    into[i] = weight >= 1f ? q : Quaternion.Slerp(into[i], q, weight);
                }
                return Vector3.Lerp(Hips[i0], Hips[i1], t);
            }
        }

        /// <summary>
        /// Collision capsule whose A and B fields hold bone indices. A must be a valid bone, while
        /// B is checked only against the bone count when loaded.
        /// </summary>
        internal sealed class Cap
        {
            internal string Name;
            internal int A;
            internal int B;
            internal float Radius;
            internal Vector3 Tip;
        }

        internal sealed class Eye
        {
            internal int Bone;
            internal Vector3 Local;
            internal Vector3 Forward;
            internal float Radius;
        }

        internal sealed class Anchor
        {
            internal string Name;
            internal int Bone;
            internal Vector3 Local;
            internal Vector3 Forward;
        }

        /// <summary>
        /// Names, Parents, RestPos and RestRot are parallel arrays indexed by bone number, with
        /// each parent stored before its children.
        /// </summary>
        internal readonly string Name;
        internal string[] Names;
        internal int[] Parents;
        internal Vector3[] RestPos;
        internal Quaternion[] RestRot;
        internal Mesh Mesh;
        internal Material Suit;
        internal Material Glass;
        internal Material Hologram;
        internal Clip Walk;
        internal Clip Run;
        internal Quaternion[] Idle;
        internal Vector3 IdleHips;
        internal Cap[] Caps;
        internal Eye[] Eyes;
        internal Vector3 TopLocal;
        /// <summary>
        /// Default values that Load replaces: the asset sets 2 or 3 submeshes. Anchors stays an
        /// empty array when the asset has no anchor section, so Find needs no null check.
        /// </summary>
        internal int SubMeshes = 2;
        internal Anchor[] Anchors = new Anchor[0];
        internal bool EyeHoles;
        internal float ModelHeight = 1.7f;
        private Texture2D texture;
        /// <summary>
        /// Team materials cloned from Suit on demand by Skin and destroyed by Unload.
        /// </summary>
        private readonly Dictionary<int, Material> skins = new Dictionary<int, Material>();
        /// <summary>
        /// Set when Load throws; the instance then reports failure until Release drops it.
        /// </summary>
        private bool failed;

        private MeshyRig(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The instance is created and cached before loading, so a failing name is loaded only once
        /// per cache lifetime.
        /// </summary>
        internal static MeshyRig Get(string name)
        {
            MeshyRig rig;
            if (!rigs.TryGetValue(name, out rig))
            {
                rig = new MeshyRig(name);
                rigs[name] = rig;
            }
            return rig.Ensure() ? rig : null;
        }

        /// <summary>
        /// Exact, case-sensitive match; returns -1 when no bone has that name.
        /// </summary>
        internal int Bone(string name)
        {
            return Array.IndexOf(Names, name);
        }

        /// <summary>
        /// Returns the first anchor with that exact name, or null.
        /// </summary>
        internal Anchor Find(string name)
        {
            foreach (var anchor in Anchors)
                if (anchor.Name == name)
                    return anchor;
            return null;
        }

        private bool Ensure()
        {
            // Mesh is a Unity object, so it tests false once destroyed; after Unload the next
            // Ensure loads again unless the rig had failed. The failed flag is tested first, as a
            // load that threw after the mesh was made leaves a mesh on a half-loaded rig.
            if (failed)
                return false;
            if (Mesh)
                return true;
            try
            {
                Load();
                return true;
            }
            catch (Exception exception)
            {
                failed = true;
                GoblinPlugin.Error(Name + " assets failed to load: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Length-prefixed UTF-8 string of 0 to 256 bytes.
        /// </summary>
        private static string Str(BinaryReader r)
        {
            var length = r.ReadInt32();
            if (length < 0 || length > 256)
                throw new InvalidDataException("rig string");
            return System.Text.Encoding.UTF8.GetString(r.ReadBytes(length));
        }

        /// <summary>
        /// Throws when GoblinRules.Finite rejects the vector.
        /// </summary>
        private static Vector3 V3(BinaryReader r)
        {
            var v = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (!GoblinRules.Finite(v))
                throw new InvalidDataException("rig nonfinite");
            return v;
        }

        /// <summary>
        /// Magnitude must lie in [0.5, 1.5] before normalising; for example, (0,0,0,1.2) becomes
        /// (0,0,0,1), while (0,0,0,2) is rejected.
        /// </summary>
        private static Quaternion Q(BinaryReader r)
        {
            var q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (m < 0.5f || m > 1.5f)
                throw new InvalidDataException("rig quaternion");
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        /// <summary>
        /// Reads the sections strictly in file order; any out-of-range count or index throws
        /// InvalidDataException, which Ensure catches.
        /// </summary>
        private void Load()
        {
            var bytes = GoblinAssets.Bytes(Name + "Body.bin");
            using (var r = new BinaryReader(new MemoryStream(bytes)))
            {
                var magic = new string(r.ReadChars(4));
                if (magic != "MRH1")
                    throw new InvalidDataException(Name + "Body.bin header");
                var bone = r.ReadInt32();
                if (bone < 5 || bone > 64)
                    throw new InvalidDataException("rig bones");
                Names = new string[bone];
                Parents = new int[bone];
                RestPos = new Vector3[bone];
                RestRot = new Quaternion[bone];
                for (var i = 0; i < bone; i++)
                {
                    Names[i] = Str(r);
                    Parents[i] = r.ReadInt32();
                    // Each parent index must be less than the bone's own index, so bone 0 must
                    // have a negative parent and is a root; World depends on this order to compute
                    // every pose in one pass.
                    if (Parents[i] >= i)
                        throw new InvalidDataException("rig parent order");
                    RestPos[i] = V3(r);
                    RestRot[i] = Q(r);
                }
                var vertices = r.ReadInt32();
                if (vertices < 3 || vertices > 65000)
                    throw new InvalidDataException("rig verts");
                var positions = new Vector3[vertices];
                var normals = new Vector3[vertices];
                var uvs = new Vector2[vertices];
                var weights = new BoneWeight[vertices];
                for (var i = 0; i < vertices; i++)
                {
                    positions[i] = V3(r);
                    normals[i] = V3(r);
                    uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    // Four bone indices stored as bytes, each of which must be below the bone
                    // count; the weights are taken as read.
                    var bones = r.ReadBytes(4);
                    var weight0 = r.ReadSingle();
                    var weight1 = r.ReadSingle();
                    var weight2 = r.ReadSingle();
                    var weight3 = r.ReadSingle();
                    for (var k = 0; k < 4; k++)
                        if (bones[k] >= bone)
                            throw new InvalidDataException("rig weight bone");
                    weights[i] = new BoneWeight
                    {
                        boneIndex0 = bones[0],
                        boneIndex1 = bones[1],
                        boneIndex2 = bones[2],
                        boneIndex3 = bones[3],
                        weight0 = weight0,
                        weight1 = weight1,
                        weight2 = weight2,
                        weight3 = weight3,
                    };
                }
                var subs = r.ReadInt32();
                // The third submesh, when present, is the one paired with the Glass material.
                if (subs < 2 || subs > 3)
                    throw new InvalidDataException("rig submeshes");
                SubMeshes = subs;
                var triangles = new int[subs][];
                for (var s = 0; s < subs; s++)
                {
                    var count = r.ReadInt32();
                    // Counts must be multiples of 3 and at most 600000, and every index must name
                    // an existing vertex.
                    if (count < 0 || count % 3 != 0 || count > 600000)
                        throw new InvalidDataException("rig tris");
                    triangles[s] = new int[count];
                    for (var i = 0; i < count; i++)
                    {
                        triangles[s][i] = r.ReadInt32();
                        if (triangles[s][i] < 0 || triangles[s][i] >= vertices)
                            throw new InvalidDataException("rig index");
                    }
                }
                var clips = r.ReadInt32();
                if (clips < 1 || clips > 8)
                    throw new InvalidDataException("rig clips");
                // Clip roles are chosen by substring without regard to case, with "Walk" tested
                // first; a name holding both counts as walk, and a later matching clip replaces an
                // earlier one. Both roles must be filled, so in practice at least 2 clips are
                // needed.
                for (var n = 0; n < clips; n++)
                {
                    var clip = new Clip { Name = Str(r), Fps = r.ReadSingle() };
                    var frames = r.ReadInt32();
                    // At least 2 frames keeps Frames - 1 non-zero in Length and Sample.
                    if (frames < 2 || frames > 2000 || clip.Fps < 1f)
                        throw new InvalidDataException("rig frames");
                    clip.Hips = new Vector3[frames];
                    clip.Rot = new Quaternion[frames][];
                    for (var f = 0; f < frames; f++)
                    {
                        clip.Hips[f] = V3(r);
                        clip.Rot[f] = new Quaternion[bone];
                        for (var i = 0; i < bone; i++)
                            clip.Rot[f][i] = Q(r);
                    }
                    if (clip.Name.IndexOf("Walk", StringComparison.OrdinalIgnoreCase) >= 0)
                        Walk = clip;
                    else if (clip.Name.IndexOf("Run", StringComparison.OrdinalIgnoreCase) >= 0)
                        Run = clip;
                }
                if (Walk == null || Run == null)
                    throw new InvalidDataException("rig needs Walking and Running");
                var caps = r.ReadInt32();
                if (caps < 1 || caps > 32)
                    throw new InvalidDataException("rig capsules");
                Caps = new Cap[caps];
                for (var i = 0; i < caps; i++)
                {
                    Caps[i] = new Cap { Name = Str(r), A = r.ReadInt32(), B = r.ReadInt32(), Radius = r.ReadSingle(), Tip = V3(r) };
                    if (Caps[i].A < 0 || Caps[i].A >= bone || Caps[i].B >= bone)
                        throw new InvalidDataException("rig capsule bone");
                }
                var eyes = r.ReadInt32();
                if (eyes < 0 || eyes > 4)
                    throw new InvalidDataException("rig eyes");
                Eyes = new Eye[eyes];
                for (var i = 0; i < eyes; i++)
                    Eyes[i] = new Eye { Bone = r.ReadInt32(), Local = V3(r), Forward = V3(r), Radius = r.ReadSingle() };
                // The anchor section is optional and read only if bytes remain; either way the
                // stream must then end exactly.
                if (r.BaseStream.Position < r.BaseStream.Length)
                {
                    var anchors = r.ReadInt32();
                    if (anchors < 0 || anchors > 16)
                        throw new InvalidDataException("rig anchors");
                    Anchors = new Anchor[anchors];
                    for (var i = 0; i < anchors; i++)
                    {
                        Anchors[i] = new Anchor { Name = Str(r), Bone = r.ReadInt32(), Local = V3(r), Forward = V3(r) };
                        if (Anchors[i].Bone < 0 || Anchors[i].Bone >= bone)
                            throw new InvalidDataException("rig anchor bone");
                    }
                }
                if (r.BaseStream.Position != r.BaseStream.Length)
                    throw new InvalidDataException(Name + "Body.bin trailing bytes");

                // Hips are passed as zero, so bone 0 keeps its rest position and this is the rest
                // pose in model space; its inverses become the bind poses.
                var identity = World(RestPos, RestRot, Vector3.zero);
                var poses = new Matrix4x4[bone];
                for (var i = 0; i < bone; i++)
                    poses[i] = identity[i].inverse;
                Mesh = new Mesh { name = Name + "_Body" };
                Mesh.vertices = positions;
                Mesh.normals = normals;
                Mesh.uv = uvs;
                Mesh.boneWeights = weights;
                Mesh.bindposes = poses;
                Mesh.subMeshCount = subs;
                for (var s = 0; s < subs; s++)
                    Mesh.SetTriangles(triangles[s], s);
                Mesh.RecalculateBounds();
                // Height is the top of the mesh bounds, never below 1.
                ModelHeight = Mathf.Max(1f, Mesh.bounds.max.y);
                // Finds the highest vertex whose first bone slot is Head with weight above 0.6. If
                // none qualifies, apex stays at the origin, so TopLocal becomes the origin
                // expressed in head space.
                var head = Bone("Head");
                var top = -1f;
                var apex = Vector3.zero;
                for (var i = 0; i < vertices; i++)
                    if (weights[i].boneIndex0 == head && weights[i].weight0 > 0.6f && positions[i].y > top)
                    {
                        top = positions[i].y;
                        apex = positions[i];
                    }
                TopLocal = identity[head].inverse.MultiplyPoint3x4(apex);
            }

            // The idle pose is the averaged walk rotation, paired with the hips position from the
            // first walk frame; Amplify pivots around this pose.
            Idle = Mean(Walk);
            IdleHips = Walk.Hips[0];
            Walk.Stride = Stride(Walk, 1f);
            Run.Stride = Stride(Run, 1f);
            // Index i holds the stride at k = 1 + 0.1i, so index 12 is k = 2.2; StrideAt
            // interpolates in this table.
            Walk.StrideK = new float[13];
            Run.StrideK = new float[13];
            for (var i = 0; i < 13; i++)
            {
                Walk.StrideK[i] = Stride(Walk, 1f + i * 0.1f);
                Run.StrideK[i] = Stride(Run, 1f + i * 0.1f);
            }

            // Falls back to the legacy diffuse shader when Standard is unavailable.
            var shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            // The 2x2 size is replaced by LoadImage. Apply(true, true) rebuilds the mipmaps and
            // drops the CPU-side copy, so the texture cannot be read back afterwards.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
            if (!texture.LoadImage(GoblinAssets.Bytes(Name + "Base.png"), false))
                throw new IOException(Name + "Base.png");
            texture.name = Name + "_Base";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.Apply(true, true);
            Suit = new Material(shader) { name = Name + "_Suit", mainTexture = texture };
            if (Suit.HasProperty("_Glossiness"))
                Suit.SetFloat("_Glossiness", 0.18f);
            if (Suit.HasProperty("_Metallic"))
                Suit.SetFloat("_Metallic", 0.05f);
            // A glass material is made only when the mesh has a third submesh.
            if (SubMeshes > 2)
            {
                Glass = new Material(shader) { name = Name + "_Glass", color = new Color(0.8f, 0.87f, 0.94f) };
                if (Glass.HasProperty("_Glossiness"))
                    Glass.SetFloat("_Glossiness", 0.9f);
                if (Glass.HasProperty("_Metallic"))
                    Glass.SetFloat("_Metallic", 0.12f);
                if (Glass.HasProperty("_EmissionColor"))
                {
                    Glass.EnableKeyword("_EMISSION");
                    Glass.SetColor("_EmissionColor", new Color(0.1f, 0.16f, 0.18f));
                }
            }
            // Tries additive particle shaders, then Sprites/Default, and finally the suit shader;
            // the hologram reuses the suit texture with a translucent green tint.
            var holo = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive") ?? Shader.Find("Sprites/Default");
            Hologram = new Material(holo ?? shader) { name = Name + "_Hologram", mainTexture = texture };
            if (Hologram.HasProperty("_TintColor"))
                Hologram.SetColor("_TintColor", new Color(0.25f, 0.85f, 0.45f, 0.42f));
            Hologram.color = new Color(0.35f, 1f, 0.55f, 0.5f);
            GoblinPlugin.Log(Name + " assets: verts=" + Mesh.vertexCount + " bones=" + Names.Length + " walk=" + Walk.Frames + "f run=" + Run.Frames + "f capsules=" + Caps.Length + " eyes=" + Eyes.Length + " anchors=" + Anchors.Length + " height=" + ModelHeight.ToString("0.00"));
        }

        /// <summary>
        /// Cached per team; the truth test also rebuilds an entry whose material was destroyed. The
        /// target colour is divided by a neutral colour near the texture's tone, capped at 2 per
        /// channel. Team 0 gets about (1.31, 0.57, 0.52); teams other than 0 and 1 get a factor of
        /// about 1.01.
        /// </summary>
        internal Material Skin(int team)
        {
            Material material;
            if (skins.TryGetValue(team, out material) && material)
                return material;
            var color = team == 0 ? new Color(0.86f, 0.33f, 0.28f) :
                team == 1 ? new Color(0.32f, 0.48f, 0.9f) : new Color(0.66f, 0.58f, 0.54f);
            var neutral = new Color(0.655f, 0.576f, 0.537f);
            material = new Material(Suit)
            {
                name = Name + "_Skin_Team" + team,
                color = new Color(Mathf.Min(2f, color.r / neutral.r), Mathf.Min(2f, color.g / neutral.g), Mathf.Min(2f, color.b / neutral.b), 1f),
            };
            skins[team] = material;
            return material;
        }

        /// <summary>
        /// Builds a local TRS matrix per bone and multiplies it by the parent's world matrix, which
        /// is already computed because of the parent order. Bone 0 takes the hips argument unless
        /// it is exactly zero, in which case it keeps its rest position; rot must be at least as
        /// long as pos.
        /// </summary>
        internal Matrix4x4[] World(Vector3[] pos, Quaternion[] rot, Vector3 hips)
        {
            var world = new Matrix4x4[pos.Length];
            for (var i = 0; i < pos.Length; i++)
            {
                var local = Matrix4x4.TRS(i == 0 && hips != Vector3.zero ? hips : pos[i], rot[i], Vector3.one);
                world[i] = Parents[i] < 0 ? local : world[Parents[i]] * local;
            }
            return world;
        }

        /// <summary>
        /// q and -q describe the same rotation, so each frame is flipped onto the same side as
        /// frame 0 before summing. The normalised sum gives an approximate average that holds while
        /// the rotations stay close together.
        /// </summary>
        private Quaternion[] Mean(Clip c)
        {
            var q = new Quaternion[Names.Length];
            for (var i = 0; i < q.Length; i++)
            {
                var sum = Vector4.zero;
                var reference = c.Rot[0][i];
                for (var f = 0; f < c.Frames; f++)
                {
                    var value = c.Rot[f][i];
                    if (Quaternion.Dot(value, reference) < 0f)
                        value = new Quaternion(-value.x, -value.y, -value.z, -value.w);
                    sum += new Vector4(value.x, value.y, value.z, value.w);
                }
                sum.Normalize();
                q[i] = new Quaternion(sum.x, sum.y, sum.z, sum.w);
            }
            return q;
        }

        /// <summary>
        /// Only the two upper-leg bones change. SlerpUnclamped extrapolates away from idle, so k =
        /// 1.5 pushes each leg 50% past its sampled angle, and k below 1 pulls it toward idle.
        /// </summary>
        internal void Amplify(Quaternion[] rot, float k)
        {
            if (k == 1f)
                return;
            foreach (var bone in new[] { Bone("LeftUpLeg"), Bone("RightUpLeg") })
                rot[bone] = Quaternion.SlerpUnclamped(Idle[bone], rot[bone], k);
        }

        internal float StrideAt(Clip c, float k)
        {
            // Maps k onto the StrideK index and clamps it so index + 1 never exceeds 12. For
            // example, k = 1.35 gives a value near 3.5, which lands halfway between the entries
            // for 1.3 and 1.4.
            var value = Mathf.Clamp((k - 1f) / 0.1f, 0f, 11.999f);
            var index = (int)value;
            return Mathf.Lerp(c.StrideK[index], c.StrideK[index + 1], value - index);
        }

        /// <summary>
        /// Poses every frame with the same amplification as runtime, then tracks both toe bones in
        /// model space. The lower foot counts as the planted one, and only its movement toward
        /// negative z adds travel. The last frame is not paired back with the first, and the result
        /// is never below 0.3.
        /// </summary>
        private float Stride(Clip c, float k)
        {
            var left = Bone("LeftToeBase");
            var right = Bone("RightToeBase");
            var travel = 0f;
            var previousLeft = Vector3.zero;
            var previousRight = Vector3.zero;
            var rot = new Quaternion[Names.Length];
            for (var f = 0; f < c.Frames; f++)
            {
                Array.Copy(c.Rot[f], rot, rot.Length);
                Amplify(rot, k);
                var world = World(RestPos, rot, c.Hips[f]);
                var leftPos = world[left].MultiplyPoint3x4(Vector3.zero);
                var rightPos = world[right].MultiplyPoint3x4(Vector3.zero);
                if (f > 0)
                {
                    var contact = leftPos.y < rightPos.y ? leftPos - previousLeft : rightPos - previousRight;
                    travel += Mathf.Max(0f, -contact.z);
                }
                previousLeft = leftPos;
                previousRight = rightPos;
            }
            // Forward travel of the lower foot summed over the whole cycle.
            return Mathf.Max(0.3f, travel);
        }

        /// <summary>
        /// Later Get calls create new instances, which also retries names that had failed.
        /// </summary>
        internal static void Release()
        {
            foreach (var rig in rigs.Values)
                rig.Unload();
            rigs.Clear();
        }

        /// <summary>
        /// Destroys the cached skins, the optional glass and hologram materials, the suit, the
        /// texture and the mesh. Clearing Mesh makes Ensure run Load again if this instance is
        /// reused; clip and bone data are overwritten by that load.
        /// </summary>
        private void Unload()
        {
            foreach (var material in skins.Values)
                if (material)
                    UnityEngine.Object.Destroy(material);
            skins.Clear();
            if (Glass)
                UnityEngine.Object.Destroy(Glass);
            if (Hologram)
                UnityEngine.Object.Destroy(Hologram);
            Glass = Hologram = null;
            if (Suit)
                UnityEngine.Object.Destroy(Suit);
            if (texture)
                UnityEngine.Object.Destroy(texture);
            if (Mesh)
                UnityEngine.Object.Destroy(Mesh);
            Suit = null;
            texture = null;
            Mesh = null;
        }
    }
}
