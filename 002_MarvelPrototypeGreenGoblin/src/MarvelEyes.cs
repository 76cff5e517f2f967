/*
 * Gives each unit eyes cloned from a native GooglyEye object found on a spawner in the scene,
 * placed over eye-like parts of the unit's body and switched to a dead look when the unit dies.
 * Ensure attaches one component per unit once a template exists. Scan picks eye positions as slots
 * from rig bones, lens renderers, wobbler eye whites or existing googly eyes; Tidy sizes and thins
 * them, and Build clones the template for each slot. In every LateUpdate the component rescans
 * when the form, lens visibility or slot sources change, applies or undoes the dead look, and
 * repositions each clone around the head while steering its gaze at the nearest living enemy.
 * Renderers this code hides or dims are recorded, so Restore undoes exactly those changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin {
    /// <summary>
    /// Execution order 980 runs this component after scripts with a lower order, so it reads
    /// transforms after they have run for the frame.
    /// </summary>
    [DefaultExecutionOrder(980)]
    public sealed class MarvelEyes : MonoBehaviour {
        /// <summary>
        /// Registry of live instances: Awake adds to it and Dispose removes from it.
        /// </summary>
        internal static readonly List<MarvelEyes> All = new List<MarvelEyes>();
        /// <summary>
        /// Largest bounds side of a measured template copy, used to turn a slot size into a scale
        /// factor; stays 0.1 until a template is measured.
        /// </summary>
        private static float templateSize = 0.1f;
        /// <summary>
        /// Template-local axes that face outward and up, chosen by Best from a spawned native eye;
        /// Place maps them onto each slot's direction.
        /// </summary>
        private static Vector3 templateOut = Vector3.forward, templateUp = Vector3.up;
        private static readonly Type eyeState = R.Type("GooglyEye+EyeState");

        /// <summary>
        /// Set by Ensure right after AddComponent; LateUpdate disposes the component once this or
        /// its Unit is gone.
        /// </summary>
        internal GUnit Self;
        private Transform root;
        /// <summary>
        /// Unscaled time before which an empty slot list is not rescanned; it is set to 1.5 s after
        /// each scan.
        /// </summary>
        private float rescan;
        internal bool ShowingDead;
        internal enum Kind { Face, Lens, Tech, Added }
        private readonly List<Slot> slots = new List<Slot>();
        private Transform head;
        /// <summary>
        /// Renderers this component turned off or recoloured; Restore undoes only these and then
        /// empties both sets.
        /// </summary>
        private readonly HashSet<Renderer> hidden = new HashSet<Renderer>(), dimmed = new HashSet<Renderer>();
        private MaterialPropertyBlock block;
        /// <summary>
        /// Wardrobe form at the last scan; LateUpdate rescans when Form returns something
        /// different, and clearing this makes any non-empty form count as a change.
        /// </summary>
        private string form = "";

        /// <summary>
        /// Running totals across all instances: builds, switches to the dead look, and switches
        /// back.
        /// </summary>
        internal static int Built, Crosses, Revived;

        /// <summary>
        /// Adds the component only when the unit has none and a template exists, so repeated calls
        /// add at most one.
        /// </summary>
        internal static void Ensure(GUnit u) {
            if (u == null || !u.Unit || u.Unit.GetComponent<MarvelEyes>()) return;
            if (!Template()) return;
            u.Unit.gameObject.AddComponent<MarvelEyes>().Self = u;
        }

        private static GameObject template;
        private static bool searched;

        /// <summary>
        /// Returns whether a template is cached. After a failed search it searches again only on
        /// frames divisible by 300, e.g. frame 600 but not 601. The first spawner whose eye object
        /// carries a GooglyEye component wins.
        /// </summary>
        private static bool Template() {
            if (template) return true;
            if (searched && (Time.frameCount % 300) != 0) return false;
            searched = true;
            var spawnerType = R.Type("EyeSpawner");
            var eyeType = R.Type("GooglyEye");
            if (spawnerType == null || eyeType == null) return false;
            foreach (var sp in UnityEngine.Object.FindObjectsOfType(spawnerType)) {
                var o = R.Get(sp, "eyeObject") as GameObject;
                if (!o || !o.GetComponent(eyeType)) continue;
                template = o;
                // Direction from a native spawn, not from the editor transform.
                var xs = R.Get(sp, "spawnedEyes") as System.Collections.IList;
                var src = ((Component)sp).transform;
                // Outward is the unit vector from the body's centre of mass, or from the spawner
                // position without a Rigidbody, to the average position of the spawned eyes. Up is
                // the body's up flattened against it. Best converts both into the native eye's
                // local axes.
                if (xs != null && xs.Count > 0 && xs[0] is Component c0) {
                    var native = c0.transform;
                    Vector3 centre = Vector3.zero;
                    foreach (Component c in xs) centre += c.transform.position;
                    centre /= xs.Count;
                    var rb = ((Component)sp).GetComponentInParent<Rigidbody>();
                    var away = (centre - (rb ? rb.worldCenterOfMass : src.position)).normalized;
                    templateOut = Best(native, away);
                    templateUp = Best(native, Vector3.ProjectOnPlane(rb ? rb.transform.up : Vector3.up, away).normalized);
                }
                // A temporary active copy is measured. The largest side of the union of its
                // renderer bounds, at least 0.01, becomes templateSize, or 0.1 when it has no
                // renderers.
                var sample = UnityEngine.Object.Instantiate(template);
                sample.SetActive(true);
                var bounds = new Bounds(sample.transform.position, Vector3.zero);
                bool first = false;
                foreach (var rr in sample.GetComponentsInChildren<Renderer>(true)) { if (!first) { bounds = rr.bounds; first = true; } else bounds.Encapsulate(rr.bounds); }
                templateSize = first ? Mathf.Max(0.01f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z))) : 0.1f;
                UnityEngine.Object.DestroyImmediate(sample);
                GoblinPlugin.Log("Marvel eyes: native GooglyEye template '" + template.name + "' size=" + templateSize.ToString("0.000") + " out=" + templateOut + " up=" + templateUp);
                return true;
            }
            return false;
        }

        // Local axis of the native eye piece closest to the requested world direction.
        private static Vector3 Best(Transform t, Vector3 world) {
            // Scores each of the six signed local axes by the dot product of its world direction
            // with the requested one and keeps the highest. Starting at -2 means the first axis
            // always beats it, since dots lie in [-1,1]. E.g. if the piece's local up points along
            // world forward, asking for world forward returns Vector3.up.
            var axes = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            Vector3 best = Vector3.forward; float score = -2f;
            foreach (var a in axes) { float d = Vector3.Dot(t.TransformDirection(a), world); if (d > score) { score = d; best = a; } }
            return best;
        }

        /// <summary>
        /// Prefers a skinned body's head bone, then the unit's Head, then this transform.
        /// </summary>
        private Transform Head() {
            var mb = GetComponent<MeshyBody>();
            if (mb && mb.HeadBone) return mb.HeadBone;
            return Self.Head ? Self.Head : transform;
        }

        // Find the eye-shaped shapes ON the enemy, where the costume put them.
        private void Scan() {
            // Clear first restores renderers and destroys old clones, so a rescan never doubles
            // the eyes.
            Clear();
            head = Head();
            // Recorded so LateUpdate can tell when lens visibility differs from this scan.
            lastAnyLens = AnyLens();
            // A skinned body carries its eye positions on its rig bones.
            var mbForm = GetComponent<MeshyBody>();
            // Each rig eye becomes an Added slot on its bone. It is pushed outward by radius times
            // EyeOut (0.45 without a profile) and sized radius times EyeScale (2.05). E.g. radius
            // 0.04 gives an offset of 0.018 and a size of 0.082. This path returns before any
            // renderer search.
            if (mbForm && mbForm.SkinBones != null) {
                foreach (var EyeType in mbForm.Rig.Eyes) {
                    var anchor = mbForm.SkinBones[EyeType.Bone];
                    slots.Add(new Slot{ Kind=Kind.Added, Anchor=anchor,
                        Local=(EyeType.Local + EyeType.Forward.normalized*EyeType.Radius*(mbForm.Profile!=null?mbForm.Profile.EyeOut:0.45f)),
                        Size=EyeType.Radius*(mbForm.Profile!=null?mbForm.Profile.EyeScale:2.05f), Forward=EyeType.Forward});
                }
                Build();
                return;
            }
            // Excludes this component's own clones by name and anything under root; while root is
            // null, every name-filtered renderer stays.
            var rs = Self.Unit.GetComponentsInChildren<Renderer>(true).Where(r =>
                r && !r.name.StartsWith("Marvel_Eyes") && (!r.transform.IsChildOf(root ? root : transform) || !root)).ToArray();
            Func<Renderer, bool> visible = r => r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy;
            // A costume with goggles or a mask covers the face; no eyes are added.
            var costume = GetComponent<GoblinCostume>();
            if (costume) {
                var gog = costume.PieceView("Goggles");
                var mask = costume.PieceView("Mask");
                // Build with an empty list still creates root and runs Place, leaving the unit
                // with no eyes.
                if (gog || mask) { Build(); return; }
            }
            var lens = rs.Where(r => visible(r) && IsLens(r.name)).ToList();
            // With a white or helmet lens present, the actual eye lenses are skipped.
            if (lens.Any(r => r.name.Contains("WhiteLens") || r.name.Contains("HelmetLens"))) lens = lens.Where(r => !r.name.Contains("ActualEyeLenses")).ToList();
            foreach (var r in lens) {
                // Helmet and armour lenses count as tech lenses.
                bool techSlit = r.name.Contains("HelmetLens") || r.name.Contains("Hulkbuster") || r.name.Contains("ActualEyeLenses");
                // Submesh -1 makes Clusters use all vertices, so one lens mesh can yield two
                // slots.
                foreach (var c in Clusters(r.GetComponent<MeshFilter>(), -1))
                    slots.Add(new Slot{ Kind = techSlit ? Kind.Tech : Kind.Lens, Anchor=r.transform, Local=c.Key, Size=c.Value, Source=r });
            }
            // Eye whites are tried only when no lens produced a slot.
            if (slots.Count == 0) {
                var ws = rs.Where(r => visible(r) && r.name.EndsWith("_White") && r.name.Contains("Wobbler")).ToList();
                var ps = rs.Where(r => visible(r) && r.name.EndsWith("_Pupil") && r.name.Contains("Wobbler")).ToList();
                foreach (var w in ws) {
                    // Pair each eye white with the pupil under the same parent.
                    var pup = ps.FirstOrDefault(x => x.transform.parent == w.transform.parent) ?? ps.FirstOrDefault();
                    foreach (var c in Clusters(w.GetComponent<MeshFilter>(), -1))
                        slots.Add(new Slot{ Kind=Kind.Face, Anchor=w.transform, Local=c.Key, Size=c.Value, Source=w,
                            Pupil=pup, PupilRest=pup?pup.transform.localPosition:Vector3.zero });
                }
            }
            if (slots.Count == 0) {
                // Mirror any native googly eyes already on the body.
                var eyeType = R.Type("GooglyEye");
                // Added slots store the eye's position and outward direction in its parent's
                // space, using the template's outward axis, with size set to templateSize times
                // the eye's world x scale.
                if (eyeType != null) foreach (Component e in Self.Unit.GetComponentsInChildren(eyeType, true)) {
                    var anchor = e.transform.parent ? e.transform.parent : e.transform;
                    slots.Add(new Slot{ Kind=Kind.Added, Anchor=anchor,
                        Local=anchor.InverseTransformPoint(e.transform.position), Size=templateSize*e.transform.lossyScale.x,
                        Forward=anchor.InverseTransformDirection(e.transform.TransformDirection(templateOut)) });
                }
            }

            Build();
        }

        private bool AnyLens() {
            // Without includeInactive only active objects are searched, and enabled renderers not
            // forced off count.
            foreach (var r in Self.Unit.GetComponentsInChildren<Renderer>())
                if (r && r.enabled && !r.forceRenderingOff && IsLens(r.name)) return true;
            return false;
        }
        private static bool IsLens(string n) {
            return ((n.Contains("Lens") || n.Contains("Visor")) && !n.Contains("Agamotto"));
        }

        // Split a rendered mesh into its eye-sized pieces, in the mesh's own space.
        private static List<KeyValuePair<Vector3,float>> Clusters(MeshFilter mf, int submesh) {
            // Returns (centre, size) pairs in mesh space, one or two per mesh, or an empty list
            // without a mesh.
            var res = new List<KeyValuePair<Vector3,float>>();
            if (!mf || !mf.sharedMesh) return res;
            var mesh = mf.sharedMesh; Vector3[] all;
            try {
                // A valid submesh index limits the vertices to those its triangles use; any other
                // index uses all vertices, and a failure reading the mesh returns empty.
                if (submesh >= 0 && submesh < mesh.subMeshCount) {
                    var vi = mesh.GetTriangles(submesh);
                    var vs = mesh.vertices;
                    all = vi.Distinct().Select(i => vs[i]).ToArray();
                } else all = mesh.vertices;
            } catch { return res; }
            // Fewer than three vertices give one piece from the mesh bounds.
            if (all.Length < 3) { var b = mesh.bounds; res.Add(new KeyValuePair<Vector3,float>(b.center, Mathf.Max(b.size.x,b.size.y))); return res; }
            // Only a wide gap on the longest axis splits the mesh in two.
            var bb = new Bounds(all[0], Vector3.zero); foreach (var p in all) bb.Encapsulate(p);
            int axis = bb.size.x >= bb.size.y && bb.size.x >= bb.size.z ? 0 : (bb.size.y >= bb.size.z ? 1 : 2);
            var sorted = all.Select(p => p[axis]).OrderBy(x => x).ToArray();
            float gap = 0; float cut = 0;
            // Finds the widest gap between consecutive sorted coordinates on the longest axis and
            // cuts at its midpoint.
            for (int i = 1; i < sorted.Length; i++) { float d = sorted[i] - sorted[i-1]; if (d > gap) { gap = d; cut = (sorted[i]+sorted[i-1])*0.5f; } }
            Func<IEnumerable<Vector3>, KeyValuePair<Vector3,float>> emit = ps => { var a=ps.ToArray(); var b=new Bounds(a[0],Vector3.zero); foreach(var p in a)b.Encapsulate(p); var s=b.size; return new KeyValuePair<Vector3,float>(b.center, Mathf.Max(0.005f, Mathf.Max(s.x,Mathf.Max(s.y,s.z)))); };
            // Coordinates 0, 0.1, 0.3, 0.7 and 1.0 have a widest gap of 0.4, which is more than
            // 0.18 of the extent, so the cut at 0.5 gives two pieces. Each piece's size is its
            // largest side, at least 0.005.
            if (gap > bb.size[axis] * 0.18f) {
                res.Add(emit(all.Where(p => p[axis] < cut)));
                res.Add(emit(all.Where(p => p[axis] >= cut)));
            } else res.Add(emit(all));
            return res;
        }

        // Clamp slot sizes to the head and drop slots that overlap a kept one.
        private void Tidy() {
            // Head scale reference: the largest side of the first collider under the head, at
            // least 0.12, or 0.3 without one.
            var case_ = 0.3f;
            var hc = head ? head.GetComponentInChildren<Collider>() : null;
            if (hc) case_ = Mathf.Max(0.12f, Mathf.Max(hc.bounds.size.x, Mathf.Max(hc.bounds.size.y, hc.bounds.size.z)));
            var kept = new List<Slot>();
            foreach (var s in slots) {
                if (!s.Anchor) continue;
                float out_ = s.Size * Mathf.Abs(s.Anchor.lossyScale.x);
                // Size is turned into world units by the anchor's x scale, then clamped to 8%–42%
                // of the reference; with 0.3 that range is 0.024 to 0.126.
                out_ = Mathf.Clamp(out_, case_*0.08f, case_*0.42f);
                s.Size = out_;
                var p = s.Anchor.TransformPoint(s.Local);
                // A slot is dropped when its point lies within 0.6 of the larger size of an
                // earlier kept slot, so list order decides which one survives.
                if (kept.Any(k => (k.Anchor.TransformPoint(k.Local) - p).magnitude < Mathf.Max(k.Size, s.Size)*0.6f)) continue;
                kept.Add(s);
            }
            slots.Clear(); slots.AddRange(kept);
        }

        private void Build() {
            // root is created once and reused across rebuilds; Dispose destroys it.
            if (!root) root = new GameObject("Marvel_Eyes_" + Self.Id).transform;
            Tidy();
            foreach (var s in slots) {
                var go = UnityEngine.Object.Instantiate(template, root); go.name = "Marvel_Eyes_" + s.Kind;
                // Only Added clones show while alive; Apply decides the rest on death.
                go.SetActive(s.Kind == Kind.Added);
                s.Eye = go; s.Googly = go.GetComponent(R.Type("GooglyEye"));
                // The copied eyes carry no colliders.
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            }
            Built++;
            // Places the new clones at once.
            Place();
        }

        private void Clear() {
            Restore();
            foreach (var s in slots) if (s.Eye) UnityEngine.Object.Destroy(s.Eye);
            slots.Clear();
        }

        /// <summary>
        /// Order matters: a rescan happens before the death check, so freshly built clones get the
        /// dead look applied the same frame.
        /// </summary>
        private void LateUpdate() {
            if (Self == null || !Self.Unit) { Dispose(); return; }
            var f = Form();
            bool dead = FinalDeath();
            // A change in lens visibility since the last scan forces a rescan, except while dead.
            if (Time.unscaledTime >= lensCheck) {
                lensCheck = Time.unscaledTime + 0.4f;
                if (AnyLens() != lastAnyLens && !dead) form = "";
            }
            // A slot is stale when its anchor is gone or its source renderer has become invisible.
            // Renderers in hidden are excluded, so this component's own hiding never triggers a
            // rescan.
            var stale = slots.Any(s => !s.Anchor || (s.Source && !hidden.Contains(s.Source) && (!s.Source.enabled || s.Source.forceRenderingOff || !s.Source.gameObject.activeInHierarchy)));
            // Rescans on a new form or stale slots only while alive, but also every 1.5 s while
            // there are no slots, even when dead.
            if ((f != form && !dead) || (stale && !dead) || (slots.Count == 0 && Time.unscaledTime >= rescan)) {
                form = f; rescan = Time.unscaledTime + 1.5f; Scan();
                // A rescan rebuilds the eyes alive, so a latched death pose is dropped too.
                if (dead) ShowingDead = false;
            }
            // Apply runs only on a change of state, so the counters count transitions, not frames.
            if (dead != ShowingDead) {
                if (dead) Crosses++; else Revived++;
                ShowingDead = dead; Apply();
            }
            // Reasserts dimming and hiding on every dead frame, so a renderer turned back on
            // elsewhere is forced off again.
            if (dead) KeepDark();
            Place();
        }

        // Dead when either the unit's data or the unit itself reports it.
        private bool FinalDeath() {
            // An inactive unit is reported alive.
            if (!Self.Unit.gameObject.activeInHierarchy) return false;
            // Dead when either flag is true.
            return R.Get<bool>(Self.Data, "Dead", false) || R.Get<bool>(Self.Unit, "dead", false);
        }

        private float lensCheck;
        private bool lastAnyLens;

        // The current form of the unit's wardrobe, if it has one.
        private string Form() {
            // Matches the component by type name and returns its Form value as text, or empty when
            // no such component exists or the value is null.
            foreach (Component w in GetComponents<Component>())
                if ((bool)w && w.GetType().Name == "WobblerWardrobe") { var f = R.Get(w, "Form"); return f == null ? "" : f.ToString(); }
            return "";
        }

        /// <summary>
        /// While dead, Lens and Tech clones are hidden, Tech sources are also dimmed, and Face and
        /// Added clones show their dead state. While alive, every clone leaves the dead state and
        /// only Added ones show, then all hidden and dimmed renderers are restored.
        /// </summary>
        private void Apply() {
            foreach (var s in slots) {
                if (!s.Eye) continue;
                bool cross = s.Kind == Kind.Lens || s.Kind == Kind.Tech;
                if (ShowingDead) {
                    // Tech lenses are darkened instead of crossed out.
                    if (s.Kind == Kind.Tech) Dim(s.Source);
                    if (cross) s.Eye.SetActive(false);
                    else {
                        s.Eye.SetActive(true);
                        SetDead(s.Googly, true);
                        // Only a face's own eye white and pupil are hidden behind the crosses.
                        if (s.Kind == Kind.Face) { Hide(s.Source); Hide(s.Pupil); }
                    }
                } else {
                    SetDead(s.Googly, false);
                    s.Eye.SetActive(s.Kind == Kind.Added);
                }
            }
            if (!ShowingDead) Restore();
        }

        /// <summary>
        /// Toggles the googly eye's open and dead child objects, turns blink and startle off, and
        /// sets its state to value 2 when dead or 0 when alive.
        /// </summary>
        private static void SetDead(Component g, bool dead) {
            if (!g) return;
            var o = R.Get(g, "open") as GameObject; var d = R.Get(g, "dead") as GameObject; var b = R.Get(g, "blink") as GameObject; var start = R.Get(g, "startle") as GameObject;
            if (o) o.SetActive(!dead); if (d) d.SetActive(dead); if (b) b.SetActive(false); if (start) start.SetActive(false);
            if (eyeState != null) R.Set(g, "currentEyeState", Enum.ToObject(eyeState, dead ? 2 : 0));
            // A dead eye leaves the shared eye list and rejoins it on revive.
            var singleton = R.Get(R.Type("GooglyEyes"), "instance");
            if (singleton != null) {
                if (dead) R.Call(singleton, "RemoveEye", g);
                else if (R.Get(singleton, "eyes") is System.Collections.IList l && !l.Contains(g)) l.Add(g);
            }
        }

        private void Hide(Renderer r) {
            // Only renderers this call turns off are recorded, so Restore never re-enables one
            // that was already off.
            if (r && !r.forceRenderingOff) { r.forceRenderingOff = true; hidden.Add(r); }
        }

        // Draw the visor hull dark without moving or deleting its meshes.
        private void Dim(Renderer r) {
            if (!r) return;
            // One property block is reused; reading the renderer's block first keeps its other
            // overrides.
            if (block == null) block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            block.SetColor("_EmissionColor", Color.black);
            block.SetColor("_Color", new Color(0.18f, 0.20f, 0.22f));
            r.SetPropertyBlock(block);
            dimmed.Add(r);
        }

        private void KeepDark() { foreach (var r in dimmed) if (r) Dim(r); foreach (var r in hidden) if (r && !r.forceRenderingOff) r.forceRenderingOff = true; }

        private void Restore() {
            foreach (var r in hidden) if (r) r.forceRenderingOff = false;
            hidden.Clear();
            // Clearing the block returns dimmed renderers to their material colours.
            foreach (var r in dimmed) if (r) r.SetPropertyBlock(null);
            dimmed.Clear();
        }

        private void Place() {
            if (!head) head = Head();
            // Falls back to the unit's position when there is no head.
            var hp = head ? head.position : Self.Position;
            // Only live eyes look for a target.
            Vector3 want = Vector3.zero; bool has = false;
            if (!ShowingDead) { var tgt = Target(); if (tgt != null) { want = tgt.Chest; has = true; } }
            foreach (var s in slots) {
                if (!s.Eye || !s.Anchor) continue;
                // Follow the face without parenting to it.
                Vector3 p = s.Anchor.TransformPoint(s.Local);
                // Added slots face their stored forward; other kinds face out from the head
                // through the slot point, and fall back to head forward when that direction is
                // degenerate.
                Vector3 from = s.Kind == Kind.Added && s.Forward.sqrMagnitude > 0.01f
                    ? s.Anchor.TransformDirection(s.Forward).normalized : (p - hp).normalized;
                if (from.sqrMagnitude < 0.01f) from = head ? head.forward : Vector3.forward;
                // Keep the eye upright relative to the head.
                Vector3 up = Vector3.ProjectOnPlane(head ? head.up : Vector3.up, from);
                if (up.sqrMagnitude < 0.001f) up = Vector3.ProjectOnPlane(Vector3.up, from);
                // Turns the clone so its template outward and up axes land on from and up.
                var q = Quaternion.LookRotation(from, up) * Quaternion.Inverse(Quaternion.LookRotation(templateOut, templateUp));
                float want_ = s.Size * (s.Kind == Kind.Added ? 1f : 1.05f);
                // A Face slot of size 0.05 wants 0.0525, which with templateSize 0.1 gives scale
                // 0.525. The clone is pushed out along from by 15% of that for Added or 35%
                // otherwise.
                float gs = want_ / Mathf.Max(0.001f, templateSize);
                s.Eye.transform.SetPositionAndRotation(p + from * want_ * (s.Kind == Kind.Added ? 0.15f : 0.35f), q);
                s.Eye.transform.localScale = Vector3.one * gs;
                // Without a target, the gaze is left as it is.
                if (!has) continue;
                Vector3 rel = Vector3.ProjectOnPlane((want - p).normalized, from);
                // Point the googly eye's target toward the opponent.
                if (s.Kind == Kind.Added && s.Googly) {
                    // The target direction, flattened onto the eye's face plane, is converted to
                    // eye space, scaled by 0.25, capped at 0.3 and nudged 0.05 along the
                    // template's outward axis.
                    Vector3 lt = s.Eye.transform.InverseTransformDirection(rel) * 0.25f;
                    R.Set(s.Googly, "eyeTarget", Vector3.ClampMagnitude(lt, 0.3f) + templateOut*0.05f);
                }
                if (s.Kind == Kind.Face && s.Pupil && s.Pupil.transform.parent) {
                    // The pupil moves from its rest position toward the target by up to 18% of the
                    // slot size, measured in the pupil parent's local space.
                    var pp = s.Pupil.transform.parent; Vector3 base_ = pp.InverseTransformVector(rel * s.Size * 0.18f);
                    s.Pupil.transform.localPosition = s.PupilRest + Vector3.ClampMagnitude(base_, pp.InverseTransformVector(Vector3.one*s.Size*0.18f).magnitude);
                }
            }
        }

        private GUnit Target() {
            // Nearest living unit of another team within 40 units; 1600 is that limit squared.
            GUnit best = null; float dist = 1600f;
            foreach (var o in GoblinWorld.Units) {
                if (o.Unit == Self.Unit || o.Team == Self.Team || !o.Alive) continue;
                float s = (o.Position - Self.Position).sqrMagnitude;
                if (s < dist) { dist = s; best = o; }
            }
            return best;
        }

        /// <summary>
        /// Clears cached state and rescans; with ShowingDead reset, the next LateUpdate reapplies
        /// the dead look if the unit is still dead.
        /// </summary>
        internal void Refresh() { form = ""; ShowingDead = false; head = null; Scan(); }
        internal int Slots { get { return slots.Count; } }
        internal string Describe() {
            return "form=" + form + " slots=" + string.Join(",", slots.Select(s => s.Kind.ToString()).ToArray()) + " dead=" + ShowingDead;
        }

        /// <summary>
        /// Restores renderers, destroys the clones and root, and unregisters; it runs from
        /// OnDestroy and when the unit is gone.
        /// </summary>
        private void Dispose() {
            Clear();
            if (root) UnityEngine.Object.Destroy(root.gameObject);
            root = null; All.Remove(this);
        }
        private void Awake() { All.Add(this); }
        private void OnDestroy() { Dispose(); }

        /// <summary>
        /// One eye position: Anchor plus Local give its point, Size its world size after Tidy,
        /// Source and Pupil the renderers it covers, Eye and Googly its clone, and Forward the
        /// outward direction used for Added slots.
        /// </summary>
        private sealed class Slot {
            internal Kind Kind;
            internal Transform Anchor;
            internal Vector3 Local;
            internal float Size;
            internal Renderer Source, Pupil;
            internal Vector3 PupilRest;
            internal GameObject Eye;
            internal Component Googly;
            internal Vector3 Forward;
        }
    }
}
