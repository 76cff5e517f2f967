/*
 * Defines Venom's combat numbers as pure static rules and builds his visuals on a unit. VenomRules
 * turns masses, health, distances and text into yes/no checks, durations, damage and heal amounts,
 * guarding each formula against non-finite input. VenomMaul redraws a tube mesh each frame from a
 * hand to a spiked fist, following its Hand, Fist, Bend and Growth fields. VenomVisual must
 * receive Build before its LateUpdate does any work; it then owns the tendrils, tongue, talons and
 * maul it created, animates them while the unit lives, and destroys them with itself.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MarvelPrototype {
    // Pure rules for Venom, so combat math is unit-testable without the game.
    internal static class VenomRules {
        internal const float Health = 3800f;
        internal const float Cost = 5600f;
        internal const float Speed = 1.35f;
        internal const float Mass = 1.8f;
        internal const float Size = 1.1f;         // Scaled slightly bulkier than an average human
        internal const float MaxSpeed = 12.5f;
        internal const float MaxUp = 9.5f;
        internal const float ClimbSpeed = 3.0f;
        // Symbiote regeneration: a constant rate in combat, and a faster one once he has gone
        // CalmDelay seconds without taking damage.
        internal const float RegenCombat = .010f;     // ~1% of maximum per second even in open combat
        internal const float RegenCalm = .022f;       // ~2.2% per second once undamaged for CalmDelay
        internal const float CalmDelay = 3.5f;        // Seconds without taking damage before the calm rate
        internal const float DisruptSeconds = 3.5f;   // Flame suspends reconstitution
        internal const float SonicDisruptSeconds = 4.5f; // Sonic attacks disrupt reconstitution longer than flame

        // Quadrupedal run kicks in past this distance from the target.
        internal const float QuadrupedDistance = 9f;
        internal const float ClawReach = 1.7f;
        /// <summary>
        /// Grab and leap apply only between these minimum and maximum distances.
        /// </summary>
        internal const float GrabMin = 3.2f, GrabMax = 9.5f;
        internal const float LeapMin = 5f, LeapMax = 15f;
        internal const float BarrageRadius = 7.5f;
        internal const float RoarRadius = 9f;
        internal const float DevourHeal = .45f;   // Fraction of Devour damage healed back
        // Symbiote Maul parameters.
        internal const float MaulRange = 11f, MaulMinRange = 2.2f, MaulRadius = 3.8f;
        internal const float MaulWindup = .6f, MaulStrike = .85f;
        internal const int MaxTendrils = 6;

        /// <summary>
        /// Falls off linearly from the centre to the radius and maps onto .35 to 1; distance 1.9
        /// with radius 3.8 gives falloff .5 and a result of .675, anything at or past the radius
        /// gives .35, and a radius of zero or less gives 0.
        /// </summary>
        internal static float MaulFalloff(float distance, float radius) {
            if(radius<=0f) return 0f;
            var falloff=Math.Max(0,Math.Min(1,1-distance/radius));
            return (float)falloff*.65f+.35f;
        }

        internal static bool Finite(float v){return !float.IsNaN(v)&&!float.IsInfinity(v);}

        /// <summary>
        /// True for invalid input, a self mass of zero or less, a target more than 1.6 times
        /// heavier, or a size ratio above 1.5; a target of mass 3 against 1.8 gives 1.67, so Venom
        /// pulls himself.
        /// </summary>
        internal static bool PullSelf(float targetMass,float selfMass,float sizeRatio){
            return !Finite(targetMass) || !Finite(selfMass) || selfMass<=0f ||
                (targetMass/selfMass)>1.6f || !Finite(sizeRatio) || sizeRatio>1.5f;
        }

        /// <summary>
        /// A ratio of exactly .75 still lifts, for example 1.35 against 1.8.
        /// </summary>
        internal static bool CanLift(float targetMass,float selfMass){
            return Finite(targetMass) && Finite(selfMass) && selfMass>0f && (targetMass/selfMass)<=.75f;
        }

        internal static bool Latch(float sizeRatio){
            return Finite(sizeRatio) && sizeRatio>=ClawReach;
        }

        // Seconds of fear: healthier, heavier targets and heroes fear him less; short fears are dropped.
        internal static float FearSeconds(float targetHp,float massRatio,bool hero){
            if(!Finite(targetHp) || !Finite(massRatio)) return 0;
            // Example: 1750 hp, mass ratio 1.25, not a hero gives .3+.2=.5 strength, so 1.4
            // seconds; a strength above 1 makes seconds negative, which the check below turns into
            // 0.
            float strength=Math.Min(1,targetHp/3500f)*MaulWindup+
                Math.Min(1,massRatio/2.5f)*.4f+(hero?.25f:0);
            float seconds=2.8f*(1-strength);
            // Negative health lowers strength and pushes seconds above 2.8, so the result is
            // capped at 2.8.
            return seconds>=.35f?Math.Min(2.8f,seconds):0;
        }

        internal static bool Topples(float targetHp,float massRatio){return Finite(targetHp) && Finite(massRatio) && targetHp<900f && massRatio<1.2f;}

        /// <summary>
        /// Moves with no case here, such as Roar and WallClimb, deal 0; Cooldown falls back to 1
        /// second and Duration to .5.
        /// </summary>
        internal static float Damage(VenomMove m) {
            switch(m) {
                case VenomMove.Claws: return 70f;
                case VenomMove.ClawFlurry: return 48f;
                case VenomMove.SymbioteGrab: return 60f;
                case VenomMove.PredatorLeap: return 120f;
                case VenomMove.TendrilBarrage: return 55f;
                case VenomMove.Devour: return 260f;
                case VenomMove.WallPounce: return 140f;
                case VenomMove.SymbioteMaul: return 420f;
                default: return 0f;
            }
        }

        internal static float Cooldown(VenomMove m) {
            switch(m) {
                case VenomMove.Claws: return .32f;
                case VenomMove.ClawFlurry: return 3.5f;
                case VenomMove.SymbioteGrab: return 5.5f;
                case VenomMove.PredatorLeap: return 6f;
                case VenomMove.TendrilBarrage: return 8f;
                case VenomMove.Devour: return 9f;
                case VenomMove.Roar: return 13f;
                case VenomMove.WallClimb: return 7f;
                case VenomMove.WallPounce: return 1f;
                case VenomMove.SymbioteMaul: return 8.5f;
                default: return 1f;
            }
        }

        internal static float Duration(VenomMove m) {
            switch(m) {
                case VenomMove.Claws: return .46f;
                case VenomMove.ClawFlurry: return 1.1f;
                case VenomMove.SymbioteGrab: return 1.9f;
                case VenomMove.PredatorLeap: return 1.3f;
                case VenomMove.TendrilBarrage: return 1.4f;
                case VenomMove.Devour: return 1.5f;
                case VenomMove.Roar: return 1.6f;
                case VenomMove.WallClimb: return 4f;
                case VenomMove.WallPounce: return 1.1f;
                case VenomMove.SymbioteMaul: return 1.9f;
                default: return .5f;
            }
        }

        internal static bool NeedsSymbiote(VenomMove m) { return m == VenomMove.SymbioteMaul || m == VenomMove.SymbioteGrab || m == VenomMove.TendrilBarrage || m == VenomMove.WallClimb || m == VenomMove.Devour; }
        /// <summary>
        /// Returns the chosen rate times maxHp, for example 3800 gives 83.6 when calm and 38 in
        /// combat; it returns 0 when disrupted, at zero or full health, or on invalid input, and a
        /// non-finite sinceDamage uses the combat rate.
        /// </summary>
        internal static float Regen(float maxHp, float hp01, float sinceDamage, bool disrupted) {
            if(disrupted || !Finite(maxHp)||maxHp<=0f||!Finite(hp01)||hp01<=0f||hp01>=1f) return 0f;
            return ((Finite(sinceDamage) && sinceDamage>=CalmDelay)?RegenCalm:RegenCombat)*maxHp;
        }
        // Devour heals a fraction of what it deals.
        internal static float DevourHealAmount(float damageDealt) {
            if(!Finite(damageDealt)||damageDealt<=0f) return 0f;
            // Example: a full Devour of 260 heals 117.
            return damageDealt*DevourHeal; }

        internal static VenomWeakness Classify(string text) {
            if(string.IsNullOrEmpty(text)) return VenomWeakness.None;
            // Fire words are checked before sonic words, so text that matches both counts as Fire;
            // the matching is an ordinal, case-sensitive substring test.
            foreach(string k in new[]{"fire","flame","burn","candle","lava","inferno","magma","torch","molotov","dragon"}) if(text.Contains(k)) return VenomWeakness.Fire;
            foreach(string k in new[]{"shout","sonic","scream","banshee","thunderclap","thunder clap","sound","bard","horn"}) if(text.Contains(k)) return VenomWeakness.Sonic;
            return VenomWeakness.None;
        }
        internal static float DisruptFor(VenomWeakness w) {
            switch(w) {
                case VenomWeakness.Sonic: return SonicDisruptSeconds;
                case VenomWeakness.Fire: return DisruptSeconds;
                default: return 0f;
            }
        }

        // Only near-vertical surfaces of real height are climbable.
        internal static bool Climbable(float normalY,float height,float scale) { return Finite(normalY) && Finite(height) && Math.Abs(normalY)<.35f && height>1.2f*scale && height<14f*scale; }
    }

    // Tube from the hand to a spiked fist mass, bent through a control point.
    internal sealed class VenomMaul : MonoBehaviour {
        /// <summary>
        /// The mesh has (16+1)×10=170 vertices, one ring for each end of every segment.
        /// </summary>
        private const int Segs = 16;
        private const int Ring = 10;
        internal Transform Hand;
        internal Vector3 Fist;
        internal Vector3 Bend;
        internal float Growth;
        internal bool Visible;
        internal float FistRadius = .75f;
        private Mesh mesh;
        private MeshRenderer tube;
        private Transform mass;
        private readonly Transform[] spikes=new Transform[7];
        /// <summary>
        /// This one buffer is refilled and uploaded every frame instead of being reallocated.
        /// </summary>
        private readonly Vector3[] verts=new Vector3[(Segs+1)*Ring];

        internal static VenomMaul Create(HeroProps props,Material skin) {
            var go=new GameObject("Marvel_Venom_SymbioteMaul");
            var maul=go.AddComponent<VenomMaul>();
            maul.mesh=new Mesh{name="Marvel_Venom_Maul"};
            maul.mesh.MarkDynamic();
            var tris=new List<int>();
            // Each quad becomes two triangles, and (r+1)%Ring joins the last column to the first
            // to close the tube; 16×10 quads give 960 indices.
            for(int s=0;s<Segs;s++) for(int r=0;r<Ring;r++) {
                int a=s*Ring+r, b=s*Ring+(r+1)%Ring, c=a+Ring, d=b+Ring;
                tris.AddRange(new[]{a,c,b,b,c,d});
            }
            // Vertices are assigned before triangles, so the indices are in range when Unity
            // checks them.
            maul.mesh.vertices=maul.verts;
            maul.mesh.triangles=tris.ToArray();
            go.AddComponent<MeshFilter>().sharedMesh=maul.mesh;
            maul.tube=go.AddComponent<MeshRenderer>();
            maul.tube.sharedMaterial=skin;
            // The fist mass and seven talon spikes are parented under the maul, so hiding the maul
            // also hides them.
            maul.mass=props.Part("SymbioteMass").transform;
            maul.mass.SetParent(go.transform,false);
            for(int i=0;i<maul.spikes.Length;i++) {
                maul.spikes[i]=props.Part("Talon").transform; maul.spikes[i].SetParent(maul.mass,false);
            }
            go.SetActive(false);
            return maul;
        }

        private void LateUpdate() {
            // A maul that is visible but has shrunk to .01 or less keeps its last frame instead of
            // being deactivated.
            if(!Hand || !Visible || Growth<=.01f) {
                if(gameObject.activeSelf && (!Visible || !Hand)) gameObject.SetActive(false);
                return;
            }
            // The transform is reset because vertices are written in world space.
            transform.SetPositionAndRotation(Vector3.zero,Quaternion.identity);
            Vector3 root=Hand.position, tip=Fist, bend=Bend;
            float grow=Mathf.Clamp01(Growth);
            for(int s=0;s<=Segs;s++) {
                float t=s/(float)Segs;
                // Quadratic Bézier from hand through bend to fist, with along as its derivative;
                // at t=.5 the point is .25·root+.5·bend+.25·tip.
                Vector3 point=(1-t)*(1-t)*root+2*(1-t)*t*bend+t*t*tip;
                Vector3 along=2*(1-t)*(bend-root)+2*t*(tip-bend);
                if(along.sqrMagnitude<1e-6f) along=Vector3.forward;
                along.Normalize();
                // When the tangent is almost vertical, right is used as the reference so the cross
                // product stays well defined.
                Vector3 side=Vector3.Cross(along,Mathf.Abs(Vector3.Dot(along,Vector3.up))>.95f?Vector3.right:Vector3.up).normalized;
                Vector3 up=Vector3.Cross(along,side);
                // Widens from .07 at the hand to .55×FistRadius at the fist, scaled by growth,
                // with an 8% ripple; the default .75 gives about .41 at the tip.
                float radius=Mathf.Lerp(.07f,FistRadius*.55f,t*t)*grow*(1+.08f*Mathf.Sin(Time.time*9+s));
                for(int r=0;r<Ring;r++) {
                    float angle=r*Mathf.PI*2/Ring;
                    verts[s*Ring+r]=point+(side*Mathf.Cos(angle)+up*Mathf.Sin(angle))*radius;
                }
            }
            mesh.vertices=verts;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var dir=(tip-bend).sqrMagnitude>1e-6f?(tip-bend).normalized:Vector3.down;
            // The fist faces along the last leg from bend to tip, and looks down when the two
            // points meet.
            mass.SetPositionAndRotation(tip,Quaternion.LookRotation(dir,Mathf.Abs(dir.y)>.95f?Vector3.forward:Vector3.up));
            mass.localScale=Vector3.one*FistRadius*grow*9f;
            for(int p=0;p<spikes.Length;p++) {
                // Spike 0 points straight ahead, and the other six are spaced 60 degrees apart in
                // a ring.
                float angle=p*Mathf.PI*2/(spikes.Length-1);
                Vector3 at=p==0?Vector3.forward*.22f:new Vector3(Mathf.Cos(angle)*.2f,Mathf.Sin(angle)*.2f,.08f);
                spikes[p].localPosition=at;
                spikes[p].localRotation=Quaternion.LookRotation(at.normalized+Vector3.forward*.6f);
                spikes[p].localScale=Vector3.one*.9f;
            }
        }

        /// <summary>
        /// Only switches the object on; switching off happens in the next LateUpdate.
        /// </summary>
        internal void Show(bool on) {
            Visible=on;
            if(on && !gameObject.activeSelf) gameObject.SetActive(true);
        }

        private void OnDestroy() { if(mesh) Destroy(mesh); }
    }

    /// <summary>
    /// The order value 915 makes its LateUpdate run after scripts with a lower execution order.
    /// </summary>
    [DefaultExecutionOrder(915)]
    public sealed class VenomVisual : MonoBehaviour {
        internal UnitRef Self;
        private HeroProps props;
        internal readonly List<SymbioteTendril> Tendrils=new List<SymbioteTendril>();
        private readonly Transform[] talons=new Transform[10];
        private Transform tongue;
        private NativeHeroRig rig;
        private WobblerWardrobe art;
        private Material tendrilMaterial;
        private float mawOpen,mawWanted,pulse;
        private bool disposed;
        internal bool Disrupted;
        internal VenomMaul Maul;

        /// <summary>
        /// Gives Venom's look to the unit, creates a hidden maul and ten inactive talons, and
        /// attaches four tendrils whose offsets are converted into torso space; offsets scale with
        /// the unit, directions do not.
        /// </summary>
        internal void Build(UnitRef u) {
            Self = u;
            art = WobblerWardrobe.Capture(u);
            art.Use(WobblerForm.Venom, 1f);
            props = HeroProps.Get("VenomProps.bin");
            rig = NativeHeroRig.For(u);
            tendrilMaterial=props.Materials[0];
            // Created hidden; shown on demand.
            Maul = VenomMaul.Create(props,tendrilMaterial);
            tongue = props.Part("Tongue").transform; tongue.name = "Marvel_Venom_Tongue";
            for (int i=0;i<talons.Length;i++) {
                talons[i]=props.Part("Talon").transform; talons[i].name="Marvel_Venom_Talon"+i; talons[i].gameObject.SetActive(false);
            }
            var parent = rig.Torso ? rig.Torso.transform : u.Unit.transform;
            // Four tendrils around the torso.
            foreach (float[] t in new[]{ new[]{-.10f,.20f,-.16f,-.6f,.5f,-1f}, new[]{.10f,.20f,-.16f,.6f,.5f,-1f},
                                         new[]{-.22f,.25f,-.06f,-1f,.35f,-.4f}, new[]{.22f,.25f,-.06f,1f,.35f,-.4f} })
                Tendrils.Add(new SymbioteTendril(parent, parent.InverseTransformVector(new Vector3(t[0],t[1],t[2])*u.Scale),parent.InverseTransformDirection(new Vector3(t[3],t[4],t[5])),1.05f,.055f,tendrilMaterial,props));
        }

        internal SymbioteTendril Free() {
            // Idle or retracting tendrils are reused first, and new ones are added only up to
            // MaxTendrils.
            foreach (var t in Tendrils) if(t.Mode==TendrilMode.Idle || t.Mode==TendrilMode.Retract) return t;
            // Returns null when the list is full and every tendril is busy; new tendrils alternate
            // sides, so the fifth goes left and the sixth right.
            if(Tendrils.Count>=VenomRules.MaxTendrils) return null;
            var parent=rig.Torso?rig.Torso.transform:Self.Unit.transform;
            float side=Tendrils.Count%2==0?-1f:1f;
            var root=new SymbioteTendril(parent,parent.InverseTransformVector(new Vector3(side*.16f,.05f,.05f)*Self.Scale),parent.InverseTransformDirection(new Vector3(side,.1f,.6f)),1.25f,.05f,tendrilMaterial,props);
            Tendrils.Add(root); return root;
        }
        /// <summary>
        /// LateUpdate eases toward this value at 5 per second, so a full opening takes .2 seconds.
        /// </summary>
        internal void Maw(bool open) { mawWanted=open?1:0; }
        /// <summary>
        /// Turning the spread off returns each tendril to Idle and keeps its target.
        /// </summary>
        internal void SpreadAll(bool on) { foreach(var t in Tendrils) t.Set(on?TendrilMode.Spread:TendrilMode.Idle,t.Target); }
        internal void RetractAll() { foreach(var t in Tendrils) t.Set(TendrilMode.Retract,t.Target); }
        internal Vector3 Mouth { get {
            // A point just below and in front of socket 2, falling back to the unit position when
            // there is no socket.
            var mouth=art.Socket(2); return mouth?mouth.TransformPoint(new Vector3(0,-.1f,.2f)*1):Self.Position; } }

        private void LateUpdate() {
            if(disposed || Self==null || !Self.Unit || !art) return;
            float s=Self.Scale;
            pulse += Time.deltaTime*(Disrupted?7:1.6f);
            // Clamping to 1 leaves only the downward half of the sine, so the form dips but never
            // grows; disruption makes the pulse faster and deeper, and a dead unit stays at 1.
            art.Use(WobblerForm.Venom,Mathf.Clamp(Self.Alive?1+Mathf.Sin(pulse)*(Disrupted?.07f:.025f):1,0,1));
            mawOpen=Mathf.MoveTowards(mawOpen,mawWanted,Time.deltaTime*5);
            var mouth=art.Socket(2);
            if(mouth && tongue) {
                // Tongue length runs from .55 when closed to 1.2 when open, times 1.18×scale.
                var fit=art.Fit(2); float reach=s*1.18f;
                tongue.position=mouth.position;
                tongue.rotation=mouth.rotation*Quaternion.Euler(Mathf.Sin(Time.time*3.1f)*8-mawOpen*25,Mathf.Sin(Time.time*2.3f)*14,Mathf.Sin(Time.time*4.1f)*10);
                tongue.localScale=new Vector3(fit.x,fit.y,fit.z)*reach*(.55f+.65f*mawOpen);
                // After death the tongue stays shown only until the maw has closed past .1.
                tongue.gameObject.SetActive(Self.Alive||mawOpen>.1f);
            }
            foreach (var t in Tendrils) {
                // Tendrils are hidden and no longer updated once the unit is dead.
                t.Root.SetActive(Self.Alive);
                if(Self.Alive) t.Update(s);
            }
        }

        private void OnDestroy() {
            // Set first so a LateUpdate cannot touch parts that are being destroyed.
            disposed=true;
            if(Maul) Destroy(Maul.gameObject);
            foreach (var t in Tendrils) t.Destroy(); Tendrils.Clear();
            if(tongue) Destroy(tongue.gameObject);
            foreach (var t in talons) if(t) Destroy(t.gameObject);
        }
    }
}
