/*
 * Runs a Black Widow and Captain America team-up: Captain throws his shield at a distant enemy,
 * and Widow kicks off it toward that enemy. The definition checks both characters and picks the
 * target. Start hands Begin to Create, and Begin marks Captain as interacting. Each physics tick
 * rechecks Valid, throws the shield after 0.12 s, steers Widow's right foot onto it, then launches
 * her and runs the kick. Cancel does its work once, however it is reached.
 */
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class WidowCaptainDefinition : WidowInteractionDefinition
    {
        public override string Name { get { return "WIDOW_CAP_TEAMUP"; } }
        public override MarvelCharacterID First { get { return MarvelCharacterID.BlackWidow; } }
        public override MarvelCharacterID Second { get { return MarvelCharacterID.CaptainAmerica; } }
        public override bool Allied { get { return true; } }
        public override float Cooldown { get { return 30f; } }
        internal override float MaxDistance { get { return 3.4f; } }

        /// <summary>
        /// Picks the nearest enemy within 17 units that is more than 5 away and has a clear path,
        /// so the kick-off has room to travel. With clear enemies at 4, 8 and 12, the one at 4 is
        /// dropped and the one at 8 is returned. Null means no team-up.
        /// </summary>
        internal static UnitRef TargetFor(BlackWidowCombatAI w)
        {
            return World.Enemies(w.Self, w.Self.Position, 17f)
                .Where(u => Vector3.Distance(u.Position, w.Self.Position) > 5f &&
                            World.ClearPath(w.Self, w.Self.Position, u.Position, u, true))
                .OrderBy(u => (u.Position - w.Self.Position).sqrMagnitude).FirstOrDefault();
        }

        public override bool Eligible(MarvelCharacter a, MarvelCharacter b)
        {
            BlackWidowCombatAI w = a.GetComponent<BlackWidowCombatAI>();
            CaptainController c = b.GetComponent<CaptainController>();
            return w && w.Ready && Time.time >= w.TeamReady && c && c.Free && !c.Interacting &&
                !c.MjolnirMode && c.Shield && c.Shield.OnArm && WidowInteractionDefinition.Clear(c.Self) &&
                w.Motor.Grounded && TargetFor(w) != null;
        }

        public override MarvelInteractionScene Start(GameObject host, MarvelCharacter a, MarvelCharacter b)
        {
            return WidowInteractionDefinition.Create<WidowCaptainTeamup>(host,
                s => s.Begin(a.GetComponent<BlackWidowCombatAI>(), b.GetComponent<CaptainController>()));
        }
    }

    public sealed class WidowCaptainTeamup : WidowTeamScene
    {
        private CaptainController cap;
        private bool thrown, boosted;
        private WidowTeamHit kick;
        private float capHP;

        internal bool Begin(BlackWidowCombatAI w, CaptainController c)
        {
            UnitRef first = WidowCaptainDefinition.TargetFor(w);
            // The target is checked before Captain is put into the special state, so a missing
            // target leaves him untouched. capHP is the baseline Valid compares against.
            if (first == null || !c.Enter(CaptainState.SpecialInteraction, 2.4f)) return false;
            cap = c; c.Interacting = true; capHP = R.Get(c.Self.Data, "health", c.Self.Health);
            kick = new WidowTeamHit(w);
            return BeginWidow(w, first, 2.3f);
        }

        private bool Valid()
        {
            // Ends the scene once the value read against capHP is more than 170 below the
            // baseline, the shield body is gone, or the two are 22 or more apart.
            return ValidWidow(true) && cap && cap.Interacting && WidowInteractionDefinition.Clear(cap.Self) &&
                cap.Shield && cap.Shield.Body &&
                R.Get(cap.Self.Data, "health", capHP) >= capHP - 170f &&
                Vector3.Distance(cap.Self.Position, Widow.Self.Position) < 22f;
        }

        private void Update() { if (!Valid()) Cancel(); }

        private void FixedUpdate()
        {
            if (!Valid()) { Cancel(); return; }
            float t = Time.time - start;
            Widow.Face(target.Position);
            Widow.Motor.Hold(Widow.Facing, 1f, false, 0f);
            Widow.Motor.Hands(Widow.Facing);
            if (!thrown && t > .12f)
            {
                thrown = cap.Shield.Throw(target);
                if (!thrown) { Cancel(); return; }
                // Aims Widow at where the shield will be 0.13 s ahead, reached over 0.23 s. With
                // the shield 2.3 ahead and still, v is 10 horizontally, clamped to 8, plus 3.1
                // upward for the hop.
                Vector3 v = (cap.Shield.Body.position + cap.Shield.Body.velocity * .13f - Widow.Self.Position) / .23f;
                Widow.Self.AddVelocity(Vector3.ClampMagnitude(UnitRef.Flat(v), 8f) + Vector3.up * 3.1f, 9f);
            }
            if (thrown && !boosted)
            {
                Rigidbody foot = Widow.Motor.FootR;
                if (!foot) { Cancel(); return; }
                Vector3 hit = cap.Shield.Collider.ClosestPoint(Widow.Motor.Point(foot));
                Widow.Motor.Pose(foot, hit, 170f);
                // The boost needs, after 0.16 s, the foot within 0.17 of the shield surface and
                // the body within 1.5 of the shield, both scaled. With no contact by 0.73 s the
                // scene gives up.
                if (Vector3.Distance(hit, Widow.Motor.Point(foot)) < .17f * Widow.Self.Scale && t > .16f &&
                    Vector3.Distance(Widow.Self.Position, cap.Shield.Body.position) < 1.5f * Widow.Self.Scale)
                {
                    boosted = true;
                    Widow.Self.AddVelocity(Widow.Facing * 9f + Vector3.up * 1.3f, 10f);
                    if (!cap.Shield.Body.isKinematic) cap.Shield.Body.AddForce(-Widow.Facing * .8f, ForceMode.VelocityChange);
                    WidowEffects.Impact(hit);
                }
                else if (t > .73f) { Cancel(); return; }
            }
            if (boosted) { Widow.Motor.Pose(Widow.Motor.FootR, BlackWidowCombatAI.Aim(target), 175f); Widow.Motor.Gait(Widow.Facing, 0f, .72f, true); kick.Step(90f, false); }
            Widow.Visual.Align(); Widow.Motor.Limit();
        }

        public override void Cancel()
        {
            // ended makes Cancel act once, since Update, FixedUpdate, OnDisable and OnDestroy can
            // each reach it. The shield is recalled only if it is off Captain's arm.
            if (ended) return; ended = true;
            if (cap)
            {
                cap.Interacting = false;
                if (cap.Shield && !cap.Shield.OnArm) cap.Shield.Recall();
                cap.Finish();
            }
            RecoverWidow();
        }

        private void OnDisable() { Cancel(); }
        private void OnDestroy() { Cancel(); }
    }
}
