/*
 * Turns hits on a hero unit into triangle-level wounds on its wardrobe skin meshes, then heals or
 * reforms them over time. Collision relays on the unit's non-kinematic bodies record recent
 * contact points in a ring buffer. Damaged turns each hit into a pending wound, placed from those
 * contacts or from the attacker. Each frame, LateUpdate applies pending wounds, runs a staging
 * pass every 0.12 s, rebuilds dirty submeshes, refreshes the inward flesh mesh and poses bone
 * props. Build must run first; layers are built lazily once the wardrobe reports built surface
 * samples, and per-state counters shared by all layers change only through Set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype {
    // A connected wound on the native visible skin. The layer belongs to the
    // attacked wardrobe piece, so no renderer count, wardrobe table or
    // interface index is used for dispatch.
    [DefaultExecutionOrder(910)]
    public sealed class WolverineBody : MonoBehaviour {
        /// <summary>
        /// The unit this body wounds; its Torso, Position, Scale, Alive, Data and Id feed locating,
        /// staging and seeding.
        /// </summary>
        internal UnitRef Self;
        private WobblerWardrobe art;
        private HeroProps props;
        /// <summary>
        /// built is set once at least one layer exists; disposed stops contact recording, damage
        /// and updates after OnDestroy.
        /// </summary>
        private bool built, disposed;
        /// <summary>
        /// Sends staging to SymbioteStage, skips bones, fragments and the interior mesh, and
        /// changes material colours.
        /// </summary>
        internal bool Symbiote;
        /// <summary>
        /// Until this time SymbioteStage tears suit instead of covering host tissue.
        /// </summary>
        internal float DisruptedUntil;
        /// <summary>
        /// Counts symbiote triangles that went from Regrowing back to Suit.
        /// </summary>
        internal int Restored;
        /// <summary>
        /// nextStage limits Stage to once per 0.12 s; nextTry limits TryBuild to once per 0.25 s.
        /// </summary>
        private float nextStage, nextTry;
        /// <summary>
        /// Both start far in the past, so the restoration test in Stage is false until a real rise
        /// and a real hit time exist.
        /// </summary>
        private float lastRise = -100f, lastHit = -100f;

        /// <summary>
        /// Last known health in 0..1; Stage compares the current value against it to detect a rise.
        /// </summary>
        internal float HealthFraction = 1f;
        internal float MuscleSeconds = 1.1f;
        /// <summary>
        /// Zone of the first triangle changed by the latest wound that changed any triangle.
        /// </summary>
        internal string LastZone = "";

        private readonly List<Layer> layers = new List<Layer>();
        private readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Indexed by role 0..14: bone prop, whether that role has any exposed triangle (refreshed
        /// in Rebuild), and the exposed count kept by Set.
        /// </summary>
        private readonly GameObject[] bones = new GameObject[15];
        private readonly bool[] boneVisible = new bool[15];
        private readonly int[] exposedPerRole = new int[15];
        /// <summary>
        /// Ring buffer of 64 contacts; the slot is contactCount modulo the length, so the 65th
        /// contact overwrites slot 0.
        /// </summary>
        private readonly Vector3[] contactPoint = new Vector3[64];
        private readonly float[] contactTime = new float[64];
        private readonly Rigidbody[] contactBody = new Rigidbody[64];
        private int contactCount;
        private readonly List<SpiderCollisionRelay> relays = new List<SpiderCollisionRelay>();
        /// <summary>
        /// Scratch lists reused for vertex and normal reads in TryBuild and Interior.
        /// </summary>
        private readonly List<Vector3> vbuf = new List<Vector3>();
        private readonly List<Vector3> nbuf = new List<Vector3>();
        /// <summary>
        /// skin draws Torn and Healed triangles (submesh 15), muscle draws Regrowing ones (16),
        /// flesh draws the interior mesh.
        /// </summary>
        private Material skin, muscle, flesh;
        /// <summary>
        /// Bone prop names for roles 0..14. Index i is also the socket and fit index in
        /// PlaceSkeleton, and repeated names spawn the same part for several roles.
        /// </summary>
        private static readonly string[] BoneParts = {
            "Bone_Pelvis", "Bone_Ribs", "Bone_Skull",
            "Bone_Humerus", "Bone_Forearm", "Bone_Hand",
            "Bone_Humerus", "Bone_Forearm", "Bone_Hand",
            "Bone_Femur", "Bone_Shin", "Bone_Foot",
            "Bone_Femur", "Bone_Shin", "Bone_Foot"
        };

        /// <summary>
        /// One per wardrobe surface sample. Holds per-triangle state, last change time, role, front
        /// flag and neighbours, plus the submesh index lists and the originals needed to restore
        /// the mesh.
        /// </summary>
        private sealed class Layer {
            internal NativeWardrobeSurface.Sample Sample;
            internal Renderer View;
            internal Mesh Mesh;
            internal TissueState[] State;
            internal float[] Changed;
            internal int[] Role;
            internal bool[] Front;
            /// <summary>
            /// Shares the sample's triangle index array; triangle t uses entries t*3 to t*3+2.
            /// </summary>
            internal int[] Tri;
            internal int[][] Neighbors;
            internal List<int>[] Lists;
            internal bool Dirty;
            internal GameObject InteriorObject;
            internal Mesh Interior;
            internal int Count;
            internal Material[] OriginalMaterials;
            internal int[][] OriginalTriangles;
        }

        /// <summary>
        /// A hit queued by Damaged or Seed until the next LateUpdate applies it with Wound.
        /// </summary>
        private struct Pending {
            internal Vector3 Point;
            internal Vector3 Normal;
            internal float Damage;
            /// <summary>
            /// False when Locate fell back to the torso centre; such wounds can tear but never
            /// expose.
            /// </summary>
            internal bool Located;
        }

        /// <summary>
        /// Running triangle counts per state across all layers. Suit has no counter, and Total is
        /// the sum of all layer triangle counts.
        /// </summary>
        internal int Total, Exposed, Torn, Regrowing, Healed, WoundsCreated, TrianglesRegrown;

        /// <summary>
        /// Sets up materials, bone props and collision relays; layers come later in TryBuild. props
        /// is loaded only for a non-symbiote unit, which is also the only case that spawns bones.
        /// </summary>
        internal void Build(UnitRef u, bool symbiote = false) {
            Self = u; art = u.Art; Symbiote = symbiote;
            props = symbiote ? null : HeroProps.Get("WolverineProps.bin");
            Shader sh = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            skin = new Material(sh) {
                name = symbiote ? "Symbiote_TornHost" : "Wolverine_HealedSkin",
                color = symbiote ? (Color)new Color32(176, 128, 104, 255) : (Color)new Color32(214, 170, 132, 255)
            };
            skin.SetFloat("_Glossiness", 0.12f);
            muscle = new Material(sh) {
                name = symbiote ? "Symbiote_Reforming" : "Wolverine_RegrowingMuscle",
                color = symbiote ? (Color)new Color32(28, 30, 46, 255) : (Color)new Color32(156, 28, 36, 255)
            };
            muscle.SetFloat("_Glossiness", symbiote ? 0.95f : 0.62f);
            muscle.EnableKeyword("_EMISSION");
            muscle.SetColor("_EmissionColor", symbiote ? new Color(0.05f, 0.06f, 0.16f) : new Color(0.20f, 0.02f, 0.03f));
            flesh = new Material(sh) {
                name = "Wolverine_InteriorFlesh",
                color = (Color)new Color32(150, 28, 34, 255)
            };
            flesh.SetFloat("_Glossiness", 0.55f);
            flesh.EnableKeyword("_EMISSION");
            flesh.SetColor("_EmissionColor", new Color(0.16f, 0.02f, 0.03f));
            // Bones start inactive; PlaceSkeleton shows one only while its role has exposed
            // triangles.
            if (!symbiote) {
                for (int i = 0; i < 15; i++) {
                    GameObject bone = props.Part(BoneParts[i], null, 1f, null);
                    bone.name = "Marvel_Wolverine_Adamantium_" + i;
                    bone.SetActive(false);
                    bones[i] = bone;
                }
            }

            // Each relay forwards collisions together with its own body; the copied local keeps
            // each lambda bound to that body.
            foreach (Rigidbody body in u.Bodies) if (body && !body.isKinematic) {
                SpiderCollisionRelay relay = body.gameObject.AddComponent<SpiderCollisionRelay>();
                Rigidbody captured = body;
                relay.Hit = c => Contact(captured, c);
                relays.Add(relay);
            }
        }

        /// <summary>
        /// Records the first contact point of a collision. It skips collisions with the unit itself
        /// and colliders that have neither a rigidbody nor a unit in World.
        /// </summary>
        private void Contact(Rigidbody body, Collision c) {
            if (disposed || c.contactCount == 0) return;
            if (World.Get(c.collider) == Self) return;
            if (!c.rigidbody && World.Get(c.collider) == null) return;
            int at = contactCount++ % contactPoint.Length;
            contactPoint[at] = c.GetContact(0).point;
            contactTime[at] = Time.time;
            contactBody[at] = body;
        }

        /// <summary>
        /// Queues the wound instead of applying it, so mesh changes happen in LateUpdate;
        /// non-positive damage is ignored. The normal points from the torso (or unit position) to
        /// the hit point, and falls back to up when the two are within 0.01 units.
        /// </summary>
        internal void Damaged(MarvelHit hit, float hp01) {
            if (disposed || hit.Damage <= 0f) return;
            HealthFraction = hp01;
            lastHit = Time.time;
            Vector3 p;
            bool located = Locate(hit, out p);
            Vector3 c = Self.Torso ? Self.Torso.position : Self.Position;
            Vector3 d = p - c;
            pending.Add(new Pending {
                Point = p,
                Normal = d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.up,
                Damage = hit.Damage, Located = located
            });
            // At most 24 wounds wait at once; the oldest is dropped first.
            if (pending.Count > 24) pending.RemoveAt(0);
        }

        /// <summary>
        /// First choice is the youngest contact under 0.16 s old. Otherwise it aims at the
        /// attacker's torso, or at a point 3 units back along the hit direction, and takes the
        /// closest point on any of the unit's colliders. With neither aim it returns the centre and
        /// false; it also returns false when no collider was found.
        /// </summary>
        private bool Locate(MarvelHit hit, out Vector3 point) {
            float best = 0.16f; point = Vector3.zero; bool found = false;
            for (int i = 0; i < Mathf.Min(contactCount, contactPoint.Length); i++) {
                float age = Time.time - contactTime[i];
                if (age >= best) continue;
                best = age; point = contactPoint[i]; found = true;
            }
            if (found) return true;

            Vector3 toward;
            Vector3 center = Self.Torso ? Self.Torso.position : Self.Position;
            if (hit.Attacker != null && hit.Attacker.Unit)
                toward = hit.Attacker.Torso ? hit.Attacker.Torso.position : hit.Attacker.Position;
            else if (hit.Direction.sqrMagnitude > 0.01f)
                toward = center - hit.Direction.normalized * 3f;
            else { point = center; return false; }

            float bestD = float.MaxValue;
            foreach (Collider c in HulkCombat.Colliders(Self)) {
                Vector3 p = c.ClosestPoint(toward);
                float d = (p - toward).sqrMagnitude;
                if (d >= bestD) continue;
                bestD = d; point = p;
            }
            return bestD < float.MaxValue;
        }

        /// <summary>
        /// Builds one Layer per new surface sample. An incomplete sample or a missing renderer ends
        /// this attempt; layers already added are kept and skipped on the next try 0.25 s later.
        /// </summary>
        private void TryBuild() {
            if (Time.time < nextTry) return;
            nextTry = Time.time + 0.25f;
            if (art == null || !art.Built) return;
            foreach (NativeWardrobeSurface.Sample sample in art.SurfaceSamples) {
                if (layers.Exists(x => x.Sample == sample)) continue;
                if (sample.View == null || sample.Triangles == null || sample.BaseWorld == null) return;
                Renderer renderer = art.SurfaceRenderer(sample);
                if (!renderer) return;

                Layer l = new Layer { Sample = sample, View = renderer, Mesh = sample.View };
                int tris = sample.Triangles.Length / 3; l.Count = tris;
                l.State = new TissueState[tris]; l.Changed = new float[tris];
                l.Role = new int[tris]; l.Front = new bool[tris];
                Vector3 forward = Self.Forward.sqrMagnitude > 0.01f ? Self.Forward : Vector3.forward;
                Vector3 center = Self.Torso ? Self.Torso.position : Self.Position;
                l.Tri = sample.Triangles;
                var vertexToTris = new Dictionary<int, List<int>>();
                for (int t = 0; t < tris; t++) {
                    int a = sample.Triangles[t * 3], b = sample.Triangles[t * 3 + 1],
                        c = sample.Triangles[t * 3 + 2];
                    // A triangle takes the role shared by at least two corners, and corner a's
                    // role when all three differ; for corner roles (2,5,5) the second test picks
                    // 5.
                    int role = sample.Roles[a] == sample.Roles[b] || sample.Roles[a] == sample.Roles[c]
                        ? sample.Roles[a] : sample.Roles[b] == sample.Roles[c] ? sample.Roles[b] : sample.Roles[a];
                    l.Role[t] = role;
                    Vector3 m = (sample.BaseWorld[a] + sample.BaseWorld[b] + sample.BaseWorld[c]) / 3f;
                    // Front means the triangle centre lies on the facing side of the torso in the
                    // base pose.
                    l.Front[t] = Vector3.Dot(m - center, forward) >= 0f;
                    foreach (int at in new[] { a, b, c }) {
                        if (!vertexToTris.TryGetValue(at, out List<int> touching)) vertexToTris[at] = touching = new List<int>();
                        touching.Add(t);
                    }
                }
                // Adjacency is deliberately by vertex *position*, not by
                // vertex index or submesh. A visible seam may be split into
                // duplicate vertices; a quantized x/y/z lookup makes both
                // sides neighbours of the same piece.
                var byPosition = new Dictionary<Vector3, List<int>>();
                Vector3[] basePos = sample.BaseWorld;
                foreach (var vt in vertexToTris) {
                    Vector3 pos = Quantize(basePos[vt.Key]);
                    if (!byPosition.TryGetValue(pos, out List<int> shared)) byPosition[pos] = shared = new List<int>();
                    shared.AddRange(vt.Value);
                }
                // The neighbours of t are all other triangles that share any quantized corner
                // position, so triangles touching at an edge or only at a corner both count.
                l.Neighbors = new int[tris][];
                var rim = new HashSet<int>();
                for (int t = 0; t < tris; t++) {
                    rim.Clear();
                    for (int c = 0; c < 3; c++)
                        foreach (int other in byPosition[Quantize(basePos[sample.Triangles[t * 3 + c]])])
                            if (other != t) rim.Add(other);
                    l.Neighbors[t] = new int[rim.Count]; rim.CopyTo(l.Neighbors[t]);
                }

                // Submeshes 0..14 hold intact suit by role, 15 holds skin and 16 holds muscle.
                // Exposed triangles are left out of all of them, which opens the hole.
                l.Lists = new List<int>[17];
                for (int i = 0; i < 17; i++) l.Lists[i] = new List<int>();
                // The original submesh triangles are saved before subMeshCount changes, so
                // OnDestroy can put them back.
                l.OriginalTriangles = new int[l.Mesh.subMeshCount][];
                for (int i = 0; i < l.OriginalTriangles.Length; i++) l.OriginalTriangles[i] = l.Mesh.GetTriangles(i);
                l.Mesh.subMeshCount = 17;
                Material[] mats = new Material[17];
                Material[] current = renderer.sharedMaterials;
                l.OriginalMaterials = current;
                // With fewer than 15 materials, the last one fills the rest; with 3, slots 3 to 14
                // repeat material 2.
                for (int i = 0; i < 15; i++)
                    mats[i] = i < current.Length ? current[i] : current[current.Length - 1];
                mats[15] = skin; mats[16] = muscle;
                renderer.sharedMaterials = mats;

                GameObject interior = new GameObject("Marvel_Wolverine_InteriorFlesh");
                interior.layer = renderer.gameObject.layer;
                interior.transform.SetParent(renderer.transform, false);
                l.Interior = new Mesh { name = "Marvel_Wolverine_Interior" };
                l.Interior.MarkDynamic();
                // The interior is a second, inward-facing mesh over the same
                // points, so an open wound shows flesh instead of empty space.
                l.Mesh.GetVertices(vbuf);
                l.Interior.SetVertices(vbuf);
                // Swapping the second and third index of each triangle flips its winding, so the
                // interior faces inward.
                int[] reversed = new int[sample.Triangles.Length];
                for (int t = 0; t < tris; t++) { reversed[t * 3] = sample.Triangles[t*3]; reversed[t*3+1] = sample.Triangles[t*3+2]; reversed[t*3+2] = sample.Triangles[t*3+1]; }
                l.Interior.triangles = reversed;
                interior.AddComponent<MeshFilter>().sharedMesh = l.Interior;
                MeshRenderer ir = interior.AddComponent<MeshRenderer>();
                ir.sharedMaterial = flesh; ir.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                l.InteriorObject = interior; l.Dirty = true;
                layers.Add(l); Total += tris;
            }
            // built stays false until at least one layer exists, so LateUpdate keeps retrying.
            if (layers.Count == 0) return;
            built = true;
            Launcher.LogInfo("WOLVERINE_LAYERS unit=" + Self.Id + ", surface triangles=" +
                Total + ", samples=" + layers.Count + ", skeleton parts=" + bones.Length +
                "; native rig untouched");
        }

        /// <summary>
        /// Snaps each coordinate to a 1/2000 grid so split seam vertices share a key; 0.12345
        /// becomes round(246.9)/2000 = 0.1235. Points on either side of a grid boundary can still
        /// get different keys.
        /// </summary>
        private static Vector3 Quantize(Vector3 v) {
            return new Vector3(Mathf.Round(v.x * 2000f) / 2000f, Mathf.Round(v.y * 2000f) / 2000f, Mathf.Round(v.z * 2000f) / 2000f);
        }

        /// <summary>
        /// Reads the sample's current World positions, not the base pose used for roles and
        /// neighbours, so wound distances follow the animated skin.
        /// </summary>
        private Vector3 Centroid(Layer l, int t) {
            Vector3[] v = l.Sample.World; int a = l.Tri[t * 3], b = l.Tri[t * 3 + 1], c = l.Tri[t * 3 + 2];
            return (v[a] + v[b] + v[c]) / 3f;
        }

        /// <summary>
        /// Order matters: queued wounds first, then the limited stage pass, then submesh rebuilds
        /// for dirty layers, then the interior copy of the final vertices, then bone placement from
        /// the boneVisible values set by Rebuild.
        /// </summary>
        private void LateUpdate() {
            if (disposed || Self == null || !Self.Unit) return;
            if (!built) { TryBuild(); if (!built) return; }
            float now = Time.time;
            for (int i = 0; i < pending.Count; i++) Wound(pending[i]);
            // Clearing happens before Stage, so wounds that Seed queues during Stage wait for the
            // next frame.
            pending.Clear();
            if (now >= nextStage) { nextStage = now + 0.12f; Stage(now); }
            foreach (Layer l in layers) {
                if (l.Dirty) Rebuild(l);
                Interior(l);
            }
            PlaceSkeleton();
        }

        /// <summary>
        /// Changes each triangle whose current centre lies within the damage radius; the inner 55%
        /// of the radius counts as the core for WolverineRules.Wound. Opening is allowed only for a
        /// located, non-symbiote hit while Exposed is under the health-based cap.
        /// </summary>
        private void Wound(Pending p) {
            float scale = Self.Scale;
            float radius = WolverineRules.WoundRadius(p.Damage, scale);
            bool canOpen = !Symbiote && Exposed < WolverineRules.MaxExposure(HealthFraction) * Total;
            int opened = 0; string zone = null;
            foreach (Layer l in layers) for (int t = 0; t < l.Count; t++) {
                float d = (Centroid(l, t) - p.Point).magnitude;
                if (d > radius) continue;
                TissueState old = l.State[t];
                TissueState next = WolverineRules.Wound(old, d < radius * 0.55f, canOpen && p.Located);
                // A new hit tears a symbiote triangle that is still reforming.
                if (Symbiote && old == TissueState.Regrowing) next = TissueState.Torn;
                if (next == old) continue;
                Set(l, t, next); opened++;
                if (zone == null) zone = WolverineRules.Zone(l.Role[t], l.Front[t]).ToString();
            }
            if (opened > 0) {
                WoundsCreated++; LastZone = zone ?? LastZone;
                // Fragments are spawned only for non-symbiotes. The count is damage/22 rounded and
                // clamped to 3..10: 110 damage gives 5, 30 gives 3, 500 gives 10.
                Color[] colors = Symbiote ? new Color[] {
                        new Color32(12,12,17,255), new Color32(30,30,44,255),
                        new Color32(176,128,104,255)
                    } : new Color[] {
                        new Color32(244,201,38,255), new Color32(28,62,156,255),
                        new Color32(214,170,132,255), new Color32(156,28,36,255)
                    };
                if (!Symbiote) MarvelVfx.Fragments(p.Point, p.Normal, colors,
                    Mathf.Clamp(Mathf.RoundToInt(p.Damage / 22f), 3, 10), 0.070f * scale);
            }
        }

        /// <summary>
        /// The only path that changes a state. It moves the counters from the old state to the new
        /// one and counts Exposed to Regrowing as a regrown triangle. It also stamps the change
        /// time that healing delays use and marks the layer dirty; setting the same state does
        /// nothing.
        /// </summary>
        private void Set(Layer l, int t, TissueState s) {
            TissueState old = l.State[t]; if (old == s) return;
            if (old == TissueState.Exposed) { Exposed--; exposedPerRole[l.Role[t]]--; }
            else if (old == TissueState.Torn) Torn--;
            else if (old == TissueState.Regrowing) Regrowing--;
            else if (old == TissueState.Healed) Healed--;
            if (s == TissueState.Exposed) { Exposed++; exposedPerRole[l.Role[t]]++; }
            else if (s == TissueState.Torn) Torn++;
            else if (s == TissueState.Regrowing) Regrowing++;
            else if (s == TissueState.Healed) Healed++;
            if (old == TissueState.Exposed && s == TissueState.Regrowing) TrianglesRegrown++;
            l.State[t] = s; l.Changed[t] = Time.time; l.Dirty = true;
        }

        private void Stage(float now) {
            if (Symbiote) { SymbioteStage(now); return; }
            // While the unit is dead, the last stored fraction is kept.
            float hpNow = WolverineRules.Clamp01(Self.Alive ? CurrentFraction() : HealthFraction);
            bool rising = hpNow > HealthFraction + 0.0005f;
            HealthFraction = hpNow;
            if (rising) lastRise = now;

            // A health rise without a recent hit is a restoration: keep the
            // wounds at their minimum instead of closing them further.
            bool restoringGore = now - lastRise < 0.6f && now - lastHit > 1f;
            // Targets scale with Total; if MaxExposure returned 0.2 for 10000 triangles, closeTo
            // would be 2000.
            int closeTo = Mathf.FloorToInt(WolverineRules.MaxExposure(hpNow) * Total);
            int mustShow = Mathf.FloorToInt(WolverineRules.MinExposure(hpNow) * Total);
            if (restoringGore) closeTo = mustShow;

            foreach (Layer l in layers) for (int t = 0; t < l.Count; t++) {
                // Each triangle first ages through WolverineRules.Heal, using the time since its
                // last change.
                TissueState next = WolverineRules.Heal(l.State[t], now - l.Changed[t], MuscleSeconds);
                if (next != l.State[t]) Set(l, t, next);
            }

            // Closes at least 2 triangles per pass, or 18% of the excess rounded up: Exposed 100
            // over closeTo 50 gives ceil(9) = 9. Only rim triangles regrow, so holes close from
            // the edge inward, in layer order.
            if (Exposed > closeTo && Self.Alive) {
                int grow = Mathf.Max(2, Mathf.CeilToInt((Exposed - closeTo) * 0.18f));
                foreach (Layer l in layers) for (int t = 0; t < l.Count && grow > 0; t++)
                    if (l.State[t] == TissueState.Exposed && Rim(l, t)) { Set(l, t, TissueState.Regrowing); grow--; }
            } else if (Exposed < mustShow && Self.Alive && !restoringGore) {
                // Opens up to the shortfall, but at most max(3, Total/80) per pass; Total 8000
                // gives 100. Exposure spreads only beside exposed triangles, including ones opened
                // earlier in the same scan; if none could spread, Seed queues a fresh wound.
                int shown = Mathf.Min(mustShow - Exposed, Mathf.Max(3, Total / 80));
                bool grew = false;
                foreach (Layer l in layers) for (int t = 0; t < l.Count && shown > 0; t++)
                    if (l.State[t] != TissueState.Exposed && Touches(l, t, TissueState.Exposed)) {
                        Set(l, t, TissueState.Exposed); shown--; grew = true;
                    }
                if (!grew && shown > 0) Seed();
            }

            // Keep a minimum of damaged tissue, spreading from existing tears
            // or healed skin into the intact suit.
            int minTorn = Mathf.FloorToInt(WolverineRules.MinTorn(hpNow) * Total) - (Torn + Healed + Exposed + Regrowing);
            // Suit triangles beside torn or healed ones turn torn until the shortfall is met; with
            // no such neighbours nothing spreads.
            if (minTorn > 0) foreach (Layer l in layers) for (int t = 0; t < l.Count && minTorn > 0; t++)
                if (l.State[t] == TissueState.Suit && (Touches(l, t, TissueState.Torn) || Touches(l, t, TissueState.Healed))) {
                    Set(l, t, TissueState.Torn); minTorn--;
                }
        }

        /// <summary>
        /// Regrowing triangles return to suit after 0.75 s. Visible host (torn plus healed) is
        /// covered back toward floor((1-hp)*0.3*Total); hp 0.5 and Total 10000 give 1500. While
        /// disrupted, suit next to tears is torn instead.
        /// </summary>
        private void SymbioteStage(float now) {
            float hpNow = WolverineRules.Clamp01(Self.Alive ? CurrentFraction() : HealthFraction);
            HealthFraction = hpNow;
            bool disrupted = now < DisruptedUntil;
            foreach (Layer l in layers) for (int t = 0; t < l.Count; t++)
                if (l.State[t] == TissueState.Regrowing && now - l.Changed[t] >= 0.75f) {
                    Set(l, t, TissueState.Suit); Restored++;
                }
            int exposure = Mathf.FloorToInt((1f - hpNow) * 0.30f * Total);
            int visibleHost = Torn + Healed;
            if (visibleHost > exposure && !disrupted && Self.Alive) {
                // Covers at least 2 triangles, or 20% of the excess rounded up, and only host
                // triangles bordering suit or regrowing tissue, so cover creeps in from intact
                // areas.
                int cover = Mathf.Max(2, Mathf.CeilToInt((visibleHost - exposure) * 0.2f));
                foreach (Layer l in layers) for (int t = 0; t < l.Count && cover > 0; t++)
                    if ((l.State[t] == TissueState.Torn || l.State[t] == TissueState.Healed) &&
                        (Touches(l, t, TissueState.Suit) || Touches(l, t, TissueState.Regrowing))) {
                        Set(l, t, TissueState.Regrowing); cover--;
                    }
                return;
            }
            if (disrupted && Self.Alive) {
                // Tears at least 2 triangles or Total/220 per pass, so Total 11000 gives 50. If no
                // tear exists, Seed starts one.
                int wound = Mathf.Max(2, Total / 220);
                foreach (Layer l in layers) for (int t = 0; t < l.Count && wound > 0; t++)
                    if (l.State[t] == TissueState.Suit && Touches(l, t, TissueState.Torn)) {
                        Set(l, t, TissueState.Torn); wound--;
                    }
                if (Torn == 0) Seed();
            }
        }

        /// <summary>
        /// Divides health by maxHealth from Self.Data, with defaults of 2300 and the max; the
        /// divisor is at least 1, and callers clamp the result.
        /// </summary>
        private float CurrentFraction() {
            float max = R.Get<float>(Self.Data, "maxHealth", 2300f);
            return R.Get<float>(Self.Data, "health", max) / Mathf.Max(1f, max);
        }

        /// <summary>
        /// True when any neighbour is not exposed; a triangle with no neighbours is never on the
        /// rim.
        /// </summary>
        private bool Rim(Layer l, int t) {
            foreach (int o in l.Neighbors[t]) if (l.State[o] != TissueState.Exposed) return true;
            return false;
        }
        private bool Touches(Layer l, int t, TissueState s) {
            foreach (int o in l.Neighbors[t]) if (l.State[o] == s) return true;
            return false;
        }
        /// <summary>
        /// Queues a located 300-damage wound at the first non-exposed triangle of the first layer.
        /// Triangles are visited from an Id-derived start in steps of 7919 modulo Count; masking
        /// the sign bit keeps the start non-negative. With Count 1000 and start 5, it tries 5, 924,
        /// 843 and so on, and queues nothing if all are exposed.
        /// </summary>
        private void Seed() {
            Layer l = layers[0];
            int start = (Self.Id & 0x7fffffff) % Mathf.Max(1, l.Count);
            for (int i = 0; i < l.Count; i++) {
                int t = (start + i * 7919) % l.Count;
                if (l.State[t] == TissueState.Exposed) continue;
                Vector3 p = Centroid(l, t);
                Vector3 c = Self.Torso ? Self.Torso.position : Self.Position;
                pending.Add(new Pending { Point = p, Normal = (p - c).normalized, Damage = 300f, Located = true });
                return;
            }
        }

        /// <summary>
        /// Regroups the triangles into the 17 index lists by state and writes them without
        /// recalculating bounds. It also refreshes boneVisible from the per-role exposed counts,
        /// which cover all layers.
        /// </summary>
        private void Rebuild(Layer l) {
            l.Dirty = false;
            for (int i = 0; i < 17; i++) l.Lists[i].Clear();
            for (int t = 0; t < l.Count; t++) {
                TissueState s = l.State[t];
                if (s == TissueState.Exposed) continue;
                int role = s == TissueState.Regrowing ? 16 : s == TissueState.Suit ? l.Role[t] : 15;
                var list = l.Lists[role]; list.Add(l.Tri[t*3]); list.Add(l.Tri[t*3+1]); list.Add(l.Tri[t*3+2]);
            }
            for (int i = 0; i < 17; i++) l.Mesh.SetTriangles(l.Lists[i], i, false);
            for (int i = 0; i < 15; i++) boneVisible[i] = exposedPerRole[i] > 0;
        }

        /// <summary>
        /// Keeps the inward mesh on the skin's current vertices with flipped normals each frame. It
        /// is hidden for symbiotes and while no triangle in any layer is exposed or regrowing.
        /// </summary>
        private void Interior(Layer l) {
            if (Symbiote || (Exposed == 0 && Regrowing == 0)) { if (l.InteriorObject.activeSelf) l.InteriorObject.SetActive(false); return; }
            if (!l.InteriorObject.activeSelf) l.InteriorObject.SetActive(true);
            l.Mesh.GetVertices(vbuf); l.Mesh.GetNormals(nbuf);
            for (int i = 0; i < nbuf.Count; i++) nbuf[i] = -nbuf[i];
            l.Interior.SetVertices(vbuf); l.Interior.SetNormals(nbuf); l.Interior.RecalculateBounds();
        }

        /// <summary>
        /// Bone i follows wardrobe socket i, scaled by Fit(i) times 92% of the unit scale; a
        /// missing socket hides it. Symbiote units have no bones, so every slot is skipped.
        /// </summary>
        private void PlaceSkeleton() {
            for (int i = 0; i < 15; i++) {
                GameObject bone = bones[i]; if (!bone) continue;
                bool show = boneVisible[i] && art != null;
                if (bone.activeSelf != show) bone.SetActive(show);
                if (!show) continue;
                Transform socket = art.Socket(i); if (!socket) { bone.SetActive(false); continue; }
                bone.transform.SetPositionAndRotation(socket.position, socket.rotation);
                Vector3 fit = art.Fit(i); float s = Self.Scale * 0.92f;
                bone.transform.localScale = new Vector3(fit.x*s, fit.y*s, fit.z*s);
            }
        }

        /// <summary>
        /// Counts exposed triangles whose role and front flag map to the given zone.
        /// </summary>
        internal int ExposedInZone(WolverineZone zone) {
            int n = 0;
            foreach (Layer l in layers) for (int t = 0; t < l.Count; t++)
                if (l.State[t] == TissueState.Exposed && WolverineRules.Zone(l.Role[t], l.Front[t]) == zone) n++;
            return n;
        }
        /// <summary>
        /// Gives false for out-of-range roles and for roles without an active bone.
        /// </summary>
        internal bool BoneShown(int role) {
            return role >= 0 && role < 15 && bones[role] && bones[role].activeSelf;
        }

        /// <summary>
        /// Sets disposed first so late collisions and updates stop, then detaches relays and
        /// destroys the props and created objects. It restores submeshes only if the sample still
        /// points at the same mesh, then puts back the renderer's original materials.
        /// </summary>
        private void OnDestroy() {
            disposed = true;
            foreach (SpiderCollisionRelay r in relays)
                if (r) { r.Hit = null; Destroy(r); }
            relays.Clear();
            foreach (GameObject b in bones) if (b) Destroy(b);
            foreach (Layer l in layers) {
                if (l.InteriorObject) Destroy(l.InteriorObject);
                if (l.Interior) Destroy(l.Interior);
                if (l.Mesh && l.Sample != null && l.Sample.View == l.Mesh && l.OriginalTriangles != null) {
                    l.Mesh.subMeshCount = l.OriginalTriangles.Length;
                    for (int i = 0; i < l.OriginalTriangles.Length; i++) l.Mesh.SetTriangles(l.OriginalTriangles[i], i);
                }
                if (l.View && l.OriginalMaterials != null) l.View.sharedMaterials = l.OriginalMaterials;
            }
            foreach (Material m in new[] { skin, muscle, flesh }) if (m) Destroy(m);
            layers.Clear();
        }
    }
}
