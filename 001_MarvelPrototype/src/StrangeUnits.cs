/*
 * Timed spell effects as Unity components, plus a small data holder. Each effect class has a
 * static entry (Apply, Open, Begin or Spawn) that builds and configures the component. Update or
 * FixedUpdate then applies the effect every step until its end time passes, the battle ends, or
 * the unit or owner it depends on is gone. A cleanup method then ends its visuals and destroys the
 * component or its object. The two classes that take SpiderAbilityControl locks release them both
 * in cleanup and in OnDestroy, so destruction by another route still frees them. Static counters
 * tally casts and effects across instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class CrimsonBands : MonoBehaviour
    {
        private UnitRef self;
        private float end;
        private SpiderAbilityControl control;
        private bool held;
        private readonly List<VfxItem> rings = new List<VfxItem>();
        internal static int Applied;

        internal static bool Apply(UnitRef victim, float seconds)
        {
            if (victim == null || !victim.Alive || seconds <= 0f) return false;
            var b = victim.Unit.GetComponent<CrimsonBands>();
            // Re-applying only extends the end time to the later deadline; it doesn't touch
            // SnareUntil, take another lock, add rings or bump Applied.
            if (b) { b.end = Mathf.Max(b.end, Time.time + seconds); return true; }
            b = victim.Unit.gameObject.AddComponent<CrimsonBands>();
            b.self = victim; b.end = Time.time + seconds;
            b.control = SpiderAbilityControl.For(victim);
            // held records that this component owns the acquired lock, and it is cleared once the
            // lock is released so Stop and OnDestroy don't both release it.
            b.control.Acquire(false); b.held = true;
            WebStatus.For(victim).SnareUntil = Time.time + seconds;
            Applied++;
            Transform a = victim.Torso ? victim.Torso : victim.Unit.transform;
            // Ring scale k follows body width relative to 1.65, never below 0.8; the three rings
            // sit at -0.32k, 0 and +0.32k around the torso.
            float k = Mathf.Max(0.8f, BodySize.Of(victim).x / 1.65f);
            for (int t = 0; t < 3; t++)
                b.rings.Add(MarvelVfx.Rune(a.position + Vector3.up * (t - 1) * 0.32f * k,
                    Quaternion.Euler(90f, t * 20f, 0f), 0.42f * k, new Color(0.9f, 0.08f, 0.12f),
                    seconds, a, () => b && b.held));
            HeroAudio.Play(HeroSound.Whip, a.position, 0.45f, 0.7f);
            return true;
        }

        private void FixedUpdate()
        {
            if (self == null || !self.Alive || !World.InBattle || Time.time >= end) { Stop(); return; }
            foreach (Rigidbody b in self.Bodies)
                if (b && !b.isKinematic) { b.velocity *= 0.86f; b.angularVelocity *= 0.8f; }
        }

        private void Stop()
        {
            if (held && control) control.Release(false);
            held = false;
            foreach (var r in rings) MarvelVfx.End(r);
            rings.Clear();
            Destroy(this);
        }

        /// <summary>
        /// Covers removal by something other than Stop; after Stop, held is already false, so
        /// nothing is released twice.
        /// </summary>
        private void OnDestroy() { if (held && control) control.Release(false); held = false; }
    }

    public sealed class MirrorDimension : MonoBehaviour
    {
        private StrangeController owner;
        private Vector3 center;
        private float radius, end, nextTick, damage;
        private readonly List<UnitRef> captured = new List<UnitRef>();
        private readonly List<SpiderAbilityControl> locks = new List<SpiderAbilityControl>();
        private readonly List<VfxItem> shells = new List<VfxItem>();
        internal static int Casts;

        internal int Captured { get { return captured.Count; } }

        internal static MirrorDimension Open(StrangeController o, Vector3 c, float r,
            float seconds, float tickDamage)
        {
            MirrorDimension m = new GameObject("Marvel_Strange_MirrorDimension")
                .AddComponent<MirrorDimension>();
            m.owner = o; m.center = c; m.radius = r; m.end = Time.time + seconds;
            m.damage = tickDamage; Casts++;
            // Only enemies inside the radius when the spell opens are captured, at most 10; units
            // that walk in later are unaffected.
            foreach (UnitRef e in World.Enemies(o.Self, c, r).Take(10))
            {
                m.captured.Add(e);
                SpiderAbilityControl k = SpiderAbilityControl.For(e);
                k.Acquire(true);
                m.locks.Add(k);
            }
            // Four flat rings stack upward with shrinking radii (r, 0.88r, 0.76r, 0.64r); three
            // upright rings at 60° steps follow.
            for (int t = 0; t < 4; t++)
                m.shells.Add(MarvelVfx.Rune(c + Vector3.up * (0.3f + t * 0.7f),
                    Quaternion.Euler(90f, t * 45f, 0f), r * (1f - 0.12f * t),
                    new Color(0.55f, 0.75f, 1f), seconds));
            for (int i = 0; i < 3; i++)
                m.shells.Add(MarvelVfx.Rune(c + Vector3.up * 1.2f,
                    Quaternion.Euler(0f, i * 60f, 0f), r * 0.95f,
                    new Color(0.7f, 0.85f, 1f), seconds));
            HeroAudio.Play(HeroSound.Portal, c, 0.6f, 0.6f);
            return m;
        }

        private void FixedUpdate()
        {
            if (!World.InBattle || Time.time >= end || !owner || !owner.Live) { Close(); return; }
            float t = Time.time;
            foreach (UnitRef u in captured)
            {
                if (u == null || !u.Alive) continue;
                Vector3 d = UnitRef.Flat(u.Position - center);
                float dist = d.magnitude;
                // The cross product with up gives a horizontal tangent, so units circle the
                // center; near the exact center a fixed direction avoids normalizing a near-zero
                // vector.
                Vector3 pull = Vector3.Cross(Vector3.up, d.sqrMagnitude > 0.01f
                    ? d.normalized : Vector3.forward) * 6f;
                pull += Vector3.up * (Mathf.Sin(t * 2f + dist) * 3f);
                // Inward spring beyond 80% of the radius: with r = 10, a unit at distance 10 gets
                // 2 × 30 = 60 inward acceleration.
                if (dist > radius * 0.8f) pull -= d.normalized * (dist - radius * 0.8f) * 30f;
                foreach (Rigidbody b in u.Bodies)
                    if (b && !b.isKinematic) b.AddForce(pull, ForceMode.Acceleration);
                HulkCombat.Cap(u, 9f);
            }
            // nextTick starts at 0, so the first damage lands on the first physics step and then
            // every 0.5 s.
            if (t >= nextTick)
            {
                nextTick = t + 0.5f;
                foreach (UnitRef u in captured)
                    if (u != null && u.Alive) u.Damage(damage, Vector3.up, owner.Self);
                MarvelVfx.Wisps(center + Vector3.up, new Color(0.6f, 0.8f, 1f, 0.8f), 4, radius * 0.6f, 0.8f);
            }
        }

        private void Close()
        {
            // Clearing the locks here leaves OnDestroy with nothing to release after a normal
            // close; OnDestroy still frees them if the object is destroyed some other way.
            foreach (SpiderAbilityControl k in locks) if (k) k.Release(true);
            locks.Clear();
            foreach (VfxItem s in shells) MarvelVfx.End(s);
            shells.Clear();
            captured.Clear();
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            foreach (SpiderAbilityControl k in locks) if (k) k.Release(true);
            locks.Clear();
        }
    }

    public sealed class TimeField : MonoBehaviour
    {
        private StrangeController owner;
        private Vector3 center;
        private float radius, end, strength;
        private readonly Dictionary<UnitRef, Vector3> start = new Dictionary<UnitRef, Vector3>();
        private readonly HashSet<int> reversed = new HashSet<int>();
        private VfxItem ring, ring2;
        internal static int Casts, ProjectilesReversed, Rewound;

        internal static TimeField Open(StrangeController o, Vector3 c, float r,
            float seconds, float power)
        {
            TimeField t = new GameObject("Marvel_Strange_TimeField").AddComponent<TimeField>();
            t.owner = o; t.center = c; t.radius = r; t.end = Time.time + seconds;
            // Strength is clamped to 1..3, so slow below runs from 0.82 at 1, through 0.685 at 2,
            // to 0.55 at 3.
            t.strength = Mathf.Clamp(power, 1f, 3f);
            Casts++;
            foreach (UnitRef e in World.Enemies(o.Self, c, r).Take(12))
            {
                // The start positions are kept so Finish can move each unit back to where it stood
                // at cast time.
                t.start[e] = e.Position;
                WebStatus.For(e).SnareUntil = Time.time + seconds;
            }
            t.ring = MarvelVfx.Rune(c + Vector3.up * 0.1f, Quaternion.Euler(90f, 0f, 0f),
                r, new Color(0.2f, 1f, 0.5f), seconds);
            t.ring2 = MarvelVfx.Rune(c + Vector3.up * 2.4f, Quaternion.Euler(90f, 30f, 0f),
                r * 0.7f, new Color(0.2f, 1f, 0.5f), seconds);
            HeroAudio.Play(HeroSound.Rewind, c, 0.55f, 0.8f);
            return t;
        }

        private void FixedUpdate()
        {
            if (!World.InBattle || Time.time >= end || !owner || !owner.Live) { Finish(); return; }
            float slow = Mathf.Lerp(0.82f, 0.55f, (strength - 1f) / 2f);
            foreach (KeyValuePair<UnitRef, Vector3> s in start)
                if (s.Key != null && s.Key.Alive)
                    foreach (Rigidbody b in s.Key.Bodies)
                        if (b && !b.isKinematic) { b.velocity *= slow; b.angularVelocity *= slow; }
            ProjectileTracker.Refresh();
            foreach (FlightRef f in ProjectileTracker.Flights)
            {
                if (!f.Transform || !f.Body || f.Body.isKinematic) continue;
                // Instance IDs mark reversed projectiles so a projectile isn't flipped again on
                // the next step and sent back toward its target.
                if (reversed.Contains(f.Transform.GetInstanceID())) continue;
                // Projectiles without an owner are treated as hostile and reversed.
                if (f.Owner != null && f.Owner.Team == owner.Self.Team) continue;
                if ((f.Transform.position - center).sqrMagnitude > radius * radius) continue;
                f.Body.velocity = -f.Body.velocity;
                reversed.Add(f.Transform.GetInstanceID());
                ProjectilesReversed++;
                MarvelVfx.Wisps(f.Transform.position, new Color(0.2f, 1f, 0.5f, 0.8f), 3, 0.2f, 0.6f);
            }
        }

        private void Finish()
        {
            // The rewind happens only on a normal expiry with the owner alive in battle; otherwise
            // the field just ends.
            if (owner && owner.Live && World.InBattle)
                foreach (KeyValuePair<UnitRef, Vector3> s in start)
                {
                    if (s.Key == null || !s.Key.Alive) continue;
                    // Units that moved no more than 0.5 units (squared 0.25) stay put.
                    if ((s.Key.Position - s.Value).sqrMagnitude <= 0.25f) continue;
                    Vector3 back = s.Value - s.Key.Position;
                    foreach (Rigidbody b in s.Key.Bodies)
                        if (b) { b.position += back; b.velocity = Vector3.zero; }
                    Rewound++;
                    MarvelVfx.Wisps(s.Value + Vector3.up, new Color(0.2f, 1f, 0.5f, 0.8f), 6, 0.4f, 0.8f);
                }
            start.Clear();
            MarvelVfx.End(ring); MarvelVfx.End(ring2);
            Destroy(gameObject);
        }
    }

    public sealed class AstralProjection : MonoBehaviour
    {
        private StrangeController owner;
        private Transform spirit;
        private float end, nextBolt;
        internal static int Casts, Bolts;

        /// <summary>
        /// True while the spirit transform exists; End sets it to null.
        /// </summary>
        internal bool Active { get { return spirit; } }

        internal static AstralProjection Begin(StrangeController o, float seconds)
        {
            AstralProjection a = o.gameObject.AddComponent<AstralProjection>();
            a.owner = o; a.end = Time.time + seconds;
            Casts++;
            HeroProps props = HeroProps.Get("StrangeProps.bin");
            // Every material slot of the prop gets the owner's astral material.
            Material[] mats = Enumerable.Repeat(o.Visual.AstralMaterial, props.Materials.Length).ToArray();
            a.spirit = props.Part("AstralFigure", null, 1f, mats).transform;
            a.spirit.position = o.Self.Position - Vector3.up * 0.8f * o.Self.Scale;
            a.spirit.localScale = Vector3.one * o.Self.Scale;
            a.spirit.gameObject.AddComponent<StrangeImmunity>();
            HeroAudio.Play(HeroSound.Awaken, o.Self.Position, 0.35f, 1.6f);
            return a;
        }

        private void Update()
        {
            if (!owner || !owner.Live || !World.InBattle || Time.time >= end) { End(); return; }
            UnitRef target = owner.Target;
            float k = owner.Self.Scale;
            // With a live target, the spirit hovers 4k from it on the owner's side and 1.2k up;
            // otherwise it hovers 2k above the owner. It moves at 7 units per second.
            Vector3 anchor = target != null && target.Alive
                ? target.Position + (owner.Self.Position - target.Position).normalized * 4f * k + Vector3.up * 1.2f * k
                : owner.Self.Position + Vector3.up * 2f * k;
            spirit.position = Vector3.MoveTowards(spirit.position, anchor, 7f * Time.deltaTime);
            if (target != null)
                spirit.rotation = Quaternion.Slerp(spirit.rotation,
                    Quaternion.LookRotation(UnitRef.Flat(target.Position - spirit.position).normalized
                        + Vector3.forward * 0.001f), Time.deltaTime * 5f);
            if (Time.frameCount % 5 == 0)
                MarvelVfx.Wisps(spirit.position + Vector3.up * k, new Color(0.55f, 0.85f, 1f, 0.7f),
                    1, 0.4f * k, 0.8f);
            if (target == null || !target.Alive || Time.time < nextBolt) return;
            if (Vector3.Distance(spirit.position, target.Position) >= 9f * k) return;
            // The bolt interval is 0.7 s, or 0.28 s awakened; damage is 45 × 1.5 = 67.5, or 3375
            // awakened.
            nextBolt = Time.time + 0.7f / (owner.Awakened ? 2.5f : 1f);
            target.Damage(StrangeRules.MagicDamage(45f, owner.Awakened), (target.Position - spirit.position).normalized, owner.Self);
            Bolts++;
            NativeTabsVfx.Arc(spirit.position + Vector3.up * k,
                target.Torso ? target.Torso.position : target.Position, 0.05f, 0.18f);
        }

        internal void End()
        {
            if (spirit)
            {
                MarvelVfx.Wisps(spirit.position + Vector3.up, new Color(0.55f, 0.85f, 1f, 0.8f), 10, 0.5f, 1f);
                Destroy(spirit.gameObject);
            }
            spirit = null;
            Destroy(this);
        }

        private void OnDestroy()
        {
            // Covers removal other than End, which has already destroyed the spirit and cleared
            // the reference.
            if (spirit) Destroy(spirit.gameObject);
        }
    }

    public sealed class StrangeIllusion : MonoBehaviour
    {
        internal UnitRef Self;
        internal StrangeController Owner;
        private float end;
        private bool done;
        private float born = -1f;
        private UnityEngine.Object copy;
        internal static int Alive, Created;

        internal static UnitRef Spawn(StrangeController o, UnityEngine.Object blueprint,
            Vector3 at, Vector3 facing, float seconds)
        {
            if (!blueprint || !LokiBattleLifecycle.Available()) return null;
            UnityEngine.Object clone = null;
            Component spawned = null;
            try
            {
                // The blueprint is cloned so its stats can be changed without touching the source;
                // the clone is kept in copy and destroyed with the illusion.
                clone = UnityEngine.Object.Instantiate(blueprint);
                clone.name = "Marvel_Strange_ImageOfIkonn";
                R.Set(clone, "health", 160f);
                R.Set(clone, "damageMultiplier", 0.15f);
                R.Set(clone, "m_props", new GameObject[0]);
                spawned = SymbioteInfection.SpawnFrom(clone, at, facing, o.Self.Team, 1f);
                // Throwing here sends a failed spawn through the catch, so its cleanup runs and
                // null is returned.
                if (!spawned) throw new InvalidOperationException("no unit");
                UnitRef one = World.Get(spawned);
                StrangeIllusion i = spawned.gameObject.AddComponent<StrangeIllusion>();
                i.Self = one;
                i.Owner = o;
                i.end = Time.time + seconds;
                spawned.gameObject.AddComponent<StrangeImmunity>();
                Alive++;
                Created++;
                LokiNativeUnits.RemoveVictoryMember(one);
                WobblerWardrobe.Capture(one).Use(WobblerForm.DoctorStrange, 1.0f);
                MarvelVfx.Wisps(at + Vector3.up, new Color(1f, 0.7f, 0.3f, 0.8f), 8, 0.5f, 0.8f);
                i.copy = clone;
                return one;
            }
            catch (Exception e)
            {
                // Retires whatever was spawned and destroys the clone, so a refused spawn leaves
                // no half-built unit.
                if (spawned) LokiBattleLifecycle.Retire(spawned, true);
                if (clone) UnityEngine.Object.Destroy(clone);
                Launcher.WarnOnce("strange_illusion", "Images of Ikonn spawn refused: " + e.GetBaseException().Message);
                return null;
            }
        }

        private void Update()
        {
            if (done) return;
            if (!World.InBattle || Self == null || !Self.Alive || !Owner || !Owner.Live
                || Time.time >= end) { Dispel(); return; }
            if (born < 0f) born = Time.time;
            // For the first 2.5 s after the first Update the call runs every frame, then on every
            // 30th frame; exceptions from it are swallowed.
            if (Time.time - born >= 2.5f && Time.frameCount % 30 != 0) return;
            try { LokiNativeUnits.RemoveVictoryMember(Self); } catch { }
        }

        private void Dispel()
        {
            // done makes Dispel run only once and keeps OnDestroy from counting the same illusion
            // off Alive again.
            if (done) return;
            done = true;
            Alive = Math.Max(0, Alive - 1);
            if (Self != null && Self.Unit)
            {
                MarvelVfx.Butterflies(Self.Position + Vector3.up, Vector3.up, 8,
                    new Color(1f, 0.7f, 0.3f), 1.0f);
                LokiBattleLifecycle.Retire(Self.Unit, true);
            }
            if (copy) UnityEngine.Object.Destroy(copy);
        }

        private void OnDestroy()
        {
            // Counts the illusion off Alive only if Dispel didn't; Alive never drops below 0.
            if (!done) { done = true; Alive = Math.Max(0, Alive - 1); }
            if (copy) UnityEngine.Object.Destroy(copy);
        }
    }

    /// <summary>
    /// Match decides whether a component applies and Neutralize acts on it; Uses is a counter, and
    /// Transmute defaults to true.
    /// </summary>
    internal sealed class TransmutationAdapter
    {
        internal string Name;
        internal Func<Component, bool> Match;
        internal Action<Component> Neutralize;
        internal int Uses;
        internal bool Transmute = true;
    }
}
