/*
 * Runs pooled, mesh-based battle effects. Spawners such as Fragments, Butterflies, Rune, Portal
 * and Wisps take an item from a per-kind pool through Take, reset it with Begin and give it
 * kind-specific motion. Each call to Tick then advances every live item until its normalized age
 * reaches one, when Finish deactivates it back into its pool. Shared meshes, the shader and the
 * wisp texture are built lazily by Ensure on the first Take. The static pools dictionary holds
 * every item ever made, while the static live list holds only active ones. Release tears all of it
 * down, and the next Take rebuilds from scratch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype
{
    // A small, self-contained particle runtime.
    //
    // Unity particle systems cost a transform, several components and an
    // allocation each; a fight spawns a new one for every crack and every flash.
    // This pools a fixed number of reusable mesh objects instead and simulates
    // them here in one pass per frame, so almost nothing is allocated after the
    // first battle and the draw cost is a handful of trivial meshes.
    //
    // Everything is unlit, material-coloured geometry; only wisps carry a soft
    // radial sprite.
    internal static class MarvelVfx
    {
        internal static EffectsQuality Quality = EffectsQuality.High;
        /// <summary>
        /// Fraction of each scaled spawn count and pool cap kept at the current quality: 0.3 for
        /// Low, 0.6 for Medium and 1.0 for anything else.
        /// </summary>
        internal static float Budget
        {
            get { return Quality == EffectsQuality.Low ? 0.3f : Quality == EffectsQuality.Medium ? 0.6f : 1.0f; }
        }

        internal const int MaxFragments = 90;
        internal const int MaxButterflies = 160;
        internal const int MaxRunes = 40;
        internal const int MaxPortals = 16;
        internal const int MaxWisps = 120;

        /// <summary>
        /// Scales a requested count by Budget but keeps any positive request at one or more. For
        /// example, 90 at Low gives 27; 1 at Low rounds 0.3 to 0 and is then raised to 1. Zero or
        /// negative counts stay 0.
        /// </summary>
        internal static int Scaled(int count)
        {
            return count <= 0 ? 0 : Mathf.Max(1, Mathf.RoundToInt(count * Budget));
        }

        /// <summary>
        /// Pool size limit per kind. Fragments, butterflies and wisps shrink with quality, while
        /// runes and portals keep their fixed caps at every quality.
        /// </summary>
        static int Cap(VfxKind k)
        {
            switch (k)
            {
                case VfxKind.Fragment: return Scaled(MaxFragments);
                case VfxKind.Butterfly: return Scaled(MaxButterflies);
                case VfxKind.Rune: return MaxRunes;
                case VfxKind.Portal: return MaxPortals;
                default: return Scaled(MaxWisps);
            }
        }

        static Mesh shard;       // tetrahedron-ish shard
        static Mesh wing;        // fan for butterfly wings
        static Mesh ring;        // thin annulus
        static Mesh disc;        // filled circle (portal)
        static Mesh quad;
        static Shader unlit;
        static Texture2D soft;

        // Per-kind bookkeeping.
        static readonly Dictionary<VfxKind, List<VfxItem>> pools = new Dictionary<VfxKind, List<VfxItem>>();
        /// <summary>
        /// Items currently animating. Each entry is also in its kind's pool, and Finish removes it
        /// from this list again.
        /// </summary>
        static readonly List<VfxItem> live = new List<VfxItem>();

        /// <summary>
        /// Counts by a linear scan of the live list, so its cost grows with the number of active
        /// effects.
        /// </summary>
        internal static int Live(VfxKind k)
        {
            int n = 0;
            foreach (var it in live) if (it.Kind == k) n++;
            return n;
        }

        static GameObject root;
        static MarvelVfxRunner runner;

        /// <summary>
        /// Lazy one-time setup guarded by root. After Release clears root, the next call builds
        /// everything again.
        /// </summary>
        static void Ensure()
        {
            if (root != null) return;
            root = new GameObject("Marvel_VFX_Pool");
            // Keeps the pool root and all pooled children alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(root);
            runner = root.AddComponent<MarvelVfxRunner>();
            // Falls back to the Standard shader when the sprite shader cannot be found.
            unlit = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            // Meshes are built once and shared.
            shard = new Mesh { name = "Marvel_VFX_Shard" };
            // Four points, three nearly in a plane and one raised on z, closed by four triangles.
            shard.vertices = new[]
            {
                new Vector3(-0.5f, -0.35f, 0), new Vector3(0.55f, -0.3f, 0.05f),
                new Vector3(0.05f, 0.6f, -0.04f), new Vector3(0, 0, 0.18f)
            };
            shard.triangles = new[] { 0, 1, 2, 0, 2, 3, 1, 0, 3, 2, 1, 3 };
            shard.RecalculateNormals();
            // Wing fan: vertex 0 is the hinge at the origin, and the rim runs through eleven
            // points over half a circle in the x-z plane.
            var wp = new List<Vector3> { Vector3.zero };
            const int seg = 10;
            for (int i = 0; i <= seg; i++)
            {
                float a = (float)i / seg * Mathf.PI;
                // Slightly flatter toward the body so the wings read as swept back.
                float forward = i < seg * 0.6f ? 1.0f : 0.72f;
                wp.Add(new Vector3(Mathf.Sin(a) * forward, 0, Mathf.Cos(a) * (i < seg * 0.6f ? 0.62f : 0.82f)));
            }
            var wt = new List<int>();
            for (int i = 1; i < wp.Count - 1; i++)
            {
                // Each fan slice is emitted in both windings so the wing shows from above and
                // below.
                wt.AddRange(new[] { 0, i, i + 1, 0, i + 1, i });
            }
            wing = new Mesh { name = "Marvel_VFX_ButterflyWing", vertices = wp.ToArray(), triangles = wt.ToArray() };
            wing.RecalculateNormals();
            ring = RingMesh(48, 0.92f, 1.0f, "Marvel_VFX_Ring");
            disc = RingMesh(40, 0.0f, 1.0f, "Marvel_VFX_Disc");
            quad = new Mesh { name = "Marvel_VFX_Quad" };
            quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            // Two opposite windings, so the wisp texture appears on both faces.
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };
            // A soft radial sprite so wisps read as light, not confetti squares.
            soft = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Marvel_VFX_Soft" };
            soft.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Normalized offset from the texel grid's centre, so r is 0 at the middle and
                    // 1 at the edge midpoints.
                    float dx = (x - 31.5f) / 31.5f, dy = (y - 31.5f) / 31.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha falls off as the square of (1 - r): 255 at the centre, about 63 at r =
                    // 0.5, and 0 at and beyond r = 1, including the corners.
                    byte a = (byte)(255f * Mathf.Clamp01(1f - r) * Mathf.Clamp01(1f - r));
                    px[y * 64 + x] = new Color32(255, 255, 255, a);
                }
            soft.SetPixels32(px);
            soft.Apply();
        }

        /// <summary>
        /// Builds an annulus of n segments from an inner and an outer vertex per angle. An inner
        /// radius of 0 collapses the inner vertices onto the centre, which gives the filled disc.
        /// </summary>
        static Mesh RingMesh(int n, float inner, float outer, string name)
        {
            var vp = new List<Vector3>();
            var vt = new List<int>();
            // Both windings so the ring is visible from both faces.
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                var d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                vp.Add(d * inner);
                vp.Add(d * outer);
            }
            for (int i = 0; i < n; i++)
            {
                // The modulo wraps the last segment's b back to vertex 0, closing the ring; for n
                // = 48, i = 47 gives a = 94 and b = 0.
                int a = i * 2, b = ((i + 1) % n) * 2;
                vt.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1, a, a + 1, b, a + 1, b + 1, b });
            }
            var m = new Mesh { name = name, vertices = vp.ToArray(), triangles = vt.ToArray() };
            m.RecalculateNormals();
            return m;
        }

        /// <summary>
        /// Adds a child renderer that shares the given mesh and material without per-renderer
        /// copies, with shadows off since effects are unlit.
        /// </summary>
        static MeshRenderer Part(Transform parent, Mesh mesh, Material m, string name)
        {
            var c = new GameObject(name);
            c.transform.SetParent(parent, false);
            c.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = c.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        // -------------------------------------------------------------- spawning

        static VfxItem Take(VfxKind kind)
        {
            Ensure();
            // Effects are battle presentation. Runes and portals are the
            // deliberate exception: they may be raised outside a battle and
            // stay bounded by their small caps.
            if (!World.InBattle && kind != VfxKind.Rune && kind != VfxKind.Portal) return null;
            // Buckets are created on first request for a kind, so pools only gains keys for kinds
            // actually spawned.
            List<VfxItem> bucket;
            if (!pools.TryGetValue(kind, out bucket)) pools[kind] = bucket = new List<VfxItem>();
            // Reuse a retired item before allocating a new one.
            foreach (var it in bucket)
            {
                if (!it.Active && it.Root != null)
                {
                    it.Active = true;
                    it.Root.SetActive(true);
                    live.Add(it);
                    return it;
                }
            }
            // Only new allocations are limited here. Inactive items were already reused above, so
            // reaching this point means no pooled item of this kind with a root is free.
            if (bucket.Count >= Cap(kind))
            {
                // At the cap, replace the oldest live item rather than dropping.
                VfxItem oldest = null;
                foreach (var x in live) if (x.Kind == kind && (oldest == null || x.Born < oldest.Born)) oldest = x;
                if (oldest != null)
                {
                    // Finish removes the item from live and hides it. Reactivating and re-adding
                    // it puts it at the end of the live list, and the caller's Begin then resets
                    // its timing and colour.
                    Finish(oldest);
                    oldest.Active = true; oldest.Root.SetActive(true); live.Add(oldest);
                    return oldest;
                }
                // Reached when the pool is full yet none of its items are live, so the spawn is
                // dropped and the spawners stop.
                return null;
            }
            var item = new VfxItem { Kind = kind, Root = new GameObject("Marvel_VFX_" + kind.ToString()) };
            item.Root.transform.SetParent(root.transform, false);
            // Each item owns a material, so per-item colour and alpha changes in Tick do not tint
            // other items.
            item.Material = new Material(unlit) { name = "Marvel_VFX_" + kind.ToString() };
            if (kind == VfxKind.Butterfly)
            {
                // Two wings hinged at the body, each its own light mesh, so the
                // flap is a cheap rotation rather than mesh animation.
                item.A = Part(item.Root.transform, wing, item.Material, "WingL").transform;
                item.B = Part(item.Root.transform, wing, item.Material, "WingR").transform;
            }
            else if (kind == VfxKind.Rune)
            {
                item.A = Part(item.Root.transform, ring, item.Material, "Outer").transform;
                item.B = Part(item.Root.transform, ring, item.Material, "Inner").transform;
                // Twelve glyphs at 30 degree steps sit at radius 0.84, just inside the ring's 0.92
                // to 1.0 band. The extra tilt cycles through 0, 30 and 60 degrees every three
                // glyphs.
                for (int i = 0; i < 12; i++)
                {
                    var glyph = Part(item.A, quad, item.Material, "Glyph" + i).transform;
                    float a = i * Mathf.PI / 6f;
                    glyph.localPosition = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * 0.84f;
                    glyph.localRotation = Quaternion.Euler(0, 0, a * Mathf.Rad2Deg + (i % 3) * 30);
                    glyph.localScale = new Vector3(0.07f, 0.15f, 1);
                }
                // Six spokes at 60 degree steps, parented to the inner ring so they turn with it.
                for (int i = 0; i < 6; i++)
                {
                    var spoke = Part(item.B, quad, item.Material, "Spoke" + i).transform;
                    float a = i * Mathf.PI / 3f;
                    spoke.localPosition = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * 0.31f;
                    spoke.localRotation = Quaternion.Euler(0, 0, a * Mathf.Rad2Deg);
                    spoke.localScale = new Vector3(0.62f, 0.025f, 1);
                }
            }
            else if (kind == VfxKind.Portal)
            {
                // The dark inner disc is its own material so the portal can be
                // near-black without tinting the rim and sparks.
                item.A = Part(item.Root.transform, ring, item.Material, "Rim").transform;
                var voidm = new Material(unlit) { name = "Marvel_VFX_PortalVoid" };
                var inner = Part(item.Root.transform, disc, voidm, "Void");
                inner.transform.localScale = Vector3.one * 0.9f;
                item.B = inner.transform;
                // Twenty-four sparks at 15 degree steps sit at radius 1.04, just outside the rim
                // band, and spin with the rim.
                for (int i = 0; i < 24; i++)
                {
                    var pin = Part(item.A, quad, item.Material, "Spark" + i).transform;
                    float a = i * Mathf.PI / 12f;
                    pin.localPosition = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * 1.04f;
                    pin.localRotation = Quaternion.Euler(0, 0, a * Mathf.Rad2Deg + 45);
                    pin.localScale = new Vector3(0.08f, 0.08f, 1);
                }
            }
            else
            {
                item.A = Part(item.Root.transform, kind == VfxKind.Fragment ? shard : quad, item.Material, "Body").transform;
                if (kind == VfxKind.Wisp) item.Material.mainTexture = soft;
            }
            // Cached once at creation, including inactive children; later reuse does not rebuild
            // it.
            item.Renderers = item.Root.GetComponentsInChildren<MeshRenderer>(true);
            pools[kind].Add(item);
            item.Active = true;
            live.Add(item);
            return item;
        }

        /// <summary>
        /// Resets the fields the spawners share. Follow and Alive are cleared so a reused item
        /// never keeps a previous effect's hand or liveness check. Seed lies in 0 to 100 and
        /// offsets the butterfly's Perlin samples.
        /// </summary>
        static void Begin(VfxItem i, Vector3 at, float life, Color c)
        {
            i.Born = Time.time;
            i.Life = life;
            i.Color = c;
            i.Seed = UnityEngine.Random.value * 100f;
            i.Follow = null;
            i.Alive = null;
            i.Root.transform.position = at;
            i.Material.color = c;
        }

        /// <summary>
        /// Spawns a burst of shards at a hit. colors must hold at least one entry, since each shard
        /// takes colors[i % colors.Length].
        /// </summary>
        internal static void Fragments(Vector3 point, Vector3 normal, Color[] colors, int count, float size)
        {
            if (!HulkCombat.Finite(point)) return;
            // A near-zero normal falls back to straight up; otherwise it is normalized, so speeds
            // depend only on the constants below.
            if (normal.sqrMagnitude <= 0.01f) normal = Vector3.up; else normal = normal.normalized;
            count = Scaled(count);
            for (int i = 0; i < count; i++)
            {
                var it = Take(VfxKind.Fragment);
                // Take returns null out of battle or when a full pool has nothing live to recycle;
                // the rest of the burst is then skipped.
                if (it == null) return;
                Begin(it, point, 0.9f + UnityEngine.Random.value * 0.6f, colors[i % colors.Length]);
                // Size also drives speed below: the multiplier is size times 6 clamped to 0.6 to
                // 2.2. Size 0.1 gives 0.6, size 0.25 gives 1.5, and anything from about 0.37 up
                // gives 2.2.
                it.Size = size * (0.55f + UnityEngine.Random.value * 0.7f);
                // Mostly outward along the hit normal, with an upward bias so
                // they throw rather than slide along the ground.
                it.Velocity = (normal * (2.6f + UnityEngine.Random.value * 2.4f)
                    + UnityEngine.Random.insideUnitSphere * 2.2f
                    + Vector3.up * 1.6f) * Mathf.Clamp(size * 6f, 0.6f, 2.2f);
                // Spin is in degrees per second per axis, up to 720; Tick applies it each frame.
                it.Spin = UnityEngine.Random.insideUnitSphere * 720f;
                it.Root.transform.rotation = UnityEngine.Random.rotation;
                it.Root.transform.localScale = Vector3.one * it.Size;
            }
        }

        internal static void Butterflies(Vector3 point, Vector3 away, int count, Color main, float size)
        {
            // As in Fragments, a near-zero away direction becomes straight up.
            if (away.sqrMagnitude <= 0.01f) away = Vector3.up; else away = away.normalized;
            count = Scaled(count);
            for (int i = 0; i < count; i++)
            {
                var it = Take(VfxKind.Butterfly);
                if (it == null) return;
                // Each butterfly's colour is lightened toward white by up to 35%, with alpha fixed
                // at 0.95.
                var c = Color.Lerp(main, Color.white, UnityEngine.Random.value * 0.35f);
                c.a = 0.95f;
                Begin(it, point + UnityEngine.Random.insideUnitSphere * 0.25f * size, 2.4f + UnityEngine.Random.value * 1.4f, c);
                it.Size = size * (0.10f + UnityEngine.Random.value * 0.06f);
                it.Velocity = (away * 1.8f + UnityEngine.Random.insideUnitSphere * 2.4f + Vector3.up * 1.1f)
                    * (0.7f + UnityEngine.Random.value * 0.6f);
                // A random flap phase keeps a swarm from beating its wings in unison.
                it.Phase = UnityEngine.Random.value * 6f;
                it.Root.transform.localScale = Vector3.one * it.Size;
            }
        }

        /// <summary>
        /// Returns the item so a caller can keep it and shorten it through End. The alive callback
        /// is polled by Tick each frame.
        /// </summary>
        internal static VfxItem Rune(Vector3 center, Quaternion facing, float radius, Color color, float life,
            Transform follow = null, Func<bool> alive = null)
        {
            var it = Take(VfxKind.Rune);
            if (it == null) return null;
            Begin(it, center, life, color);
            it.Size = radius;
            it.Follow = follow;
            it.Alive = alive;
            // A rune may be asked to follow its hand. Record its offset in the
            // hand's local space, so it keeps that relationship if the hand
            // turns.
            it.Anchor = follow != null ? Quaternion.Inverse(follow.rotation) * (center - follow.position) : Vector3.zero;
            it.Root.transform.rotation = facing;
            // Starts almost invisible; Tick grows it to full radius over the first 0.2 seconds.
            it.Root.transform.localScale = Vector3.one * 0.01f;
            return it;
        }

        internal static VfxItem Portal(Vector3 center, Quaternion facing, float radius, Color rim, float life,
            Func<bool> alive = null)
        {
            var it = Take(VfxKind.Portal);
            if (it == null) return null;
            Begin(it, center, life, rim);
            it.Size = radius;
            it.Alive = alive;
            it.Root.transform.rotation = facing;
            // Starts tiny; Tick grows it over the first third of a second.
            it.Root.transform.localScale = Vector3.one * 0.01f;
            // The disc beneath the rim is near-black so the impact reads as a
            // hole, not a coloured badge.
            it.B.GetComponent<MeshRenderer>().sharedMaterial.color = new Color(0.05f, 0.02f, 0.08f, 0.92f);
            return it;
        }

        /// <summary>
        /// Each wisp lives between 0.6 and 1.2 times life and drifts with a slight upward bias.
        /// </summary>
        internal static void Wisps(Vector3 point, Color color, int count, float spread, float life)
        {
            count = Scaled(count);
            for (int i = 0; i < count; i++)
            {
                var it = Take(VfxKind.Wisp);
                if (it == null) return;
                Begin(it, point + UnityEngine.Random.insideUnitSphere * spread, life * (0.6f + UnityEngine.Random.value * 0.6f), color);
                it.Size = 0.05f + UnityEngine.Random.value * 0.07f;
                it.Velocity = UnityEngine.Random.insideUnitSphere * 0.8f + Vector3.up * 0.6f;
                it.Root.transform.localScale = Vector3.one * it.Size;
            }
        }

        /// <summary>
        /// Only shortens: life becomes at most 0.25 seconds beyond the current age, giving a brief
        /// fade-out. An already shorter life is left as it is, and so is a null or inactive item.
        /// </summary>
        internal static void End(VfxItem i)
        {
            if (i != null && i.Active) i.Life = Mathf.Min(i.Life, Time.time - i.Born + 0.25f);
        }

        /// <summary>
        /// Returns the item to its pool by deactivating it; it stays in pools for reuse.
        /// </summary>
        static void Finish(VfxItem i)
        {
            i.Active = false;
            if (i.Root != null) i.Root.SetActive(false);
            live.Remove(i);
        }

        /// <summary>
        /// Must run once per frame for effects to move and expire. It walks live backwards because
        /// Finish removes entries during the loop.
        /// </summary>
        internal static void Tick()
        {
            float dt = Time.deltaTime;
            float now = Time.time;
            var cam = Camera.main;
            for (int n = live.Count - 1; n >= 0; n--)
            {
                var it = live[n];
                // An item whose root object was destroyed elsewhere is dropped from live without
                // touching its transform.
                if (it.Root == null) { live.RemoveAt(n); continue; }
                float age = now - it.Born;
                // A false or throwing liveness check cuts life to a quarter second from now, as
                // End does.
                if (it.Alive != null && !SafeAlive(it.Alive) && it.Life > age + 0.25f) it.Life = age + 0.25f;
                // Normalized age t runs from 0 to 1. A zero or negative life gives 1, so such an
                // item finishes on its first tick.
                float t = it.Life > 0 ? age / it.Life : 1f;
                if (t >= 1f) { Finish(it); continue; }
                var tr = it.Root.transform;
                switch (it.Kind)
                {
                    case VfxKind.Fragment:
                    {
                        // Gravity at 55% strength keeps the throws floaty.
                        it.Velocity += Physics.gravity * 0.55f * dt;
                        tr.position += it.Velocity * dt;
                        tr.rotation *= Quaternion.Euler(it.Spin * dt);
                        // Settle on whatever the throw landed on instead of
                        // skidding forever just above the ground.
                        if (it.Velocity.y < 0)
                        {
                            RaycastHit h;
                            // The ray starts 0.05 above the shard and reaches 0.08 down, so it
                            // only hits surfaces within 0.03 below it; trigger colliders are
                            // ignored.
                            if (Physics.Raycast(tr.position + Vector3.up * 0.05f, Vector3.down, out h, 0.08f, -1, QueryTriggerInteraction.Ignore))
                            {
                                var ent = World.Get(h.collider);
                                // Only colliders that are not World entities stop the shard;
                                // landing on an entity leaves it moving.
                                if (ent == null)
                                {
                                    it.Velocity = Vector3.zero;
                                    it.Spin = Vector3.zero;
                                }
                            }
                        }
                        // Shrink out over the last 30% rather than vanishing.
                        tr.localScale = Vector3.one * it.Size * (t < 0.7f ? 1f : 1f - (t - 0.7f) / 0.3f);
                        break;
                    }
                    case VfxKind.Butterfly:
                    {
                        // Perlin drift: smooth, non-repeating wander instead of
                        // orbiting a point.
                        var drift = new Vector3(
                            Mathf.PerlinNoise(it.Seed, now * 1.3f) - 0.5f,
                            Mathf.PerlinNoise(it.Seed + 7f, now * 1.1f) - 0.45f,
                            Mathf.PerlinNoise(it.Seed + 13f, now * 1.3f) - 0.5f)
                            * 7.0f;
                        // With dt*2 below one, this adds drift times 2dt to the velocity. The y
                        // sample subtracts 0.45 rather than 0.5, so on average the drift lifts by
                        // about 0.35.
                        it.Velocity = Vector3.Lerp(it.Velocity, it.Velocity + drift, dt * 2f);
                        // Caps speed at 4.2 so the accumulated drift cannot grow without bound.
                        it.Velocity = Vector3.ClampMagnitude(it.Velocity, 4.2f);
                        tr.position += it.Velocity * dt;
                        if (it.Velocity.sqrMagnitude > 0.01f)
                            tr.rotation = Quaternion.Slerp(tr.rotation, Quaternion.LookRotation(it.Velocity.normalized), dt * 6f);
                        // Mirrored flap of the two wings.
                        float flap = Mathf.Sin(now * 26f + it.Phase) * 65f;
                        // Wing B is turned 180 degrees about y and takes the opposite flap angle,
                        // so both wings rise and fall together as mirrors. The swing is 65 degrees
                        // either side of a 10 degree offset.
                        it.A.localRotation = Quaternion.Euler(0, 0, -flap - 10f);
                        it.B.localRotation = Quaternion.Euler(0, 180f, flap + 10f);
                        // k fades size and alpha over the last 25% of life, while age*6 pops the
                        // butterfly in over its first sixth of a second; at t = 0.875, k is 0.5.
                        float k = t < 0.75f ? 1f : 1f - (t - 0.75f) / 0.25f;
                        tr.localScale = Vector3.one * it.Size * Mathf.Clamp01(age * 6f) * k;
                        var cb = it.Color;
                        cb.a *= k;
                        it.Material.color = cb;
                        break;
                    }
                    case VfxKind.Rune:
                    {
                        // Follow the hand so the rune rides the arm while held.
                        if (it.Follow != null) tr.position = it.Follow.position + it.Follow.rotation * it.Anchor;
                        // Grows to full radius in 0.2 seconds and fades over the last 18% of life.
                        float grow = Mathf.Clamp01(age * 5f);
                        float fade = t < 0.82f ? 1f : 1f - (t - 0.82f) / 0.18f;
                        tr.localScale = Vector3.one * it.Size * grow;
                        // Inner ring counter-rotates against the outer at a quicker rate.
                        it.A.localRotation = Quaternion.Euler(0, 0, now * 90f);
                        it.B.localRotation = Quaternion.Euler(0, 0, -now * 140f);
                        var c = it.Color;
                        // The pulse factor swings between 0.6 and 1.0 at about two cycles per
                        // second, so alpha ranges from 0.51 to 0.85 before fading.
                        c.a = 0.85f * fade * (0.8f + 0.2f * Mathf.Sin(now * 12f));
                        it.Material.color = c;
                        break;
                    }
                    case VfxKind.Portal:
                    {
                        // The portal grows over a third of a second. Unlike the rune, its fade
                        // also shrinks it, over the last 15% of life.
                        float grow = Mathf.Clamp01(age * 3f);
                        float fade = t < 0.85f ? 1f : 1f - (t - 0.85f) / 0.15f;
                        tr.localScale = Vector3.one * it.Size * grow * fade;
                        // Rim and sparks make a full turn each second.
                        it.A.localRotation = Quaternion.Euler(0, 0, now * 360f);
                        var pc = it.Color;
                        pc.a = 0.95f * fade;
                        it.Material.color = pc;
                        break;
                    }
                    case VfxKind.Wisp:
                    {
                        tr.position += it.Velocity * dt;
                        // Wisps face the camera by copying its rotation; without a main camera
                        // they keep their last rotation.
                        if (cam != null) tr.rotation = cam.transform.rotation;   // always billboard
                        // Alpha drops linearly from 0.8 while size doubles over the life; at t =
                        // 0.5, alpha is 0.4 and scale is 1.5 times Size.
                        float k = 1f - t;
                        var cw = it.Color;
                        cw.a = k * 0.8f;
                        it.Material.color = cw;
                        tr.localScale = Vector3.one * it.Size * (1f + t);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Any exception from the callback counts as not alive, so a throwing check ends its effect
        /// instead of breaking the tick loop.
        /// </summary>
        static bool SafeAlive(Func<bool> f)
        {
            try { return f(); } catch { return false; }
        }

        /// <summary>
        /// Hides all live effects at once but keeps the pools and meshes for reuse.
        /// </summary>
        internal static void ClearLive()
        {
            for (int n = live.Count - 1; n >= 0; n--) Finish(live[n]);
        }

        /// <summary>
        /// Full teardown that destroys every item's materials and objects, the shared meshes, the
        /// texture and the root. It nulls the statics so Ensure rebuilds on the next Take.
        /// </summary>
        internal static void Release()
        {
            live.Clear();
            foreach (var pool in pools.Values) foreach (var it in pool)
            {
                if (it.Material != null) UnityEngine.Object.Destroy(it.Material);
                // Remove the portal's private void material with the pool.
                if (it.Kind == VfxKind.Portal && it.B != null)
                {
                    MeshRenderer vr = it.B.GetComponent<MeshRenderer>();
                    if (vr != null && vr.sharedMaterial != null) UnityEngine.Object.Destroy(vr.sharedMaterial);
                }
                if (it.Root != null) UnityEngine.Object.Destroy(it.Root);
            }
            pools.Clear();
            foreach (var m in new[] { shard, wing, ring, disc, quad }) if (m != null) UnityEngine.Object.Destroy(m);
            quad = null; disc = null; ring = null; wing = null; shard = null;
            if (soft != null) UnityEngine.Object.Destroy(soft); soft = null;
            if (root != null) UnityEngine.Object.Destroy(root); root = null; runner = null;
        }
    }
}
