/*
 * Builds and animates the line-renderer web visuals used in battle: hand threads, travelling web
 * shots, body and eye bindings, impact bursts, woven payload loops, a grenade mesh and a floating
 * sense marker. The static helpers create GameObjects, attach LineRenderers through Line, and give
 * timing to a behaviour such as EffectLifetime, WebThread or SenseMarker. Each of those destroys
 * its own object once its time runs out, a followed object is gone, or World.InBattle turns false.
 * A WebProjectile lerps toward its aim point, sphere-casts between frames, keeps its WebThread
 * endpoint on the shot, and on finishing snaps the thread and calls the impact callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    internal static class WebEffects
    {
        /// <summary>
        /// Creates a child object with one LineRenderer whose width tapers from 1.1x to 0.9x the
        /// given width. The electric flag picks the material variant from Assets.Web and a pale
        /// blue tint. The world flag chooses world-space points; otherwise points are relative to
        /// the parent. The colours set here are the base that EffectLifetime and WebThread later
        /// change only in alpha.
        /// </summary>
        public static LineRenderer Line(Transform parent, string name, float width, bool electric = false, bool world = false)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(parent, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = Assets.Web(electric); line.useWorldSpace = world; line.startWidth = width * 1.1f; line.endWidth = width * .9f;
            line.numCapVertices = 2; line.numCornerVertices = 2; line.textureMode = LineTextureMode.Tile; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            line.startColor = line.endColor = electric ? new Color(.7f, .9f, 1, 1) : Color.white; return line;
        }
        /// <summary>
        /// The thread object is not parented; it tracks the hand and end transforms itself, and
        /// Initialize starts its lifetime countdown.
        /// </summary>
        public static WebThread Thread(Transform hand, Transform end, Vector3 point, float seconds, bool electric = false) { GameObject go = new GameObject("Marvel_HandWeb"); WebThread t = go.AddComponent<WebThread>(); t.Initialize(hand, end, point, seconds, electric); return t; }
        /// <summary>
        /// Nothing happens without a hand or a living target. Owners with a SpiderBrain play the
        /// cast pose first. Grenades go to PhysicalWebGrenade and never create a WebProjectile.
        /// Every other move spawns a projectile that will invoke impact when it lands.
        /// </summary>
        public static void Shot(UnitRef owner, Transform hand, UnitRef target, Transform point, WebMove move, Action<UnitRef, Vector3> impact)
        {
            if (!hand || target == null || !target.Alive) return;
            if (owner.Unit.GetComponent<SpiderBrain>()) WebCastPose.For(owner).Cast(hand, target, move == WebMove.Grenade);
            if (move == WebMove.Grenade) { PhysicalWebGrenade.Launch(owner, hand, target); return; }
            GameObject go = new GameObject("Marvel_WebShot_" + move); go.AddComponent<WebProjectile>().Initialize(owner, hand, target, point, move, impact);
        }
        public static void Wrap(UnitRef target, bool electric, float seconds)
        {
            // Reuses an existing Marvel_WebBind child rather than stacking a second binding. Its
            // lifetime is restarted, its material swapped for the requested variant, and its line
            // colours reset to white.
            if (!target.Torso) return; Transform old = target.Torso.Find("Marvel_WebBind");
            if (old) { old.GetComponent<EffectLifetime>().Set(Mathf.Max(seconds, 10), electric, target.Unit); foreach (LineRenderer r in old.GetComponentsInChildren<LineRenderer>()) { r.sharedMaterial = Assets.Web(electric); r.startColor = r.endColor = Color.white; } return; }
            GameObject bindGo = new GameObject("Marvel_WebBind"); bindGo.transform.SetParent(target.Torso, false); bindGo.transform.rotation = Quaternion.LookRotation(target.Forward, Vector3.up); float s = target.Scale;
            // Four elliptical rings with radii 0.32 by 0.22 times scale. Each ring has 33 points
            // for p from 0 to 32, so the last point repeats the first and the loop closes. Ring
            // heights run (i/3 - 0.5) * 0.6s: i=0 gives -0.3s and i=3 gives +0.3s. A 0.025 sine
            // ripple adds a loose, hand-wound look.
            for (int i = 0; i < 4; i++) { LineRenderer ring = Line(bindGo.transform, "SilkLoop", .025f * s, electric); ring.positionCount = 33; for (int p = 0; p <= 32; p++) { float a = p / 32f * Mathf.PI * 2; float y = (i / 3f - .5f) * .6f * s + .025f * Mathf.Sin(a * 4 + i); ring.SetPosition(p, new Vector3(Mathf.Cos(a) * .32f * s, y, Mathf.Sin(a) * .22f * s)); } }
            // Eight vertical strands every 45 degrees (PI/4). Each has four points running from
            // -0.3s to +0.3s, twisting 0.13 rad per point across the rings.
            for (int i = 0; i < 8; i++) { LineRenderer fiber = Line(bindGo.transform, "BindingFilament", .012f * s, electric); fiber.positionCount = 4; for (int p = 0; p < 4; p++) { float a = i * Mathf.PI / 4 + p * .13f; fiber.SetPosition(p, new Vector3(Mathf.Cos(a) * .32f * s, (p / 3f - .5f) * .6f * s, Mathf.Sin(a) * .22f * s)); } }
            // The binding always lasts at least 10 seconds, even when a shorter time is asked for.
            // It also dies with the target unit.
            bindGo.AddComponent<EffectLifetime>().Set(Mathf.Max(seconds, 10), electric, target.Unit);
        }
        public static void EyeWeb(UnitRef target, float seconds)
        {
            // The patch sits 0.18 x scale in front of the head along the target's forward and
            // stays parented to the head.
            if (!target.Head) return; GameObject go = new GameObject("Marvel_WebOverEyes"); go.transform.SetParent(target.Head, false); go.transform.rotation = Quaternion.LookRotation(target.Forward, Vector3.up); go.transform.position = target.Head.position + target.Forward * .18f * target.Scale;
            float s = target.Scale;
            for (int i = 0; i < 4; i++)
            {
                LineRenderer loop = Line(go.transform, "EyeSilk", .014f * s);
                loop.positionCount = 25;
                // Four concentric ellipses scaled by f = 0.25, 0.5, 0.75 and 1. The z term cos²(a)
                // * -0.055 bends their left and right sides back around the face.
                for (int p = 0; p <= 24; p++) { float a = p / 24f * Mathf.PI * 2; float f = (i + 1) / 4f; loop.SetPosition(p, new Vector3(Mathf.Cos(a) * .22f * f * s, Mathf.Sin(a) * .09f * f * s, Mathf.Cos(a) * Mathf.Cos(a) * -.055f * s)); }
            }
            // Twelve spokes from the centre reach just past the outer loop: 0.23 and 0.10 against
            // the loop's 0.22 and 0.09.
            for (int i = 0; i < 12; i++) { float a = i / 12f * Mathf.PI * 2; LineRenderer fiber = Line(go.transform, "EyeFilament", .014f * s); fiber.positionCount = 2; fiber.SetPosition(0, Vector3.zero); fiber.SetPosition(1, new Vector3(Mathf.Cos(a) * .23f * s, Mathf.Sin(a) * .10f * s, -.04f * s)); }
            go.AddComponent<EffectLifetime>().Set(seconds, false, target.Unit);
        }
        public static void Burst(Vector3 center, float radius)
        {
            GameObject go = new GameObject("Marvel_WebImpact"); go.transform.position = center;
            for (int i = 0; i < 9; i++)
            {
                float a = i / 9f * Mathf.PI * 2;
                LineRenderer ray = Line(go.transform, "ImpactSilk", .012f);
                // The nine rays are tilted slightly upward by the 0.15 y component. Their mid and
                // end points sit at 0.25 and 0.55 along the unnormalised direction.
                ray.positionCount = 3; Vector3 dir = new Vector3(Mathf.Cos(a), .15f, Mathf.Sin(a));
                ray.SetPosition(0, Vector3.zero); ray.SetPosition(1, dir * .25f); ray.SetPosition(2, dir * .55f);
            }
            // Lasts 0.25 s with no follow target, so only time or leaving battle removes it. Alpha
            // fades over the last 0.22 s.
            go.AddComponent<EffectLifetime>().Set(.25f, false, null, false);
        }
        public static void Seed(Transform parent, bool grenade, bool electric)
        {
            // Grenade payloads use a larger radius and thicker strands than shot seeds.
            float r = grenade ? .16f : .055f;
            for (int loop = 0; loop < 3; loop++)
            {
                LineRenderer l = Line(parent, "WovenWebPayload", grenade ? .014f : .009f, electric);
                l.positionCount = 25;
                for (int p = 0; p <= 24; p++)
                {
                    // The radius wobbles ±12% with eight lobes around each loop.
                    float a = p / 24f * Mathf.PI * 2; float rr = r * (.88f + .12f * Mathf.Cos(a * 8));
                    Vector3 v = new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr, 0);
                    // Loop 0 stays in the XY plane, loop 1 is remapped to XZ and loop 2 to YZ,
                    // giving three perpendicular woven rings.
                    if (loop == 1) v = new Vector3(v.x, 0, v.y); else if (loop == 2) v = new Vector3(0, v.x, v.y);
                    l.SetPosition(p, v);
                }
            }
        }
        public static void Sense(UnitRef owner)
        {
            // Uses bone 2 of the suit's skinned mesh when a SpiderSuit with Skin exists, otherwise
            // the head. The marker object is unparented and follows that bone in its LateUpdate.
            if (!owner.Head) return; SpiderSuit suit = owner.Unit.GetComponent<SpiderSuit>(); Transform bone = suit && suit.Skin ? suit.Skin.bones[2] : owner.Head;
            GameObject go = new GameObject("Marvel_SpiderSense_Exclamation"); go.AddComponent<SenseMarker>().Initialize(bone, owner.Scale);
        }
    }

    public sealed class EffectLifetime : MonoBehaviour
    {
        /// <summary>
        /// hasTarget records whether a follow component was supplied, so a destroyed follow target
        /// ends the effect while a null one means no follow check. lines is cached once by Set.
        /// </summary>
        float start, end, chargeEnd; bool electric, bloom; Component target; bool hasTarget; LineRenderer[] lines;
        /// <summary>
        /// Must be called after all child LineRenderers exist, because only renderers present now
        /// are cached and faded. The electric look is scheduled to end 2.2 s after start.
        /// </summary>
        public void Set(float seconds, bool charged, Component follow, bool expand = false) { start = Time.time; end = start + seconds; chargeEnd = start + 2.2f; electric = charged; target = follow; hasTarget = follow; bloom = expand; lines = GetComponentsInChildren<LineRenderer>(); }
        void Update()
        {
            // Removes the effect on expiry, on loss of the followed object, or when the battle
            // ends.
            if (Time.time >= end || (hasTarget && !target) || !World.InBattle) { Destroy(gameObject); return; }
            // After 2.2 s a charged effect switches once to the plain material with white lines
            // and stops flickering.
            if (electric && Time.time >= chargeEnd) { electric = false; foreach (LineRenderer l in lines) if (l) { l.sharedMaterial = Assets.Web(false); l.startColor = l.endColor = Color.white; } }
            // Alpha stays 1 until the last 0.22 s, then falls linearly; with 0.11 s left it is
            // 0.5. While charged, a fast sine scales it between 0.7 and 1.
            float a = Mathf.Clamp01((end - Time.time) / .22f); if (electric) a *= .7f + .3f * Mathf.Abs(Mathf.Sin(Time.time * 45f));
            // When bloom is set, the object grows from 0.18 to full scale over the first 0.22 s.
            if (bloom) transform.localScale = Vector3.one * Mathf.Lerp(.18f, 1, Mathf.Clamp01((Time.time - start) / .22f));
            // Only alpha is written; each line keeps its current RGB.
            foreach (LineRenderer l in lines) if (l) { Color c = l.startColor; c.a = a; l.startColor = l.endColor = c; }
        }
    }

    public sealed class WebThread : MonoBehaviour
    {
        /// <summary>
        /// hasEnd records whether an end transform was given, so losing it later triggers a snap.
        /// physical mode uses the fixed points and the tension and slack set by Physical.
        /// </summary>
        Transform startTransform, endTransform; Vector3 endpoint; bool hasEnd, electric; float expires, tension, slack, breakAt;
        bool physical, breaking; Vector3 physicalA, physicalB;
        LineRenderer[] fibers;
        internal void Initialize(Transform start, Transform end, Vector3 point, float seconds, bool charged)
        {
            startTransform = start; endTransform = end; hasEnd = end; endpoint = point; electric = charged; expires = Time.time + seconds;
            fibers = new LineRenderer[4];
            // Fiber 0 is the thick core (0.028) and three thin strands (0.009) wrap it. All are
            // world-space with 19 points.
            for (int i = 0; i < 4; i++) { fibers[i] = WebEffects.Line(transform, "SilkFiber" + i, i == 0 ? .028f : .009f, charged, true); fibers[i].positionCount = 19; }
        }
        public void Endpoint(Vector3 point) { endpoint = point; }
        internal void Physical(Vector3 a, Vector3 b, float taut, float loose) { physical = true; physicalA = a; physicalB = b; tension = taut; slack = loose; }
        /// <summary>
        /// Freezes the current endpoints into physical mode, so the snap still draws after the
        /// transforms vanish. It then gives the thread 0.12 s to retract and fade. Calls made while
        /// already breaking are ignored.
        /// </summary>
        public void Expire() { if (breaking) return; if (!physical) { physicalA = startTransform ? startTransform.position : transform.position; physicalB = endTransform ? endTransform.position : endpoint; physical = true; } breaking = true; breakAt = Time.time; expires = Time.time + .12f; }
        void LateUpdate()
        {
            if (!World.InBattle) { Destroy(gameObject); return; }
            if (Time.time >= expires) { Destroy(gameObject); return; }
            // Losing the start transform, or an end transform that was supplied, starts the snap
            // instead of destroying at once.
            if (!breaking && (!startTransform || (hasEnd && !endTransform))) { Expire(); return; }
            Vector3 a = physical ? physicalA : (startTransform ? startTransform.position : transform.position), b = physical ? physicalB : (endTransform ? endTransform.position : endpoint);
            // While breaking, the far end is pulled toward the start by up to 35% over the 0.12 s.
            if (breaking) { float p = Mathf.Clamp01((Time.time - breakAt) / .12f); b = Vector3.Lerp(b, a, p * .35f); }
            // side is perpendicular to both the thread and up. A near-vertical thread makes the
            // cross product tiny, so world right is used instead.
            Vector3 axis = (b - a), side = Vector3.Cross(axis.normalized, Vector3.up).normalized; if (side.sqrMagnitude < .1f) side = Vector3.right;
            // Physical sag is slack*0.35 + 0.2*(1 - tension), capped at 0.65: slack 1 with tension
            // 0.5 gives 0.45. A free thread sags 1.8% of its length, reaching the 0.18 cap at 10
            // units.
            float bow = physical ? Mathf.Min(.65f, slack * .35f + .2f * (1 - tension)) : Mathf.Min(.18f, axis.magnitude * .018f);
            // Alpha drops only in the last 0.12 s, which is the whole snap of a breaking thread.
            float fade = Mathf.Clamp01((expires - Time.time) / .12f);
            for (int f = 0; f < fibers.Length; f++)
            {
                LineRenderer l = fibers[f]; Color c = l.startColor; c.a = fade; l.startColor = l.endColor = c;
                for (int p = 0; p < 19; p++)
                {
                    float t = p / 18f;
                    // bend = sin(t*PI) is zero at both ends, so the endpoints stay pinned while
                    // the middle waves and sags most. Wave amplitude is 0.007 on the core and
                    // 0.023 on the strands, damped to 30% at full tension.
                    float bend = Mathf.Sin(t * Mathf.PI); float ph = t * 22 + f * 2.1f + Time.time * 5; float wave = (f == 0 ? .007f : .023f) * (physical ? 1 - .7f * tension : 1);
                    Vector3 v = Vector3.Lerp(a, b, t) + side * Mathf.Sin(ph) * wave * bend + Vector3.up * (Mathf.Cos(ph * .8f) * wave - bow) * bend;
                    // The electric jitter touches only fibers 2 and 3, so the core and first
                    // strand stay readable.
                    if (electric && f > 1) v += side * Mathf.Sin(t * 130 + Time.time * 50) * .045f * bend;
                    l.SetPosition(p, v);
                }
            }
        }
    }

    public sealed class WebProjectile : MonoBehaviour
    {
        UnitRef owner, target; Transform hand; WebMove move; Vector3 origin, aim, previous; float age, duration; Action<UnitRef, Vector3> impact; WebThread thread; bool done;
        internal void Initialize(UnitRef source, Transform wrist, UnitRef enemy, Transform hitPart, WebMove kind, Action<UnitRef, Vector3> hit)
        {
            owner = source; target = enemy; hand = wrist; move = kind; impact = hit; origin = wrist.position; previous = origin;
            // Leads the target by its rigidbody velocity times an estimated flight time at 28
            // units/s, capped at 0.16 s. A target 2.8 units away is led by 0.1 s of its motion.
            aim = hitPart ? hitPart.position : enemy.Position; if (enemy.Main) aim += enemy.Main.velocity * Mathf.Min(.16f, Vector3.Distance(origin, aim) / 28);
            // Flight time is distance over speed (17 for grenades, 28 otherwise), clamped to
            // 0.08–0.8 s. 14 units at 28 takes 0.5 s; 1 unit would be 0.036 s and becomes 0.08.
            duration = Mathf.Clamp(Vector3.Distance(origin, aim) / (kind == WebMove.Grenade ? 17 : 28), .08f, .8f);
            // The thread outlives the flight by 0.14 s so it can show the snap. Its endpoint
            // starts at the origin and is moved each frame in Update.
            if (kind != WebMove.Grenade) thread = WebEffects.Thread(hand, null, origin, duration + .14f, kind == WebMove.Electric); transform.position = origin;
            // The grenade kind carries a sphere model; other kinds carry a small woven seed.
            if (kind == WebMove.Grenade) WebGrenadeModel.Attach(transform); else WebEffects.Seed(transform, false, kind == WebMove.Electric);
        }
        void Update()
        {
            if (done) return;
            // Finishing with apply false cancels the shot without calling impact.
            if (owner == null || !owner.Alive || !World.InBattle) { Finish(null, previous, false); return; }
            IronSpiderController iron = owner.Unit.GetComponent<IronSpiderController>();
            // An owner with an IronSpiderController in its FinalRampage or Dead phase cancels its
            // shots in flight.
            if (iron && (iron.Phase == IronPhase.FinalRampage || iron.Phase == IronPhase.Dead)) { Finish(null, previous, false); return; }
            age += Time.deltaTime; float p = Mathf.Clamp01(age / duration);
            // Grenades arc upward by sin(p*PI), peaking mid-flight at 12% of the distance, with a
            // 1.7 cap.
            Vector3 pos = Vector3.Lerp(origin, aim, p); if (move == WebMove.Grenade) pos += Vector3.up * Mathf.Sin(p * Mathf.PI) * Mathf.Min(1.7f, Vector3.Distance(origin, aim) * .12f);
            Vector3 delta = pos - previous;
            // Sweeps a 0.075 radius sphere from last frame's position to this one over all layers,
            // ignoring triggers. Hits are sorted nearest first, so the first qualifying hit ends
            // the shot.
            if (delta.sqrMagnitude > 1e-6f) foreach (RaycastHit h in Physics.SphereCastAll(previous, .075f, delta.normalized, delta.magnitude, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    UnitRef u = World.Get(h.collider); if (u == owner) continue;
                    // Colliders of non-units (level geometry) and enemy units stop the shot.
                    // Allies and the owner are flown through.
                    if (u == null || u.Team != owner.Team) { Finish(u, h.point, true); return; }
                }
            transform.position = pos; if (thread) thread.Endpoint(pos); previous = pos;
            // On arrival, the first living enemy within 0.16 units gets the impact. If there is
            // none, impact still runs with null and the point.
            if (p >= 1)
            {
                UnitRef usable = null;
                foreach (Collider c in Physics.OverlapSphere(pos, .16f, ~0, QueryTriggerInteraction.Ignore))
                {
                    UnitRef u = World.Get(c);
                    if (u != null && u.Alive && u.Team != owner.Team) { usable = u; break; }
                }
                Finish(usable, pos, true);
            }
        }
        void Finish(UnitRef hit, Vector3 point, bool apply)
        {
            // The done flag makes Finish run once. The thread is shown snapping from the final
            // point, and the projectile object is always destroyed.
            if (done) return; done = true; if (thread) { thread.Endpoint(point); thread.Expire(); }
            if (apply && impact != null) impact(hit, point); Destroy(gameObject);
        }
    }

    public sealed class SenseMarker : MonoBehaviour
    {
        Transform head; float end, scale; Mesh mesh; Material material;
        internal void Initialize(Transform target, float size)
        {
            // The marker lives 0.75 s.
            head = target; scale = size; end = Time.time + .75f;
            List<Vector3> v = new List<Vector3>(); List<int> tris = new List<int>();
            // Adds four vertices and two triangles forming one axis-aligned rectangle in the XY
            // plane.
            Action<float, float, float, float> quad = (x0, y0, x1, y1) => { int b = v.Count; v.Add(new Vector3(x0, y0, 0)); v.Add(new Vector3(x1, y0, 0)); v.Add(new Vector3(x1, y1, 0)); v.Add(new Vector3(x0, y1, 0)); tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 }); };
            // A tall bar and a low block form an exclamation mark, and two small dashes flank it
            // on either side.
            quad(-.052f, .13f, .052f, .48f); quad(-.055f, -.02f, .055f, .075f); quad(-.23f, .23f, -.16f, .26f); quad(.16f, .23f, .23f, .26f);
            mesh = new Mesh { name = "SpiderSense_Exclamation" }; mesh.SetVertices(v); mesh.SetTriangles(tris, 0); mesh.RecalculateBounds(); GetOrAdd<MeshFilter>().sharedMesh = mesh;
            material = new Material(Shader.Find("Sprites/Default")) { color = new Color(1, .94f, .43f) }; GetOrAdd<MeshRenderer>().sharedMaterial = material;
        }
        /// <summary>
        /// Adds a new component on every call.
        /// </summary>
        T GetOrAdd<T>() where T : Component { return gameObject.AddComponent<T>(); }
        void LateUpdate()
        {
            if (!head || Time.time >= end || !World.InBattle) { Destroy(gameObject); return; }
            // Hovers 0.45 x scale above the bone and copies the camera's rotation so it faces the
            // view. Camera.main is preferred, otherwise the first enabled camera is used.
            transform.position = head.position + Vector3.up * .45f * scale; Camera cam = Camera.main; if (!cam) cam = Camera.allCameras.FirstOrDefault(c => c.enabled); if (cam) transform.rotation = cam.transform.rotation;
            // Pulses in size by ±10%.
            transform.localScale = Vector3.one * scale * (1 + .1f * Mathf.Sin((end - Time.time) * 15));
        }
        /// <summary>
        /// The mesh and material are created per marker and released here with it.
        /// </summary>
        void OnDestroy() { if (mesh) Destroy(mesh); if (material) Destroy(material); }
    }

    public sealed class WebGrenadeModel : MonoBehaviour
    {
        Mesh mesh; Material material;
        internal static void Attach(Transform parent) { parent.gameObject.AddComponent<WebGrenadeModel>().Build(); }
        void Build()
        {
            List<Vector3> v = new List<Vector3>(); List<int> tris = new List<int>(); float r = .16f;
            // A 13 x 25 latitude/longitude vertex grid. The seam column is duplicated, so vertex
            // index is lat*25 + lon. The radius ripples ±4.5% in a woven pattern.
            for (int lat = 0; lat <= 12; lat++) for (int lon = 0; lon <= 24; lon++)
                {
                    float a = lat / 12f * Mathf.PI, b = lon / 24f * Mathf.PI * 2, rr = r * (1 + .045f * Mathf.Sin(b * 8) * Mathf.Sin(a * 6));
                    v.Add(new Vector3(Mathf.Sin(a) * Mathf.Cos(b) * rr, Mathf.Cos(a) * rr, Mathf.Sin(a) * Mathf.Sin(b) * rr));
                }
            // Two triangles per grid cell; j is the same longitude on the next ring.
            for (int lat = 0; lat < 12; lat++) for (int lon = 0; lon < 24; lon++) { int i = lat * 25 + lon, j = i + 25; tris.AddRange(new[] { i, i + 1, j, i + 1, j + 1, j }); }
            mesh = new Mesh { name = "Marvel_WovenGrenade3D" }; mesh.SetVertices(v); mesh.SetTriangles(tris, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // Falls back to the legacy diffuse shader when Standard cannot be found.
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh; material = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse")) { color = new Color(.72f, .78f, .8f, 1) };
            // Glossiness is lowered only when the chosen shader has that property.
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .1f); gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            // Adds the larger woven loops at the sphere's own 0.16 radius so strands lie on its
            // surface.
            WebEffects.Seed(transform, true, false);
        }
        void OnDestroy() { if (mesh) Destroy(mesh); if (material) Destroy(material); }
    }
}
