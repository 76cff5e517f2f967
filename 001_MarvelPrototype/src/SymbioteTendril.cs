/*
 * Builds and animates one procedural tentacle. The constructor makes a tube mesh of 14 rings of 6
 * vertices plus one tip vertex. Set or Grab choose a mode and target, and Update, called with a
 * scale, turns the mode into an end point. Update then bends a curve from the anchor to that point
 * and rebuilds the rings around it. Destroy frees the mesh and object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype {
    internal sealed class SymbioteTendril {
        const int Segs=14,Sides=6;
        /// <summary>
        /// verts holds the ring vertices plus index 84 for the tip. pts holds 15 curve samples:
        /// rings are built on pts[0..13], and pts[14] is the tip.
        /// </summary>
        internal readonly GameObject Root; readonly Mesh mesh; readonly Vector3[] verts=new Vector3[Segs*Sides+1]; readonly Vector3[] pts=new Vector3[Segs+1];
        readonly Transform tip;
        internal Transform Anchor; internal Vector3 LocalOffset,LocalRest; internal float Length,Radius,Seed; internal TendrilMode Mode; internal Vector3 Target;
        internal Rigidbody HoldBody; internal Vector3 HoldLocal;
        /// <summary>
        /// Arrived becomes true .16 s into Reach or Hold, the time Reach takes to land fully on
        /// Target.
        /// </summary>
        float modeStart; internal Vector3 Tip=>pts[Segs]; internal float ModeAge=>Time.time-modeStart; internal bool Arrived=>(Mode==TendrilMode.Reach||Mode==TendrilMode.Hold)&&Time.time-modeStart>.16f;
        internal SymbioteTendril(Transform anchor,Vector3 localOffset,Vector3 localRest,float length,float radius,Material material,HeroProps props){
            Anchor=anchor;LocalOffset=localOffset;LocalRest=localRest.normalized;Length=length;Radius=radius;Seed=UnityEngine.Random.value*50;Root=new GameObject("Marvel_Symbiote_Tendril");
            mesh=new Mesh{name="Marvel_Symbiote_Tendril"}; mesh.MarkDynamic();var tris=new List<int>();
            // Each band joins ring s to ring s+1 with two triangles per side, and the modulo wraps
            // side 5 back to side 0.
            for(int s=0;s<Segs-1;s++)for(int k=0;k<Sides;k++){int a=s*Sides+k,b=s*Sides+(k+1)%Sides,c=(s+1)*Sides+(k+1)%Sides,d=(s+1)*Sides+k;tris.AddRange(new[]{a,d,c,a,c,b});}
            int cap=Segs*Sides;for(int k=0;k<Sides;k++){int r=(Segs-1)*Sides+k,n=(Segs-1)*Sides+(k+1)%Sides;tris.AddRange(new[]{r,cap,n});}
            mesh.vertices=verts;mesh.triangles=tris.ToArray();Root.AddComponent<MeshFilter>().sharedMesh=mesh;Root.AddComponent<MeshRenderer>().sharedMaterial=material;
            if(props!=null&&props.Has("TendrilTip")) { var tipObject=props.Part("TendrilTip",null,1f);tip=tipObject.transform; tip.SetParent(Root.transform,true); }
        }
        /// <summary>
        /// The clock restarts only when the mode changes, so repeated Set calls retarget without
        /// replaying Reach or Retract timing.
        /// </summary>
        internal void Set(TendrilMode m,Vector3 target) { if(Mode!=m)modeStart=Time.time; Mode=m;Target=target; if(m!=TendrilMode.Hold)HoldBody=null; }
        internal void Grab(Rigidbody body,Vector3 point) {
            // The grab point is stored in the body's local space so the hold follows the moving
            // body. With a null body it stays a fixed world point.
            Mode=TendrilMode.Hold; modeStart=Time.time; HoldBody=body; HoldLocal=body?body.transform.InverseTransformPoint(point):point; Target=point;
        }
        internal void Update(float scale) {
            // Without an anchor, the tendril is hidden and not rebuilt.
            if(!Anchor){Root.SetActive(false);return;}
            Vector3 start=Anchor.TransformPoint(LocalOffset),dir=Anchor.TransformDirection(LocalRest);float t=Time.time,length=Length*scale,age=t-modeStart;
            Vector3 hand;switch(Mode) {
                case TendrilMode.Reach:
                    // Over .16 s, Reach blends from 40% along the rest direction onto Target. snap
                    // adds an overshoot peaking at .12 of length at .15 s that returns to zero at
                    // .30 s.
                    float prep=Mathf.Clamp01(age/.16f),snap=Mathf.Sin(Mathf.Clamp01(age/.30f)*Mathf.PI)*.12f;
                    hand=Vector3.Lerp(start+dir*length*.4f,Target,prep)+(Target-start).normalized*snap*length;break;
                case TendrilMode.Hold:if(HoldBody)Target=HoldBody.transform.TransformPoint(HoldLocal);hand=Target;break;
                case TendrilMode.Spread:hand=start+dir*length*1.15f+Vector3.up*.2f*length;break;
                case TendrilMode.Retract:hand=start+dir*length*Mathf.Lerp(1,.25f,Mathf.Clamp01(age/.25f));break;
                // Other modes idle: the Seed-offset Perlin noise wanders up to ±.45 of length per
                // axis.
                default: Vector3 noise=new Vector3(Mathf.PerlinNoise(Seed,t*.9f)-.5f,Mathf.PerlinNoise(Seed+3,t*.8f)-.5f,Mathf.PerlinNoise(Seed+6,t*.9f)-.5f)*length*.9f;hand=start+dir*length*.85f+noise;break;}
            Vector3 mid=start+dir*length*.35f,apex=Vector3.Lerp(mid,hand,.55f)+Vector3.up*.1f*length;
            // The nested lerps evaluate a cubic Bezier through start, mid, apex and hand. The
            // flail is scaled by sin(q*pi), so both ends stay pinned.
            for(int i=0;i<=Segs;i++){float q=i/(float)Segs;Vector3 a=Vector3.Lerp(start,mid,q),b=Vector3.Lerp(mid,apex,q),c=Vector3.Lerp(apex,hand,q),p=Vector3.Lerp(Vector3.Lerp(a,b,q),Vector3.Lerp(b,c,q),q);float flail=Mode==TendrilMode.Hold?.015f:.045f;p+=Vector3.Cross(dir,Vector3.up).normalized*Mathf.Sin(t*7+q*9+Seed)*flail*length*Mathf.Sin(q*Mathf.PI);pts[i]=p;}
            var rootTransform=Root.transform; rootTransform.position=start; rootTransform.rotation=Quaternion.identity;
            // Ring frames use a central difference along the curve, with fallbacks for a zero or
            // vertical tangent. Radius tapers to 18% at ring 13. Vertices are stored relative to
            // start because Root sits at start without rotation.
            for(int i=0;i<Segs;i++){Vector3 forward=(pts[i+1]-pts[Mathf.Max(0,i-1)]);if(forward.sqrMagnitude<1e-8f)forward=dir;forward.Normalize();Vector3 right=Vector3.Cross(forward,Vector3.up);if(right.sqrMagnitude<1e-6f)right=Vector3.Cross(forward,Vector3.right);right.Normalize();Vector3 up=Vector3.Cross(forward,right);float r=Radius*scale*Mathf.Lerp(1,.18f,i/(float)(Segs-1))*(1+.12f*Mathf.Sin(t*5+i+Seed));for(int k=0;k<Sides;k++){float a=k*Mathf.PI*2/Sides;verts[i*Sides+k]=pts[i]+(right*Mathf.Cos(a)+up*Mathf.Sin(a))*r-start;}}
            // The tip scale grows with Radius: Radius .03 gives Lerp(.7,1.1,.5)=.9 times scale.
            verts[Segs*Sides]=pts[Segs]-start;mesh.vertices=verts;mesh.RecalculateNormals();mesh.RecalculateBounds();if(tip){var fwd=pts[Segs]-pts[Segs-2];if(fwd.sqrMagnitude>1e-6f)tip.rotation=Quaternion.LookRotation(fwd.normalized);tip.position=pts[Segs]-fwd.normalized*.04f*scale;tip.localScale=Vector3.one*scale*Mathf.Lerp(.7f,1.1f,Radius/.06f);}
        }
        internal void Destroy() { if(mesh)UnityEngine.Object.Destroy(mesh);if(Root)UnityEngine.Object.Destroy(Root); }
    }
}
