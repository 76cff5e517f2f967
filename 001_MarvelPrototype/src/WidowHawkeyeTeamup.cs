/*
 * Runs a Black Widow and Hawkeye team-up: Hawkeye fires a shock arrow at an enemy while Widow runs
 * in, and after the hit she chains up to two takedowns on nearby enemies. Begin reserves Hawkeye.
 * Each tick Valid checks the pair and, once the arrow has landed, swaps a dead target for the
 * nearest unused one. FixedUpdate times the draw and the shot, Impact deals the area damage, and
 * Cancel tears everything down once.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class WidowHawkeyeTeamup : WidowTeamScene
    {
        private HawkeyeController hawk;
        private HawkeyeArrow arrow;
        private bool fired, impact;
        /// <summary>
        /// Ids of enemies already taken down, so the chain never picks the same unit twice.
        /// </summary>
        private readonly HashSet<int> used = new HashSet<int>();
        private float landed, hawkHP;
        private WidowTakedown takedown;
        private int chain;

        internal bool Begin(BlackWidowCombatAI w, HawkeyeController h)
        {
            UnitRef first = WidowHawkeyeDefinition.TargetFor(w);
            if (first == null || !h.BeginWidowTeam(first)) return false;
            hawk = h;
            hawkHP = R.Get(h.Self.Data, "health", h.Self.Health);
            return BeginWidow(w, first, 4.1f);
        }

        private bool Valid()
        {
            if (!ValidWidow(false) || !hawk || !hawk.Interacting || !WidowInteractionDefinition.Clear(hawk.Self) ||
                R.Get(hawk.Self.Data, "health", hawkHP) <= hawkHP - 140f ||
                Vector3.Distance(hawk.Self.Position, Widow.Self.Position) >= 19f) return false;
            // A lost target ends the scene before the arrow hits. Afterwards the running takedown
            // is stopped and the nearest unused enemy within 5 that WidowTakedown.Can accepts is
            // chosen, so calling Valid can change the target.
            if (target == null || !target.Alive)
            {
                if (!impact) return false;
                if (takedown) takedown.Stop();
                takedown = null;
                target = World.Enemies(Widow.Self, Widow.Self.Position, 5f)
                    .Where(u => !used.Contains(u.Id) && WidowTakedown.Can(Widow, u))
                    .OrderBy(u => (u.Position - Widow.Self.Position).sqrMagnitude)
                    .FirstOrDefault();
            }
            return target != null;
        }

        private void Update() { if (!Valid()) Cancel(); }

        private void FixedUpdate()
        {
            if (!Valid()) { Cancel(); return; }
            Widow.Face(target.Position);
            Widow.Motor.Hold(Widow.Facing, 1f, !takedown, 0f);
            Widow.Motor.Hands(Widow.Facing);
            float t = Time.time - start;
            // The draw ramps from 0 to 1 over 0.24 s, giving 0.5 at 0.12 s, and the arrow leaves
            // at 0.27 s.
            hawk.DrawPose(Mathf.Clamp01(t / .24f)); hawk.Visual.Align();
            if (!fired && t > .27f)
            {
                fired = true;
                Vector3 aim = BlackWidowCombatAI.Aim(target);
                arrow = hawk.Arrows.Fire(HawkeyeArrowKind.Shock, aim, Impact, null);
                if (!arrow) { Cancel(); return; }
                hawk.Clock.Fired(HawkeyeArrowKind.Shock, Time.time);
            }
            if (!impact) { Widow.Motor.Drive(Widow.Facing, 3.5f, target); Widow.Motor.Gait(Widow.Facing, 3.5f, 1f, false); }
            else if (takedown && Time.time - landed < 1.30f) takedown.Step();
            else
            {
                if (takedown) { takedown.Stop(); takedown = null; }
                // Each takedown runs for 1.30 s from landed. chain caps the sequence at two: the
                // first takedown leaves chain at 1 and another is started, the second leaves it at
                // 2, and the next pass cancels.
                if (chain >= 2) { Cancel(); return; }
                UnitRef next = World.Enemies(Widow.Self, Widow.Self.Position, 5f)
                    .Where(u => !used.Contains(u.Id) && WidowTakedown.Can(Widow, u))
                    .OrderBy(u => (u.Position - Widow.Self.Position).sqrMagnitude).FirstOrDefault();
                if (next == null) { Cancel(); return; }
                target = next; Widow.Face(target.Position);
                // Only a target within 2.8 scaled units is grabbed. A farther one is approached at
                // speed 7 and rechecked next tick.
                if (Vector3.Distance(Widow.Self.Position, target.Position) < 2.8f * Widow.Self.Scale)
                {
                    used.Add(next.Id); chain++; landed = Time.time;
                    takedown = Widow.gameObject.AddComponent<WidowTakedown>();
                    if (!takedown.Begin(Widow, next, WidowAttack.BiteGrapple)) { takedown.Stop(); takedown = null; }
                }
                else { Widow.Motor.Drive(Widow.Facing, 7f, target); Widow.Motor.Gait(Widow.Facing, 7f, 1f, false); }
            }
            Widow.Visual.Align(); Widow.Motor.Limit();
        }

        private void Impact(Collider c, Vector3 point, Vector3 normal)
        {
            // Ignores hits on colliders World.Get maps to nothing. Up to six enemies within 2.6 of
            // the point that have a clear path each take 16 damage and a 0.80 shock.
            if (!Valid() || World.Get(c) == null) return;
            impact = true; landed = Time.time;
            foreach (UnitRef u in World.Enemies(Widow.Self, point, 2.6f).Take(6).ToArray())
                if (World.ClearPath(Widow.Self, point, u.Position, u, true))
                {
                    u.Damage(16f, Vector3.up, hawk.Self);
                    WidowShock.Apply(u, hawk.Self, 0.80f);
                    WidowEffects.Arc(point, BlackWidowCombatAI.Aim(u), .18f, .018f);
                }
            Widow.Visual.Switch(WidowWeapon.Unarmed);
            Widow.Motor.Jump(Widow.Facing, 4.5f, 1.8f);
        }

        public override void Cancel()
        {
            if (ended) return; ended = true;
            // Stops the arrow and the takedown before Hawkeye is released, so neither keeps acting
            // for the ended scene.
            if (arrow) arrow.Cancel(); arrow = null;
            if (takedown) takedown.Stop(); takedown = null;
            if (hawk) hawk.EndTeam();
            RecoverWidow();
        }

        private void OnDisable() { Cancel(); }
        private void OnDestroy() { Cancel(); }
    }
}
