/*
 * Opens a Chitauri portal for Loki and sends summons through it on a wave clock. ChitauriPortal
 * grows, pulses and spins while its owner is alive in battle. Each due wave either spawns a
 * vehicle directly or launches a ChitauriTransport carrying up to three soldiers. A transport is
 * clipped by the portal space until it has flown through, then lands and hands its soldiers back
 * to Deliver, which finds clear ground for each one. In-flight soldiers are counted in
 * pendingSoldiers: every path that ends a transport must release its count, or later soldier waves
 * stay capped. Closing cancels transports, frees vehicles and fades the portal over 0.65 s before
 * it is destroyed.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class ChitauriPortal : MonoBehaviour
    {
        internal LokiController Owner;
        internal int Team;
        internal Vector3 Facing;
        internal Vector3 Landing;
        internal ChitauriPortalSpace Space;
        private GameObject rim;
        private GameObject window;
        private Light lamp;
        private float start;
        private float nextPulse;
        private LokiInvasionClock wave;
        private int pendingSoldiers;
        private int sequence;
        private bool closed;
        private bool disposed;
        private float closingAt;
        /// <summary>
        /// Turns false on closing, outside battle, or when the owner or its unit is gone or dead;
        /// Update then closes the portal.
        /// </summary>
        internal bool Active => !closed && World.InBattle && Owner && Owner.Self != null && Owner.Self.Alive;
        internal Vector3 Plane => transform.position;

        internal void Begin(LokiController hero, Vector3 destination)
        {
            Owner = hero; Team = hero.Self.Team; Facing = hero.Facing;
            Landing = hero.Self.Position + Facing * 7;
            start = Time.time;
            wave = new LokiInvasionClock(start);
            // Placed 8 units short of the destination along the hero's facing, and 16 units above
            // ground found there, or 15 above the hero when no ground is hit.
            Vector3 point = destination - Facing * 8;
            RaycastHit hit;
            if (World.GroundBelow(point + Vector3.up * 25, 65, out hit)) point.y = hit.point.y + 16; else point.y = hero.Self.Position.y + 15;
            // The portal faces back toward the hero, so its local Z axis points along -Facing.
            transform.SetPositionAndRotation(point, Quaternion.LookRotation(-Facing, Vector3.up));
            rim = LokiAssets.Part("PortalRim", transform);
            window = new GameObject("Marvel_Loki_PortalSpace");
            window.transform.SetParent(transform, false);
            Space = new ChitauriPortalSpace(window.transform, 7.2f);
            lamp = gameObject.AddComponent<Light>(); lamp.color = new Color(.18f, .67f, 1); lamp.range = 25;
            LokiEffects.Sound(point, true);
        }

        void Update()
        {
            if (closed)
            {
                // Closing shrinks the rim, window and light to zero over 0.65 s, or ends at once
                // if the battle stops.
                float fade = Mathf.Clamp01((Time.time - closingAt) / .65f);
                if (rim) rim.transform.localScale = Vector3.one * 7.2f * (1 - fade);
                if (window) window.transform.localScale = Vector3.one * Mathf.Max(.001f, 1 - fade);
                if (lamp) lamp.intensity = (1 - fade) * 1.6f;
                if (fade >= 1 || !World.InBattle) Dispose(true);
                return;
            }
            if (!Active) { Close(); return; }
            float age = Time.time - start;
            // Opens along a smoothstep over 1.1 s while the rim turns 24° per second.
            float grow = Mathf.SmoothStep(0, 1, age / 1.1f);
            rim.transform.localScale = Vector3.one * 7.2f * grow;
            window.transform.localScale = Vector3.one * Mathf.Max(.001f, grow);
            rim.transform.localRotation = Quaternion.Euler(0, 0, age * 24);
            lamp.intensity = grow * 1.6f;
            if (Time.time >= nextPulse)
            {
                nextPulse = Time.time + .30f;
                // Every 0.3 s an arc sparks at a point that moves around the rim, just inside its
                // 7.2 radius.
                float a = age * 2.7f;
                Vector3 p = transform.TransformPoint(new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0) * 7.1f * grow);
                LokiEffects.Arc(p, p + Facing * .4f, LokiEffects.Blue, .22f, .065f);
            }
            LokiSummonKind? due = wave.Tick(Time.time, Active);
            if (due == null)
            {
                return;
            }
            // Successive arrivals alternate 1.7 units left and right of the centre line.
            Vector3 side = Vector3.Cross(Vector3.up, Facing) * (sequence++ % 2 == 0 ? -1.7f : 1.7f);
            // Spawns 23 units behind the portal plane, so the arrival flies 25 units before it
            // counts as crossed. Leviathans start at plane height, others 1.1 above.
            Vector3 spawn = Plane - Facing * 23 + side + Vector3.up * (due.Value == LokiSummonKind.Leviathan ? 0 : 1.1f);
            if (due.Value == LokiSummonKind.Soldier)
            {
                // The soldier cap counts live and in-flight soldiers. With 2 alive and 1 pending,
                // min(3, 6-2-1) = 3 are sent, unless the global native-unit total would then
                // exceed 32.
                int soldiers = Math.Min(3, 6 - Owner.Budget.Count(LokiSummonKind.Soldier) - pendingSoldiers);
                if (soldiers < 1 || LokiNativeUnits.Global + pendingSoldiers + soldiers > 32) return;
                // Reserved before the transport exists. The catch below undoes the reservation and
                // destroys the host before rethrowing, so a failed launch leaves no count behind.
                pendingSoldiers += soldiers;
                GameObject transportHost = new GameObject("Marvel_Chitauri_GroundDelivery");
                transportHost.transform.position = spawn;
                ChitauriTransport transport;
                try
                {
                    transport = transportHost.AddComponent<ChitauriTransport>();
                    transport.Begin(this, soldiers, spawn, Landing + side * 1.6f);
                }
                catch
                {
                    pendingSoldiers -= soldiers;
                    Destroy(transportHost);
                    throw;
                }
            }
            else SpawnVehicle(due.Value, spawn);
        }

        private void SpawnVehicle(LokiSummonKind kind, Vector3 entry)
        {
            // Checks the per-kind limit again at spawn time, since the budget may have filled
            // since the wave was scheduled.
            if (!Active || Owner.Budget.Count(kind) >= LokiRules.Limit(kind)) return;
            UnitRef unit = LokiNativeUnits.Spawn(LokiNativeUnits.SoldierBlueprint, entry, Facing, Team, 1, Owner, kind, kind == LokiSummonKind.Leviathan ? 2100 : 650);
            if (unit == null) return;
            // A failed attachment must not leak the spawned unit.
            try
            {
                unit.Unit.gameObject.AddComponent<ChitauriVehicle>().Build(unit, Owner, kind == LokiSummonKind.Leviathan, this);
            }
            catch (Exception failure)
            {
                // The tracker may be missing, so the null check comes before Cancel.
                var tracker = unit.Unit.GetComponent<LokiSummonedUnit>();
                if (tracker)
                    tracker.Cancel();
                Launcher.WarnOnce("chitauri_vehicle_" + kind, "Chitauri spawn canceled: " + failure);
            }
        }

        /// <summary>
        /// Clamped at zero, so releasing more than is reserved cannot go negative.
        /// </summary>
        internal void ReleasePayload(int count) { pendingSoldiers = Math.Max(0, pendingSoldiers - count); }

        internal void Deliver(int count, Vector3 point)
        {
            // The reservation is released before the Active check, so a delivery that arrives
            // after closing still frees its count.
            ReleasePayload(count);
            if (!Active) return;
            for (int i = 0; i < count; i++)
            {
                // Soldiers are spread across the landing line; three of them sit at -1.2, 0 and
                // +1.2 units sideways.
                Vector3 offset = point + Vector3.Cross(Vector3.up, Facing) * (i - 1) * 1.2f;
                RaycastHit landing = default;
                bool found = false;
                for (int attempt = 0; attempt < 7; attempt++)
                {
                    // Seven probes: the first two test the spot itself, then pairs step 1.2
                    // forward and 1 to either side. For example, attempt 4 goes 2.4 forward and 2
                    // to the right. Ground must be no steeper than a 0.7 normal and free of any
                    // unit collider.
                    if (World.GroundBelow(offset + Facing * (attempt / 2) * 1.2f + Vector3.Cross(Vector3.up, Facing) * (attempt % 2 == 0 ? 1 : -1) * (attempt / 2) * 1f + Vector3.up * 3, 8, out landing)
                        && landing.normal.y >= .7f
                        && !Physics.OverlapSphere(landing.point + Vector3.up * .7f, .45f, -1, QueryTriggerInteraction.Ignore).Any(c => World.Get(c) != null))
                    { found = true; break; }
                }
                // A soldier with no clear ground is skipped, not forced into place.
                if (!found) continue;
                UnitRef unit = LokiNativeUnits.Spawn(LokiNativeUnits.SoldierBlueprint, landing.point + Vector3.up * .05f, Facing, Team, 1, Owner, LokiSummonKind.Soldier, 180);
                if (unit == null) continue;
                try
                {
                    unit.Unit.gameObject.AddComponent<LokiSummonAI>().Build(unit, Owner, null, LokiSummonKind.Soldier, 0);
                }
                catch (Exception failure)
                {
                    unit.Unit.GetComponent<LokiSummonedUnit>().Cancel();
                    Launcher.WarnOnce("chitauri_ground_delivery", "Ground delivery canceled: " + failure);
                }
            }
        }

        /// <summary>
        /// Idempotent. Transports tied to this portal are cancelled, which releases their
        /// reservations, and all vehicles are told to drop this portal.
        /// </summary>
        internal void Close()
        {
            if (closed) return;
            closed = true;
            if (wave != null) wave.Closed = true;
            foreach (var transport in FindObjectsOfType<ChitauriTransport>())
                if (transport && transport.Portal == this) transport.Cancel();
            foreach (var vehicle in FindObjectsOfType<ChitauriVehicle>())
                if (vehicle) vehicle.ReleasePortal(this);
            closingAt = Time.time;
            // Inactive or out-of-battle portals cannot run the Update fade, so they are torn down
            // here.
            if (!gameObject.activeInHierarchy || !World.InBattle) Dispose(true);
        }

        /// <summary>
        /// Frees the portal space once. From OnDestroy the root is already being destroyed, so it
        /// is not destroyed again.
        /// </summary>
        private void Dispose(bool destroyRoot)
        {
            if (disposed) return;
            disposed = true;
            if (Space != null)
                Space.Dispose();
            Space = null;
            if (destroyRoot) Destroy(gameObject);
        }

        void OnDisable() { Close(); Dispose(true); }
        void OnDestroy() { Close(); Dispose(false); }
    }

    public sealed class ChitauriTransport : MonoBehaviour
    {
        internal ChitauriPortal Portal;
        private GameObject hull;
        private Vector3 destination;
        private Vector3 direction;
        private int payload;
        private float end;
        private bool crossed;
        private bool done;
        internal void Begin(ChitauriPortal portal, int count, Vector3 start, Vector3 landing)
        {
            // A transport gives up after 18 s and cancels if it has not landed by then.
            Portal = portal; payload = count; direction = portal.Facing; destination = landing; end = Time.time + 18;
            transform.position = start; transform.rotation = Quaternion.LookRotation(direction);
            hull = LokiAssets.Part("Chariot", transform); hull.transform.localScale = Vector3.one * 1.4f;
            // The hull is clipped by the portal space until it is 2 units past the plane, so it
            // seems to come out of the window.
            portal.Space.Clip(hull);
        }
        void FixedUpdate()
        {
            if (done) return;
            if (!Portal || !Portal.Active || Time.time >= end) { Cancel(); return; }
            if (!crossed)
            {
                transform.position += direction * 11 * Time.fixedDeltaTime;
                if (Vector3.Dot(transform.position - Portal.Plane, direction) > 2)
                {
                    crossed = true;
                    Portal.Space.Release(hull);
                }
            }
            else
            {
                RaycastHit hit;
                // Re-probes ground under the landing point on every step and cancels if none is
                // found within 35 units below.
                if (!World.GroundBelow(destination + Vector3.up * 8, 35, out hit)) { Cancel(); return; }
                Vector3 target = hit.point + Vector3.up * 1.1f;
                Vector3 toward = target - transform.position;
                // Turns at most 90° per second toward the target while moving at 9 units per
                // second, and stops turning within 0.1 units to avoid a zero-length look.
                if (toward.magnitude > .1f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toward.normalized), 90 * Time.fixedDeltaTime);
                transform.position = Vector3.MoveTowards(transform.position, target, 9 * Time.fixedDeltaTime);
                // Payload is zeroed before Deliver, so the Cancel that follows releases nothing
                // extra; Deliver has already released the count.
                if (Vector3.Distance(transform.position, target) < .2f) { int deliver = payload; payload = 0; Portal.Deliver(deliver, hit.point); Cancel(); }
            }
        }
        internal void Cancel()
        { if (done) return; done = true; if (Portal) { Portal.ReleasePayload(payload); if (Portal.Space != null) Portal.Space.Release(hull); } payload = 0; Destroy(gameObject); }
        void OnDisable() { Cancel(); }
        void OnDestroy() { Cancel(); }
    }
}
