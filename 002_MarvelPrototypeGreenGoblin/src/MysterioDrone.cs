/*
 * Builds and flies the small escort drones of a Mysterio controller: each one circles its owner or
 * a station point, fires three-shot bursts at targets the owner picks, takes damage, and falls and
 * fades out when it dies. The model pack and its size and lens data load once on the first Create
 * and are shared by all drones, as is the raycast buffer. Every FixedUpdate first handles the
 * dying state, then steers with obstacle sliding, aims, and calls Weapon, which calls Shoot.
 * Damage comes in through ProjectileHit or WeaponHit, goes to Damage and then to BeginDying. After
 * the fade, Destroy triggers OnDestroy, which removes the drone from All.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    public sealed class MysterioDrone : MonoBehaviour
    {
        internal static readonly List<MysterioDrone> All = new List<MysterioDrone>();
        /// <summary>
        /// A shared 16-slot buffer used by both the obstacle sweep and Shoot. Any hits beyond 16
        /// are dropped.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// pack, part, width and lensLocal are set on the first Create only and are shared by every
        /// drone after that.
        /// </summary>
        private static TexturedPack pack;
        private static string part;
        private static float width = 1.9f;
        private static Vector3 lensLocal;
        internal MysterioController Owner;
        internal Vector3 Lens { get { return transform.TransformPoint(lens); } }
        private Rigidbody body;
        private SphereCollider hull;
        private Transform view;
        private Vector3 lens;
        /// <summary>
        /// nextBurst is when the next burst may start and burstShot when the next shot of a burst
        /// fires; fadeAt ends the dying fade; flash holds the glow boost until that time.
        /// </summary>
        private float scale, nextBurst, burstShot, fadeAt, flash;
        private int burstLeft;
        private GUnit burstTarget;
        private Light glow;
        internal float HP, MaxHP;
        internal DroneOrder Order;
        internal Vector3 Station;
        internal int Slot;
        internal Vector3 Velocity;
        internal static int Built, Destroyed, Shots, ShotHits, Blocked;

        internal bool Working { get { return Order != DroneOrder.Dying && HP > 0f; } }

        internal static MysterioDrone Create(MysterioController owner, Vector3 at, int slot)
        {
            if (pack == null)
            {
                pack = TexturedPack.Get("MysterioDrone.bin", "MysterioDrone_Base.png", "MysterioDrone_MS.png");
                part = pack.Names.First();
                // The first part name is split on '_'. Fields 1 to 4 each lose their first
                // character and are parsed invariantly: field 1 gives the model width, fields 2 to
                // 4 give the lens position.
                var f = part.Split('_');
                width = float.Parse(f[1].Substring(1), CultureInfo.InvariantCulture);
                lensLocal = new Vector3(float.Parse(f[2].Substring(1), CultureInfo.InvariantCulture),
                    float.Parse(f[3].Substring(1), CultureInfo.InvariantCulture), float.Parse(f[4].Substring(1), CultureInfo.InvariantCulture));
            }
            var go = new GameObject("Mysterio_Drone_" + owner.Self.Id + "_" + slot);
            // The drone takes the layer of the owner's Main object if there is one, otherwise the
            // layer of the unit.
            var host = owner.Self.Main ? owner.Self.Main.gameObject : owner.Self.Unit.gameObject;
            go.layer = host.layer;
            go.transform.position = at;
            var d = go.AddComponent<MysterioDrone>();
            d.Owner = owner;
            d.Slot = slot;
            d.MaxHP = d.HP = MysterioRules.DroneHealth;
            // Scales the model to a width of 0.72. For example, width 1.9 gives about 0.379. The
            // 0.2 floor caps scale at 3.6.
            d.scale = 0.72f / Mathf.Max(0.2f, width);
            d.view = pack.Part(part, go.transform, "Mysterio_DroneView");
            d.view.localScale = Vector3.one * d.scale;
            // The lens offset is scaled by the same factor so that it stays on the resized model.
            d.lens = lensLocal * d.scale;
            d.body = go.AddComponent<Rigidbody>();
            // The body is kinematic and driven only by MovePosition and MoveRotation, with no
            // gravity or physics pushes.
            d.body.isKinematic = true;
            d.body.useGravity = false;
            d.body.interpolation = RigidbodyInterpolation.Interpolate;
            d.hull = go.AddComponent<SphereCollider>();
            d.hull.radius = 0.3f;
            // The hull ignores the owner's colliders and every existing drone, so escorts do not
            // bump into their owner or each other.
            foreach (var c in owner.Self.Unit.GetComponentsInChildren<Collider>(true))
                if (c) Physics.IgnoreCollision(d.hull, c, true);
            foreach (var c in owner.Body.OwnColliders) if (c) Physics.IgnoreCollision(d.hull, c, true);
            foreach (var o in All) if (o && o.hull) Physics.IgnoreCollision(d.hull, o.hull, true);

            var lensGo = new GameObject("Mysterio_DroneLens");
            lensGo.transform.SetParent(go.transform, false);
            lensGo.transform.localPosition = d.lens;
            d.glow = lensGo.AddComponent<Light>();
            d.glow.type = LightType.Point;
            d.glow.range = 1.4f;
            d.glow.intensity = 1.2f;
            d.glow.color = new Color(0.45f, 0.6f, 1f);
            // The random first-burst delay staggers drones that are created together.
            d.nextBurst = Time.time + UnityEngine.Random.Range(0.6f, 1.4f);
            All.Add(d);
            Built++;
            MysterioFx.Flash(at, new Color(0.35f, 1f, 0.5f), 0.6f);
            return d;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (!GoblinWorld.InBattle) { Destroy(gameObject); return; }
            if (Order != DroneOrder.Dying &&
                (Owner == null || !Owner || Owner.Self == null || !Owner.Self.Alive)) BeginDying();

            if (Order == DroneOrder.Dying)
            {
                // While dying, the drone falls with 35% gravity and loses 2% of its velocity each
                // step.
                Velocity += Physics.gravity * 0.35f * dt;
                Velocity *= 0.98f;
                body.MovePosition(transform.position + Velocity * dt);
                // t runs from 1 down to 0 over DroneFade. The model shrinks with it, never below
                // 5%, and the glow blinks on for half of each 1/6 s cycle, dimmed by t.
                float t = Mathf.Clamp01((fadeAt - Time.time) / MysterioRules.DroneFade);
                view.localScale = Vector3.one * scale * Mathf.Max(0.05f, t);
                if (glow) glow.intensity = (Mathf.Repeat(Time.time * 6f, 1f) > 0.5f ? 1.2f : 0f) * t;
                if (Time.time >= fadeAt) Destroy(gameObject);
                return;
            }

            // Station orders keep the station's own height. Other orders hover DroneHover above
            // the ground under the target point and bob ±0.25, phased by slot. With no ground
            // within 12, groundY falls back so that want.y keeps its height plus the bob.
            Vector3 want = Order == DroneOrder.Station ? Station : EscortPoint();
            float groundY = GoblinWorld.Ground(want + Vector3.up * 3f, 12f, out RaycastHit g)
                ? g.point.y : want.y - MysterioRules.DroneHover;
            if (Order != DroneOrder.Station) want.y = groundY + MysterioRules.DroneHover + 0.25f * Mathf.Sin(Time.time * 1.3f + Slot);

            Vector3 pos = transform.position;
            // The height is also clamped to between 1.2 and 8 units above the ground under the
            // drone's current position.
            float under = GoblinWorld.Ground(pos + Vector3.up * 0.5f, 10f, out RaycastHit gg)
                ? gg.point.y : pos.y - MysterioRules.DroneHover;
            if (want.y < under + 1.2f) want.y = under + 1.2f;         // never sit inside the floor
            want.y = Mathf.Min(want.y, under + 8f);

            Vector3 d = want - pos;
            float dist = d.magnitude;
            // Speed is min(DroneSpeed, 2.2 × distance), so the drone eases in. One unit away it
            // wants at most 2.2. Within 0.05 it wants to stop.
            Vector3 desired = dist > 0.05f
                ? d / dist * Mathf.Min(MysterioRules.DroneSpeed, dist * 2.2f) : Vector3.zero;

            // If the path ahead runs into level geometry, slide along its surface and
            // climb over it instead of sticking flat against it.
            float v = Velocity.magnitude;
            if (v > 0.2f)
            {
                // Sweeps a 0.35 sphere along the velocity for 0.6 s of travel plus 0.6. Its own
                // hull, triggers, units and drones are skipped. The first remaining hit in the
                // buffer bends the desired motion along that surface and adds an upward climb of
                // 60% of DroneSpeed.
                int n = Physics.SphereCastNonAlloc(pos, 0.35f, Velocity / v, hits, v * 0.6f + 0.6f,
                    -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = hits[i];
                    if (!h.collider || h.collider == hull || h.collider.isTrigger) continue;
                    if (GoblinWorld.Get(h.collider) != null || h.collider.GetComponentInParent<MysterioDrone>()) continue;
                    Vector3 nrm = h.normal;
                    desired = Vector3.ProjectOnPlane(desired, nrm) + Vector3.up * MysterioRules.DroneSpeed * 0.6f;
                    break;
                }
            }
            Velocity = Vector3.MoveTowards(Velocity, Vector3.ClampMagnitude(desired, MysterioRules.DroneSpeed),
                MysterioRules.DroneAccel * dt);
            body.MovePosition(pos + Velocity * dt);

            // Aims at the burst target's chest while that target lives, otherwise at the owner's
            // aim point.
            Vector3 look = burstTarget != null && burstTarget.Alive ? burstTarget.Chest - pos
                : Owner.AimPoint - pos;
            // Pitch is limited so the aim can drop to 0.6 and rise to 0.3 of the look length. The
            // nose also tilts 2.5° per unit of horizontal speed, up to 18°. Turning is limited to
            // 240°/s.
            look.y = Mathf.Clamp(look.y, -look.magnitude * 0.6f, look.magnitude * 0.3f);
            Vector3 horiz = new Vector3(Velocity.x, 0, Velocity.z);
            Quaternion tilt = Quaternion.Euler(Mathf.Clamp(horiz.magnitude * 2.5f, 0, 18), 0, 0);
            if (look.sqrMagnitude > 0.01f)
                body.MoveRotation(Quaternion.RotateTowards(body.rotation,
                    Quaternion.LookRotation(look.normalized, Vector3.up) * tilt, 240f * dt));
            if (glow) glow.intensity = Time.time < flash ? 3.5f : 1.2f;

            Weapon();
        }

        private Vector3 EscortPoint()
        {
            Vector3 center = Owner.Body.Position;
            // Slots sit 90° apart on a ring of radius 2.4 that turns at 24°/s, so four drones
            // spread evenly.
            float ang = (Slot * 90f + Time.time * 24f) * Mathf.Deg2Rad;
            Vector3 ring = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 2.4f;
            if (Order == DroneOrder.Attack && Owner.Target != null && Owner.Target.Alive)
            {
                Vector3 tg = Owner.Target.Position;
                // When attacking, the ring moves 35% of the way toward the target and widens to
                // 3.12.
                return Vector3.Lerp(center, tg, 0.35f) + ring * 1.3f;
            }
            // Otherwise the ring is shifted 0.6 behind the owner.
            return center + ring - Owner.Body.Forward * 0.6f;
        }

        private void Weapon()
        {
            // A busy owner cancels the current burst at once.
            if (Owner.Busy) { burstLeft = 0; return; }
            if (burstLeft > 0)
            {
                if (Time.time >= burstShot)
                {
                    burstShot = Time.time + 0.12f;
                    burstLeft--;
                    Shoot(burstTarget, MysterioRules.DroneDamage, 0.05f);
                }
                return;
            }
            if (Time.time < nextBurst) return;
            // The cooldown is rolled at ±15% even when no target is found, so an empty check still
            // waits a full cooldown.
            nextBurst = Time.time + MysterioRules.DroneBurstCooldown * UnityEngine.Random.Range(0.85f, 1.15f);
            GUnit t = Owner.DroneTarget(Lens);
            if (t == null) return;
            burstTarget = t;
            // A burst is three shots 0.12 s apart. The first fires on the next step because
            // burstShot is set to now.
            burstLeft = 3;
            burstShot = Time.time;
        }

        /// <summary>
        /// Per-weapon next-allowed damage times, keyed by instance ID, so a single melee contact
        /// over several frames counts once every 0.45 s.
        /// </summary>
        private readonly Dictionary<int, float> weaponCooldown = new Dictionary<int, float>();

        /// <summary>Raycast from the lens towards the target; friendlies and decoys
        /// are passed through.</summary>
        internal bool Shoot(GUnit t, float damage, float spread, bool beam = false)
        {
            if (t == null || !t.Alive || !Working) return false;
            Vector3 from = Lens;
            // Spread grows with distance: with spread 0.05 at 10 units, the aim point lands up to
            // 0.5 from the chest.
            Vector3 aim = t.Chest + UnityEngine.Random.insideUnitSphere * spread
                        * Vector3.Distance(from, t.Chest);
            Vector3 dir = aim - from;
            float dist = dir.magnitude;
            if (dist < 0.1f) return false;
            Shots++;
            flash = Time.time + 0.06f;

            GUnit hit = null;
            // Without a valid hit, the tracer ends 0.5 past the aim point.
            Vector3 end = aim + dir / dist * 0.5f;
            // The ray reaches 1 beyond the aim. Hits may come back unordered, so best keeps the
            // nearest one that counts. The drone's own hull, the owner's colliders, drones,
            // same-team units and decoys are all skipped.
            int n = Physics.RaycastNonAlloc(from, dir / dist, hits, dist + 1f, -1, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var h = hits[i];
                if (!h.collider || h.distance >= best || h.collider == hull) continue;
                if (Owner.Body.IsOwn(h.collider)) continue;
                if (h.collider.GetComponentInParent<MysterioDrone>()) continue;
                var u = GoblinWorld.Get(h.collider);
                if (u != null && u.Team == Owner.Self.Team) continue;        // pass-through friendlies
                if (MysterioDecoy.Of(h.collider)) continue;                  // the decoy is not cover
                best = h.distance;
                end = h.point;
                hit = u;
            }
            // Damage is applied only to a live unit. A non-unit collider more than 0.3 short of
            // the aim counts as Blocked.
            if (hit != null && hit.Alive) { hit.Damage(damage, dir / dist, Owner.Self); ShotHits++; }
            else if (best < dist - 0.3f) Blocked++;
            // Beam shots draw a thicker, longer-lived green tracer; normal shots draw a thin blue
            // one.
            MysterioFx.Tracer(from, end,
                beam ? new Color(0.3f, 1f, 0.45f) : new Color(0.55f, 0.9f, 1f), beam ? 0.09f : 0.035f, beam ? 0.25f : 0.08f);
            // Returns true whenever the nearest counted collider belongs to a unit.
            return hit != null;
        }

        internal bool Sees(Vector3 p)
        {
            // The lens sees p when nothing blocks the line, or when the only blocker is its own
            // hull or one of the owner's colliders.
            return !GoblinWorld.Blocked(Lens, p, out RaycastHit h) || h.collider == hull
                || Owner.Body.IsOwn(h.collider);
        }

        internal void Damage(float amount, string why)
        {
            // Damage is ignored while dying, when the amount is zero or negative, or when it fails
            // GoblinRules.Finite.
            if (!Working || amount <= 0 || !GoblinRules.Finite(amount)) return;
            // Inside smoke that covers the owner's team (team -1 without an owner), damage misses
            // with a chance of SmokeMiss × 0.6. For example, SmokeMiss 0.5 gives 30%.
            if (MysterioSmoke.Covers(transform.position, Owner != null ? Owner.Self.Team : -1)
                && UnityEngine.Random.value < MysterioRules.SmokeMiss * 0.6f) return;  // smoke does not stop EVERY bullet
            HP -= amount;
            flash = Time.time + 0.08f;
            // At zero HP the drone clamps HP, counts and logs the loss, shows a flash and
            // explosion, starts dying, and tells the owner.
            if (HP <= 0f)
            {
                HP = 0;
                Destroyed++;
                GoblinPlugin.Log("Mysterio drone destroyed (" + why + ")");
                MysterioFx.Flash(transform.position, new Color(1f, 0.75f, 0.3f), 0.8f);
                GoblinVfx.Spawn(GoblinFx.Explosion, transform.position, 0.5f, 1, null, false);
                BeginDying();
                if (Owner) Owner.DroneLost(this);
            }
        }

        internal void ProjectileHit(Component projectile, float damage)
        {
            int team = GoblinWorld.TeamOf(projectile);
            if (Owner != null && team == Owner.Self.Team) return;     // its own lasers pass through it
            Damage(damage, "projectile " + projectile.name);
        }

        internal void WeaponHit(Component weapon)
        {
            if (!weapon) return;
            int team = GoblinWorld.TeamOf(weapon);
            if (Owner != null && team == Owner.Self.Team) return;     // friendly weapons cannot touch it either
            int key = weapon.GetInstanceID();
            // Melee damage is at least 8 even when the weapon reports less or nothing.
            if (weaponCooldown.TryGetValue(key, out float at) && Time.time < at) return;
            weaponCooldown[key] = Time.time + 0.45f;
            Damage(Mathf.Max(8f, R.Get<float>(weapon, "damage", 0f)), "melee " + weapon.name);
        }

        /// <summary>
        /// Calling this twice has no effect. It stops any burst, starts the fade timer, and
        /// disables the hull so the falling drone no longer blocks sweeps or shots.
        /// </summary>
        internal void BeginDying()
        {
            if (Order == DroneOrder.Dying) return;
            Order = DroneOrder.Dying;
            burstLeft = 0;
            fadeAt = Time.time + MysterioRules.DroneFade;
            if (hull) hull.enabled = false;
        }

        private void OnDestroy() { All.Remove(this); }

        internal static void ClearAll()
        {
            // Iterates over a copy because OnDestroy removes from All. Destroy is deferred, so All
            // is cleared right away.
            foreach (var d in All.ToArray()) if (d) Destroy(d.gameObject);
            All.Clear();
        }
    }
}
