/*
 * Dresses one unit once, when Build is called. It hides weapon and eye renderers and leaves UI
 * alone. Readable skinned meshes are split into three coloured submeshes by bone region, and any
 * other mesh renderer is tinted through a property block. Pack parts are then fitted to the head,
 * torso, hip and feet from measured colliders or the measured head mesh. Each part is stored as a
 * Piece relative to an anchor bone, preferring the mirrored skinned bone, and LateUpdate moves
 * every piece onto its anchor each frame. OnDestroy removes generated objects and restores the
 * original meshes, materials and hidden renderers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    /// Dresses a unit as the goblin. The body mesh is recoloured by bone,
    /// weapons and eyes are hidden, and costume parts are fitted to the body
    /// and follow it. Parts carry a Goblin_ prefix, so the body scan leaves
    /// them alone.
    [DefaultExecutionOrder(920)]
    public sealed class GoblinCostume : MonoBehaviour
    {
        /// <summary>
        /// Tint gives Skin to skinned renderers and SkinDark to plain mesh renderers.
        /// </summary>
        static readonly Color Skin = new Color(0.30f, 0.56f, 0.13f);
        static readonly Color SkinDark = new Color(0.20f, 0.40f, 0.08f);
        static readonly Color Green = new Color(0.24f, 0.50f, 0.10f);
        static readonly Color Purple = new Color(0.40f, 0.13f, 0.58f);
        static readonly Color Tunic = new Color(0.31f, 0.09f, 0.46f);

        /// <summary>
        /// Offset and Rotation are captured once, in Add, in the anchor bone's local space; each
        /// frame the view is put at Bone.TransformPoint(Offset) with rotation Bone.rotation *
        /// Rotation.
        /// </summary>
        sealed class Piece { public Transform Bone, View; public Vector3 Offset; public Quaternion Rotation; }
        readonly List<Piece> pieces = new List<Piece>();
        readonly List<Renderer> tinted = new List<Renderer>();
        readonly List<Renderer> hidden = new List<Renderer>();
        internal string Report = "";
        internal CostumeProfile Profile = CostumeProfile.Goblin;
        /// <summary>
        /// Keeps the generated mesh and materials alongside the originals, so Repaint can reassert
        /// the copies and OnDestroy can restore the originals.
        /// </summary>
        sealed class Painted { public SkinnedMeshRenderer Renderer; public Mesh Mesh; public Material[] Materials; public Mesh Source; public Material[] SourceMaterials; }
        readonly List<Painted> recoloured = new List<Painted>();
        readonly List<Transform> parented = new List<Transform>();
        string boneScales = "";
        readonly List<Material> owned = new List<Material>();
        GUnit unit;
        GameObject root;
        MaterialPropertyBlock block;
        /// <summary>
        /// Unscaled-time deadline for the next Tint and Repaint pass; it starts at 0, so the first
        /// LateUpdate runs one.
        /// </summary>
        float nextTint;
        internal bool Built;
        Quaternion facing;
        /// <summary>
        /// Set only by MeasureHead when it sees at least 8 distinct head vertices; headCenter is in
        /// world space, while headHalf holds half extents in the facing frame.
        /// </summary>
        bool headKnown;
        Vector3 headCenter, headHalf;
        int skinFollowed;

        internal void Build(GUnit u, CostumeProfile profile = null)
        {
            // A second call returns at once, so a unit never gets a second costume root and no
            // mesh is painted twice.
            if (Built) return;
            unit = u;
            if (profile != null) Profile = profile;
            block = new MaterialPropertyBlock();
            var pack = GoblinPack.Get(Profile.Pack);
            root = new GameObject("Goblin_Costume_" + u.Id);
            var facing = Quaternion.LookRotation(u.Forward, Vector3.up);
            var rep = new List<string>();

            var head = Socket(u.Head);
            var torso = Socket(u.Torso);
            var hip = Socket(u.Hip);
            // The field must be set before the renderer loop, because Recolor calls MeasureHead,
            // which reads it.
            this.facing = facing;
            var body = u.Unit.GetComponentsInChildren<Renderer>(true);
            foreach (var r in body)
            {
                // The order of tests matters: Goblin_ parts are skipped first, then weapons are
                // hidden, then UI is kept, then eyes are hidden. Only renderers that were enabled
                // go into hidden, so OnDestroy re-enables just those.
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                if (r.name.StartsWith("Goblin_")) continue;
                if (Weapon(r)) { if (r.enabled) { r.enabled = false; hidden.Add(r); } continue; }
                // The health bar and other UI are the game's to keep.
                if (Ui(r)) continue;
                if (Eye(r)) { if (r.enabled) { r.enabled = false; hidden.Add(r); } continue; }
                // Recolour by bones: the mesh's bones tell which part of the man
                // each corner is, and the renderer is coloured to match.
                var smr = r as SkinnedMeshRenderer;
                // Recolor returns false for a mesh it cannot read or split, and that renderer
                // falls through to the tint list.
                if (smr != null && Recolor(smr, rep)) continue;
                tinted.Add(r);
            }
            // Diagnostic only: any renderer whose bounds overlap a 0.25-unit cube around the head
            // body's centre of mass is named in the report.
            if (head)
            {
                foreach (var r in u.Unit.GetComponentsInChildren<Renderer>(true))
                {
                    if (!r) continue;
                    var b = r.bounds;
                    if (b.Intersects(new Bounds(head.worldCenterOfMass, Vector3.one * 0.25f)))
                        rep.Add("nearHead:" + r.GetType().Name + "/" + r.name + "/en=" + r.enabled
                            + "/parent=" + (r.transform.parent ? r.transform.parent.name : "-"));
                }
            }

            // Head parts use the measured head mesh when a painted mesh supplied one; otherwise
            // they use the head collider, sized uniformly and grown by 1.3.
            foreach (var p in Profile.Head)
                if (headKnown) FitHead(pack, p, head, rep); else Fit(pack, p, head, facing, true, 1.3f, Vector3.zero, rep);
            foreach (var p in Profile.Torso)
                Fit(pack, p.Name, torso, facing, false, p.Grow, p.Shift, rep);
            // With no separate hip body, hip parts go on the torso, shifted down by 0.85 of the
            // torso's half height in the facing frame. For a half height of 0.3 that is 0.255
            // below the centre.
            foreach (var p in Profile.Hip)
                if (hip && hip != torso)
                    Fit(pack, p.Name, hip, facing, false, p.Grow, p.Shift, rep);
                else
                    Fit(pack, p.Name, torso, facing, false, 1f, new Vector3(0f, -0.85f, 0f), rep);
            // Each foot gets both a tube and a box piece under the same part name, so two views
            // share the name Goblin_ plus the foot part.
            if (Profile.Foot != null)
                foreach (var f in new[] { u.LeftFoot, u.RightFoot })
                {
                    var fb = Socket(f);
                    if (!fb) continue;
                    FitTube(pack, Profile.Foot, fb, facing, 1f, rep);
                    FitLimb(pack, Profile.Foot, fb, facing, false, rep);
                }
            // Runs after fitting because TeamSkin finds the views by name through PieceView.
            if (Profile.SkinParts.Length != 0) TeamSkin(pack);
            Tint();

            Built = true;
            Report = "pieces=" + pieces.Count + " followSkinBones=" + skinFollowed + " boneScale:" + boneScales + " recoloured=" + recoloured.Count + " tinted=" + tinted.Count + " hidden=" + hidden.Count
                + " " + string.Join(" ", rep.ToArray());
            // Called directly so the pieces are placed before the first frame. Since nextTint is
            // still 0, this call also tints and repaints.
            LateUpdate();
        }

        /// Which part of the body a bone is in: 3 head, 1 limbs, 2 torso,
        /// 0 everything else.
        int Region(string bone)
        {
            // The character rules which bone is which, because its rig names
            // them and no guess can. The guess stays for anyone else.
            if (Profile.Region != null) return Profile.Region(bone);
            // The fallback matches substrings in a fixed order: head or neck first, then limb
            // words, then torso words. "Neck_Hand" gives 3, while a name such as "UpperArm_L"
            // matches nothing and gives 0.
            var n = bone.ToLowerInvariant();
            if (n.Contains("head") || n.Contains("neck")) return 3;
            if (n.Contains("elbow") || n.Contains("hand") || n.Contains("wrist") || n.Contains("finger")
                || n.Contains("knee") || n.Contains("foot") || n.Contains("ankle") || n.Contains("toe")) return 1;
            if (n.Contains("torso") || n.Contains("spine") || n.Contains("chest") || n.Contains("hip")
                || n.Contains("waist") || n.Contains("pelvis") || n.Contains("belly")) return 2;
            return 0;
        }

        /// Three meshes to one renderer, split by bone, each with its own colour.
        /// The head's triangles are left out.
        bool Recolor(SkinnedMeshRenderer smr, List<string> rep)
        {
            var src = smr.sharedMesh;
            // The split needs a CPU-readable mesh and bones; the report names the reason when it
            // cannot go ahead.
            if (!src || !src.isReadable || smr.bones == null || smr.bones.Length == 0)
            {
                rep.Add("paint:" + (src ? src.name + (src.isReadable ? "" : "(not readable)") : "none"));
                return false;
            }
            var weights = src.boneWeights;
            // The weights are indexed by vertex below, so their count must equal the vertex count.
            if (weights == null || weights.Length != src.vertexCount) { rep.Add("paint:noweights"); return false; }
            var bones = smr.bones;
            var bone = new int[bones.Length];
            // Maps each bone index to a region once; a missing bone transform counts as region 0.
            for (var i = 0; i < bones.Length; i++)
                bone[i] = bones[i] ? Region(bones[i].name) : 0;
            // 0 other, 1 limbs, 2 torso, 3 head.
            var tris = new[] { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            for (var sub = 0; sub < src.subMeshCount; sub++)
            {
                var t = src.GetTriangles(sub);
                // The bound k + 2 < t.Length skips a trailing partial triangle.
                for (var k = 0; k + 2 < t.Length; k += 3)
                {
                    // A triangle takes the region two of its corners share;
                    // with none, the region of its first corner.
                    var lean = new int[4];
                    for (var v = 0; v < 3; v++)
                    {
                        // Only the first bone weight of each corner decides its region; the other
                        // weights are ignored.
                        var b = weights[t[k + v]].boneIndex0;
                        lean[b >= 0 && b < bone.Length ? bone[b] : 0]++;
                    }
                    // Three corners cannot give two regions a count of 2 each, so the order of the
                    // tests never changes the result. Corners in regions 3, 1, 1 make the triangle
                    // limbs. Corners in 3, 1, 2 have no pair, so the first corner's region, 3, is
                    // used.
                    var part = lean[3] >= 2 ? 3 : lean[1] >= 2 ? 1 : lean[2] >= 2 ? 2 : lean[0] >= 2 ? 0
                        : bone[Mathf.Clamp(weights[t[k]].boneIndex0, 0, bone.Length - 1)];
                    // Triangles from every source submesh are merged, so the original submesh
                    // boundaries are lost.
                    tris[part].Add(t[k]); tris[part].Add(t[k + 1]); tris[part].Add(t[k + 2]);
                }
            }
            // Measured before the head is left out of the painted mesh.
            if (!headKnown && tris[3].Count > 0)
                MeasureHead(smr, src, weights, tris[3]);
            // The per-bone vertex count is reported only for the first mesh painted.
            if (recoloured.Count == 0)
            {
                var per = new Dictionary<string, int>();
                foreach (var w in weights)
                {
                    var i = w.boneIndex0;
                    var n = i >= 0 && i < bones.Length && bones[i] ? bones[i].name : "?";
                    int c; per.TryGetValue(n, out c); per[n] = c + 1;
                }
                rep.Add("vertsByBone:" + string.Join(",", per.Select(p => p.Key + "=" + p.Value).ToArray()));
            }
            // Instantiate copies the source mesh, so the shared asset is left as it was; vertices
            // and weights are kept and only the triangles are regrouped.
            var m = UnityEngine.Object.Instantiate(src);
            m.name = "Goblin_Painted_" + src.name;
            // Only tris[0] to tris[2] are written, as submesh 0 other, 1 limbs and 2 torso. The
            // head's triangles are dropped, so that part of this mesh stops drawing.
            // Profile.Colors needs at least three entries.
            var parts = 3;
            m.subMeshCount = parts;
            // Passing false keeps the bounds copied from the source mesh.
            for (var sub = 0; sub < parts; sub++) m.SetTriangles(tris[sub], sub, false);
            var proto = smr.sharedMaterial;
            var materials = new Material[parts];
            var colors = Profile.Colors;
            for (var i = 0; i < parts; i++)
            {
                // Each submesh gets its own clone of the renderer's material, or a Standard-shader
                // material when there is none.
                materials[i] = proto ? new Material(proto) : new Material(Shader.Find("Standard"));
                materials[i].name = "Goblin_Suit_" + i;
                materials[i].color = colors[i];
            }
            // The originals are captured before replacement so OnDestroy can put them back.
            var sourceMaterials = smr.sharedMaterials;
            smr.sharedMesh = m;
            smr.sharedMaterials = materials;
            recoloured.Add(new Painted { Renderer = smr, Mesh = m, Materials = materials, Source = src, SourceMaterials = sourceMaterials });
            rep.Add("paint:" + src.name + " tris g/p/t/headHidden=" + tris[0].Count / 3 + "/" + tris[1].Count / 3 + "/" + tris[2].Count / 3 + "/" + tris[3].Count / 3
                + " bones=" + string.Join(",", bones.Where(b => b).Select(b => b.name).Distinct().Take(24).ToArray()));
            return true;
        }

        /// The head's own box, measured where it stands. Vertices are carried
        /// through their bind pose and bone into world space, and brought into
        /// the frame the body is fitted in.
        void MeasureHead(SkinnedMeshRenderer smr, Mesh src, BoneWeight[] weights, List<int> tris)
        {
            // Each vertex goes through its bind pose into bone space, then through the bone's
            // current matrix into world space, which gives the head where it stands now rather
            // than at bind time.
            var vertices = src.vertices;
            var poses = src.bindposes;
            var bones = smr.bones;
            var unface = Quaternion.Inverse(facing);
            // Starting at plus and minus 1e9 lets the first point set both corners.
            var lo = Vector3.one * 1e9f;
            var hi = -lo;
            var seen = 0;
            var used = new HashSet<int>();
            foreach (var v in tris)
            {
                // Corners shared by several triangles are counted once.
                if (!used.Add(v)) continue;
                var bw = weights[v].boneIndex0;
                if (bw < 0 || bw >= bones.Length || !bones[bw] || bw >= poses.Length) continue;
                var world = bones[bw].localToWorldMatrix.MultiplyPoint3x4(poses[bw].MultiplyPoint3x4(vertices[v]));
                // The box is built in the facing frame so it lines up with the body; its centre is
                // rotated back to world, and its half extents stay in that frame.
                var p = unface * world;
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
                seen++;
            }
            // With fewer than 8 vertices headKnown stays false and the head parts fall back to the
            // collider.
            if (seen < 8) return;
            headCenter = facing * ((lo + hi) * 0.5f);
            headHalf = (hi - lo) * 0.5f;
            headKnown = true;
        }

        /// The head piece, fitted to what the mesh measures rather than to the
        /// collider.
        void FitHead(GoblinPack pack, string part, Rigidbody body, List<string> rep)
        {
            // The largest of x, y/1.12 and z/1.02, times HeadScale. Half extents (0.10, 0.12,
            // 0.11) give max(0.10, 0.107, 0.108) = 0.108 before scaling.
            var size = Mathf.Max(headHalf.x, Mathf.Max(headHalf.y / 1.12f, headHalf.z / 1.02f)) * Profile.HeadScale;
            var view = pack.Part(part, root.transform, "Goblin_" + part).transform;
            view.localScale = Vector3.one * size;
            // The piece sits 0.05 size below and 0.02 size forward of the head centre in the
            // facing frame. It is anchored to the head body, or to unit.Head when there is no
            // rigidbody.
            Add(body ? body.transform : unit.Head, view, headCenter - facing * new Vector3(0f, 0.05f, -0.02f) * size, facing);
            rep.Add(part + "@renderedHead:" + size.ToString("0.000"));
        }

        /// Puts the generated meshes and colours back if they were replaced.
        void Repaint()
        {
            // Runs every half second. The mesh is set back if something replaced it, and the
            // materials if their count is not 3 or the first differs; colours are always copied
            // from Profile, so changes to the profile show.
            foreach (var p in recoloured)
            {
                if (!p.Renderer) continue;
                if (p.Renderer.sharedMesh != p.Mesh) p.Renderer.sharedMesh = p.Mesh;
                var mats = p.Renderer.sharedMaterials;
                if (mats.Length != 3 || mats[0] != p.Materials[0]) p.Renderer.sharedMaterials = p.Materials;
                for (var i = 0; i < 3; i++) p.Materials[i].color = Profile.Colors[i];
            }
        }

        /// <summary>
        /// Returns the rigidbody on the transform or its nearest ancestor; a missing transform
        /// gives null.
        /// </summary>
        static Rigidbody Socket(Transform t)
        {
            if (!t) return null;
            return t.GetComponent<Rigidbody>() ?? t.GetComponentInParent<Rigidbody>();
        }

        /// Weapons are hidden for the run, and OnDestroy puts them back.
        static bool Weapon(Renderer r)
        {
            // When the lookup gives a type, any ancestor carrying that component counts as a
            // weapon.
            var cw = R.Type("CollisionWeapon");
            // The walk goes up to the scene root, so a renderer under any ancestor named with
            // weapon, boxing or glove is hidden.
            for (var t = r.transform; t; t = t.parent)
            {
                var n = t.name.ToLowerInvariant();
                if (n.Contains("weapon") || n.Contains("boxing") || n.Contains("glove")) return true;
                if (cw != null && t.GetComponent(cw)) return true;
            }
            return false;
        }

        /// The health bar, canvases and placement labels are the game's, found
        /// by name and left alone.
        static bool Ui(Renderer r)
        {
            for (var t = r.transform; t; t = t.parent)
            {
                var n = t.name.ToLowerInvariant();
                if (n.Contains("healthbar") || n.Contains("health_bar") || n.Contains("canvas") || n.Contains("placement")) return true;
            }
            return false;
        }

        /// The eye and the pupil, looked for up to the nearest rigidbody.
        static bool Eye(Renderer r)
        {
            for (var t = r.transform; t; t = t.parent)
            {
                var n = t.name.ToLowerInvariant();
                // && binds tighter than ||, so this reads: "pupil", or "eye" but not "eyebrow".
                // "EyeLid" counts; "Eyebrow_L" does not.
                if (n.Contains("pupil") || n.Contains("eye") && !n.Contains("eyebrow"))
                    return true;
                // The walk stops at the first rigidbody, after checking that body's own name, so
                // names above the body segment are not looked at.
                if (t.GetComponent<Rigidbody>()) return false;
            }
            return false;
        }

        /// <summary>
        /// Picks the non-trigger collider on this body with the largest product of world bounds
        /// extents. A name match adds 1000, so it nearly always wins. A collider with a zero extent
        /// never beats the starting 0.
        /// </summary>
        static Collider Pick(Rigidbody body, string prefer)
        {
            Collider best = null;
            var bestVolume = 0f;
            if (!body) return null;
            foreach (var c in body.GetComponentsInChildren<Collider>(true))
            {
                if (!c || c.isTrigger || c.attachedRigidbody != body) continue;
                var e = c.bounds.extents;
                var volume = e.x * e.y * e.z;
                if (prefer != null && c.name.IndexOf(prefer, StringComparison.OrdinalIgnoreCase) >= 0) volume += 1000f;
                if (volume > bestVolume) { bestVolume = volume; best = c; }
            }
            return best;
        }

        /// Collider geometry mapped into the body's frame and back to world.
        static bool Measure(Rigidbody body, Quaternion frame, out Vector3 center, out Vector3 half, string prefer = null)
        {
            // On failure the caller still gets the centre of mass and a 0.1 half extent.
            center = body ? body.worldCenterOfMass : Vector3.zero;
            half = Vector3.one * 0.1f;
            var c = Pick(body, prefer);
            if (!c) return false;
            Vector3 lc, size;
            var sphere = c as SphereCollider;
            var capsule = c as CapsuleCollider;
            var box = c as BoxCollider;
            var mesh = c as MeshCollider;
            // Local centre and half extents per collider type. A capsule is its radius across and
            // max(radius, height/2) along its axis, so r 0.1, h 0.5 on the y axis gives (0.1,
            // 0.25, 0.1). Any other type returns its world bounds, unrotated.
            if (sphere) { lc = sphere.center; size = Vector3.one * sphere.radius; }
            else if (capsule) { lc = capsule.center; size = Vector3.one * capsule.radius; size[capsule.direction] = Mathf.Max(capsule.radius, capsule.height * 0.5f); }
            else if (box) { lc = box.center; size = box.size * 0.5f; }
            else if (mesh && mesh.sharedMesh) { lc = mesh.sharedMesh.bounds.center; size = mesh.sharedMesh.bounds.extents; }
            else { center = c.bounds.center; half = c.bounds.extents; return true; }
            var unface = Quaternion.Inverse(frame);
            var lo = Vector3.one * 1e9f;
            var hi = -lo;
            // The bits of i choose the sign on each axis, giving the eight box corners, which are
            // taken to world space with scale and then into the frame.
            for (var i = 0; i < 8; i++)
            {
                var world = c.transform.TransformPoint(lc + Vector3.Scale(size, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                var p = unface * world;
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            center = frame * ((lo + hi) * 0.5f);
            half = (hi - lo) * 0.5f;
            return true;
        }

        /// <summary>
        /// Uniform fitting uses the largest half extent on all three axes. Shift is measured in
        /// units of that size in the frame, and grow scales the view.
        /// </summary>
        void Fit(GoblinPack pack, string part, Rigidbody body, Quaternion frame, bool uniform, float grow, Vector3 shift, List<string> rep)
        {
            Vector3 center, half;
            if (!Measure(body, frame, out center, out half)) { rep.Add(part + ":missing"); return; }
            var size = uniform ? Vector3.one * Mathf.Max(half.x, Mathf.Max(half.y, half.z)) : half;
            var view = pack.Part(part, root.transform, "Goblin_" + part).transform;
            view.localScale = size * grow;
            var at = center + frame * Vector3.Scale(shift, size);
            Add(body.transform, view, at, frame);
            rep.Add(part + "@" + body.name + ":" + Round(size));
        }

        /// A segment fitted along the body's longest capsule, foot capsules
        /// left out, so the volume runs along the limb.
        void FitTube(GoblinPack pack, string part, Rigidbody body, Quaternion frame, float thick, List<string> rep)
        {
            CapsuleCollider c = null;
            var best = 0f;
            foreach (var x in body.GetComponentsInChildren<CapsuleCollider>(true))
            {
                // Picks by height times radius and skips capsules named Foot.
                if (!x || x.isTrigger || x.attachedRigidbody != body || x.name.IndexOf("Foot", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var extent = x.height * x.radius;
                if (extent > best) { best = extent; c = x; }
            }
            if (!c) { rep.Add(part + ":nocapsule"); return; }
            var axis = c.direction == 0 ? Vector3.right : c.direction == 1 ? Vector3.up : Vector3.forward;
            var ls = c.transform.lossyScale;
            var scale = Mathf.Max(ls.x, Mathf.Max(ls.y, ls.z));
            // Half the distance between the end-sphere centres; 0 when the height is under twice
            // the radius.
            var half = Mathf.Max(0f, c.height * 0.5f - c.radius);
            // The radius is scaled by the largest lossy scale axis, while the end points get their
            // scale through TransformPoint.
            var radius = c.radius * scale;
            var p1 = c.transform.TransformPoint(c.center + axis * half);
            var p2 = c.transform.TransformPoint(c.center - axis * half);
            // The distal end is the one away from the segment's parent, found from the joint.
            var joint = body.GetComponent<Joint>();
            // With no connected body, a point one unit above the body counts as the parent, so the
            // lower end becomes distal.
            var parent = joint && joint.connectedBody ? joint.connectedBody.worldCenterOfMass : body.worldCenterOfMass + Vector3.up;
            var distal = (p1 - parent).sqrMagnitude > (p2 - parent).sqrMagnitude ? p1 : p2;
            var proximal = distal == p1 ? p2 : p1;
            // Down the segment, from the proximal end to the distal one.
            var z = (distal - proximal).sqrMagnitude > 1e-6f ? (distal - proximal).normalized : Vector3.down;
            var side = Vector3.Cross(z, frame * Vector3.right);
            // The side vector is the up hint for LookRotation; when z runs along the frame's right
            // axis, frame forward is used instead.
            if (side.sqrMagnitude < 1e-3f) side = frame * Vector3.forward;
            var view = pack.Part(part, root.transform, "Goblin_" + part).transform;
            // Segment length plus 1.4 radii, with the piece starting half a radius before the
            // proximal end; a length of 0.3 and a radius of 0.05 give a reach of 0.37.
            var reach = Vector3.Distance(proximal, distal) + radius * 1.4f;
            view.localScale = new Vector3(radius * thick, radius * thick, reach);
            Add(body.transform, view, proximal - z * radius * 0.5f, Quaternion.LookRotation(z, side.normalized));
            rep.Add(part + "@" + body.name + ":" + Round(view.localScale));
        }

        void FitLimb(GoblinPack pack, string part, Rigidbody body, Quaternion frame, bool hand, List<string> rep)
        {
            // The hand branch measures the picked capsule the same way, scales the piece uniformly
            // to 1.25 radii, and sets it 0.2 radii back from the distal end.
            if (hand)
            {
                var c = Pick(body, null) as CapsuleCollider;
                if (!c) { rep.Add(part + ":nocapsule"); return; }
                var axis = c.direction == 0 ? Vector3.right : c.direction == 1 ? Vector3.up : Vector3.forward;
                var halfLength = Mathf.Max(0f, c.height * 0.5f - c.radius);
                var p1 = c.transform.TransformPoint(c.center + axis * halfLength);
                var p2 = c.transform.TransformPoint(c.center - axis * halfLength);
                // The distal end is the one away from the segment's parent.
                var joint = body.GetComponent<Joint>();
                var parent = joint && joint.connectedBody ? joint.connectedBody.worldCenterOfMass : body.worldCenterOfMass + Vector3.up;
                var distal = (p1 - parent).sqrMagnitude > (p2 - parent).sqrMagnitude ? p1 : p2;
                var proximal = distal == p1 ? p2 : p1;
                var down = (distal - proximal).sqrMagnitude > 1e-6f ? (distal - proximal).normalized : Vector3.down;
                var side = Vector3.Cross(down, frame * Vector3.right);
                if (side.sqrMagnitude < 1e-3f) side = frame * Vector3.forward;
                var scale = c.radius * Mathf.Max(c.transform.lossyScale.x, Mathf.Max(c.transform.lossyScale.y, c.transform.lossyScale.z));
                var handView = pack.Part(part, root.transform, "Goblin_" + part).transform;
                handView.localScale = Vector3.one * scale * 1.25f;
                Add(body.transform, handView, distal - down * scale * 0.2f, Quaternion.LookRotation(down, side.normalized));
                rep.Add(part + "@" + body.name + ":" + Round(handView.localScale));
                return;
            }
            Vector3 center, half;
            // The foot box prefers a collider named Foot. x and y are raised to at least 0.45, and
            // z to at least 0.6, of the largest half extent, then grown by 1.1. Half (0.04, 0.03,
            // 0.1) gives (0.0495, 0.0495, 0.11).
            if (!Measure(body, frame, out center, out half, "Foot")) { rep.Add(part + ":missing"); return; }
            var view = pack.Part(part, root.transform, "Goblin_" + part).transform;
            var dropped = Mathf.Max(half.x, Mathf.Max(half.y, half.z));
            view.localScale = new Vector3(Mathf.Max(half.x, dropped * 0.45f), Mathf.Max(half.y, dropped * 0.45f), Mathf.Max(half.z, dropped * 0.6f)) * 1.1f;
            Add(body.transform, view, center, frame);
            rep.Add(part + "@" + body.name + ":" + Round(view.localScale));
        }

        static string Round(Vector3 v) { return v.x.ToString("0.00") + "/" + v.y.ToString("0.00") + "/" + v.z.ToString("0.00"); }

        /// The skinned bone that mirrors a physics bone: "M_" plus its name,
        /// with knees mapped to feet and elbows to hands. Pieces follow it so
        /// the suit stays on the visible body.
        Transform Visual(Transform physics)
        {
            if (!physics || unit == null) return null;
            // "Knee_L" is looked up as "M_Foot_L". Null is returned when there is no entry, or
            // when the entry is the physics bone itself.
            var seen = physics.name.Replace("Knee_", "Foot_").Replace("Elbow_", "Hand_");
            Transform skinned;
            if (!unit.Bones.TryGetValue("M_" + seen, out skinned) || skinned == physics) return null;
            return skinned;
        }

        void Add(Transform bone, Transform view, Vector3 world, Quaternion rotation)
        {
            var skinned = Visual(bone);
            var anchor = skinned ? skinned : bone;
            if (skinned) skinFollowed++;
            // The report string stops growing once it reaches 200 characters.
            if (skinned && boneScales.Length < 200) boneScales += " " + skinned.name + "=" + skinned.lossyScale.ToString("F2");
            // Offset and Rotation are taken relative to the anchor at build time, so the piece
            // keeps that relative pose and follows the anchor's scale through TransformPoint.
            pieces.Add(new Piece { Bone = anchor, View = view, Offset = anchor.InverseTransformPoint(world), Rotation = Quaternion.Inverse(anchor.rotation) * rotation });
        }
        void Tint()
        {
            foreach (var r in tinted)
            {
                if (!r) continue;
                // Reading the block first keeps the renderer's other block values; only _Color is
                // overwritten. A single block is reused for every renderer.
                r.GetPropertyBlock(block);
                block.SetColor("_Color", r is SkinnedMeshRenderer ? Skin : SkinDark);
                r.SetPropertyBlock(block);
            }
        }

        void LateUpdate()
        {
            // Does nothing before Build or once the root has been destroyed.
            if (!root) return;
            // Timed in unscaled time, so the half-second refresh keeps running when the time scale
            // is 0.
            if (Time.unscaledTime >= nextTint) { nextTint = Time.unscaledTime + 0.5f; Tint(); Repaint(); }
            foreach (var p in pieces)
                if (p.View)
                {
                    // A piece whose anchor is gone is deactivated and is not switched back on
                    // here.
                    if (!p.Bone) { p.View.gameObject.SetActive(false); continue; }
                    p.View.SetPositionAndRotation(p.Bone.TransformPoint(p.Offset), p.Bone.rotation * p.Rotation);
                }
        }

        /// A part of the set, by name.
        internal Transform PieceView(string name)
        {
            // Returns the first match; for the feet, that is the first of the same-named pieces
            // added.
            foreach (var p in pieces)
                if (p.View && p.View.name == "Goblin_" + name) return p.View;
            return null;
        }

        /// A named anchor on a part, made at the pack's anchor position if the
        /// part carries none.
        internal Transform Anchor(string piece, string anchor)
        {
            var view = PieceView(piece);
            if (!view) return null;
            // Find looks only at direct children. A missing anchor is created at the pack's
            // Anchor_ position and is found on later calls.
            var t = view.Find(anchor);
            if (t) return t;
            var a = new GameObject(anchor);
            a.transform.SetParent(view, false);
            a.transform.localPosition = GoblinPack.Get(Profile.Pack).Anchor("Anchor_" + anchor);
            return a.transform;
        }

        /// Team colour: 0 red, 1 blue. Anyone else keeps the flesh colour.
        internal static Color TeamColor(int team)
        {
            // Team 1 is blue, team 0 red, and any other value gets the flesh colour.
            switch (team)
            {
                case 1: return new Color(0.32f, 0.48f, 0.90f);
                case 0: return new Color(0.86f, 0.33f, 0.28f);
                default: return new Color(0.85f, 0.62f, 0.50f);
            }
        }

        void TeamSkin(GoblinPack pack)
        {
            // Only the first material slot of each named part is replaced, and it needs at least
            // one. The clones go into owned, so OnDestroy frees them.
            var color = TeamColor(unit.Team);
            foreach (var name in Profile.SkinParts)
            {
                var view = PieceView(name);
                var mr = view ? view.GetComponent<MeshRenderer>() : null;
                if (!mr) continue;
                // Cloned off the part's own material, so it keeps its shader.
                var mats = mr.sharedMaterials;
                var m = new Material(mats[0]);
                m.name = "Ock_Skin_Team" + unit.Team;
                m.color = color;
                owned.Add(m);
                mats[0] = m;
                mr.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Destroying the root removes every piece view. Each renderer gets its original mesh and
        /// materials back before the generated ones are destroyed, and the hidden renderers are
        /// switched on again.
        /// </summary>
        void OnDestroy()
        {
            if (root) Destroy(root);
            foreach (var m in owned) if (m) Destroy(m);
            foreach (var t in parented) if (t) Destroy(t.gameObject);
            foreach (var p in recoloured)
            {
                if (p.Renderer) { p.Renderer.sharedMesh = p.Source; p.Renderer.sharedMaterials = p.SourceMaterials; }
                if (p.Mesh) Destroy(p.Mesh);
                foreach (var m in p.Materials) if (m) Destroy(m);
            }
            foreach (var r in hidden) if (r) r.enabled = true;
        }
    }
}
