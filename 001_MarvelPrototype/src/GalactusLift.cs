/*
 * Drags a victim toward Focus for a time-limited hold by steering its body velocities. Create
 * takes ability control, adds a physics override and suspends balance. Step is called repeatedly
 * and returns false once the bind is over, at which point the caller should call Release. Stream
 * and HideStream draw and free a pooled line from the victim to a given point. Release is
 * idempotent and restores the shared status.
 */
using System;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>
    /// The abduction bind: the victim is hauled to and held at <see cref="Focus"/> by smoothly
    /// steering the velocity of its bodies toward that point while damping their spin. Balance is
    /// suspended for the duration and the bind expires after nine seconds.
    /// </summary>
    internal sealed class GalactusLift
    {
        internal UnitRef Victim;
        internal UnitRef Owner;
        internal Vector3 Focus;
        internal float HeldRadius = 4f;
        internal bool Held;
        private SpiderAbilityControl control;
        private WebStatus status;
        private GalactusLine line;
        private bool released;
        private float start;

        internal static GalactusLift Create(UnitRef owner, UnitRef v)
        {
            var l = new GalactusLift { Victim = v, Owner = owner, start = Time.time,
                Focus = v.Position, control = SpiderAbilityControl.For(v) };
            l.control.Acquire(false);
            l.status = WebStatus.For(v);
            l.status.PhysicsOverrides++;
            l.status.SuspendBalance(8f);
            return l;
        }

        internal bool Step()
        {
            if (released || Victim == null || !Victim.Alive || Owner == null || !Owner.Alive
                || Time.time - start > 9f) return false;
            var delta = Focus - Victim.Position;
            var dist = delta.magnitude;
            // The hold radius is the larger of HeldRadius and 1.5 × body width, so a 4 m wide
            // victim counts as held within 6 m.
            Held = dist < Mathf.Max(HeldRadius, BodySize.Of(Victim).x * 1.5f);
            // The target velocity is twice the offset, capped at 18 m/s: 5 m away gives 10 m/s,
            // and 20 m away gives 18.
            var v = Vector3.ClampMagnitude(delta * 2f, 18f);
            foreach (var b in Victim.Bodies)
                if (b && !b.isKinematic)
                {
                    // Each call moves a quarter of the way toward the target velocity and cuts
                    // spin by 10%.
                    b.velocity = Vector3.Lerp(b.velocity, v, 0.25f);
                    b.angularVelocity *= 0.9f;
                }
            return true;
        }

        internal void Stream(Vector3 eyes, float u)
        {
            if (line == null)
                line = GalactusFx.Acquire(new Color(0.5f, 0.75f, 1f, 0.75f), 0.02f, 2);
            if (line != null && Victim.Unit)
            {
                GalactusFx.Segment(line, Victim.Torso ? Victim.Torso.position : Victim.Position, eyes);
                // u maps linearly to a width between 0.25 and 0.75.
                line.Line.widthMultiplier = 0.25f + 0.5f * u;
            }
        }

        internal void HideStream()
        {
            GalactusFx.Release(line);
            line = null;
        }

        internal void Release()
        {
            if (released) return;
            released = true;
            HideStream();
            if (control) control.Release(false);
            control = null;
            if (status)
            {
                status.PhysicsOverrides = Math.Max(0, status.PhysicsOverrides - 1);
                status.ResumeBalance();
            }
            status = null;
        }
    }
}
