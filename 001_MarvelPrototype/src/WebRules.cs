/*
 * Provides plain numeric rules for web movement and physics, free of Unity types. It covers a
 * finite-checked vector, an impulse budget that merges velocity requests under caps, release and
 * surface-arrival choices, and a one-holder action gate. It also holds the spring, break,
 * throw-timing and throw-speed formulas. Non-finite or out-of-range input mostly gives a neutral
 * answer: zero, no change, or a break.
 */
using System;
namespace MarvelPrototype {
/// <summary>
/// Clamp returns the zero vector if any component is NaN or infinite. Otherwise it scales the
/// vector down to length cap, keeping its direction: (3,4,0) with cap 2.5 becomes (1.5,2,0).
/// </summary>
internal struct WebVector { internal WebVector(float x,float y,float z){X=x;Y=y;Z=z;} internal float X,Y,Z; internal double Length {get{return Math.Sqrt((double)X*X+(double)Y*Y+(double)Z*Z);}} internal WebVector Clamp(float cap){if(!WebPhysicsRules.Finite(X)||!WebPhysicsRules.Finite(Y)||!WebPhysicsRules.Finite(Z))return new WebVector(); double l=Length; return l>cap&&l>0?new WebVector((float)(X/l*cap),(float)(Y/l*cap),(float)(Z/l*cap)):this;} public static WebVector operator+(WebVector a,WebVector b){return new WebVector(a.X+b.X,a.Y+b.Y,a.Z+b.Z);} public static WebVector operator-(WebVector a,WebVector b){return new WebVector(a.X-b.X,a.Y-b.Y,a.Z-b.Z);} }
/// <summary>
/// Add ignores a request outright if anything is non-finite or a cap is invalid. Requests sum,
/// keeping the largest delta cap and the smallest speed caps. Delta adds the capped request to the
/// speed-capped velocity, recaps, and returns the change. For velocity (10,0,0), MaxSpeed 12 and
/// request (5,0,0), the sum 15 is cut to 12, giving (2,0,0).
/// </summary>
internal sealed class WebImpulseBudget{WebVector requested; internal float MaxSpeed=float.MaxValue,MaxAngularSpeed=float.MaxValue,MaxDelta; internal void Add(float x,float y,float z,float deltaCap,float speedCap,float angularCap){if(!WebPhysicsRules.Finite(x)||!WebPhysicsRules.Finite(y)||!WebPhysicsRules.Finite(z)||!WebPhysicsRules.Finite(deltaCap)||!WebPhysicsRules.Finite(speedCap)||!WebPhysicsRules.Finite(angularCap)||deltaCap<0||speedCap<=0||angularCap<=0)return;requested+=new WebVector(x,y,z);MaxDelta=Math.Max(MaxDelta,deltaCap);MaxSpeed=Math.Min(MaxSpeed,speedCap);MaxAngularSpeed=Math.Min(MaxAngularSpeed,angularCap);} internal WebVector Delta(WebVector velocity){WebVector v=velocity.Clamp(MaxSpeed);return(v+requested.Clamp(MaxDelta)).Clamp(MaxSpeed)-v;}}
internal static class WebMovementRules {
 internal static bool HasMotion(bool released,int count,bool anyLive){return released||count>0&&anyLive;}
 /// <summary>
 /// No wall releases and a wall not yet touched keeps moving. On contact only WebZip attaches;
 /// other actions release.
 /// </summary>
 internal static SurfaceArrival Arrival(WebAction action,bool wall,bool contact){if(!wall)return SurfaceArrival.Release;if(!contact)return SurfaceArrival.Continue;return action==WebAction.WebZip?SurfaceArrival.Attach:SurfaceArrival.Release;}
}
/// <summary>
/// Only one token holds the gate. Enter refuses Idle, a null token, or a gate already held. Leave
/// is ignored unless called with the holder's own token.
/// </summary>
internal sealed class WebActionGate{object holder;public WebAction State{get;private set;} public bool Enter(WebAction state,object token){if(state==WebAction.Idle||token==null||holder!=null)return false;holder=token;State=state;return true;} public void Leave(object token){if(holder!=token)return;holder=null;State=WebAction.Idle;}}
internal static class WebPhysicsRules{
 /// <summary>
 /// Pulls only when stretched past rest. The denominator 1 + dt*damping + dt²*stiffness softens
 /// stiff springs. Example: length 12, rest 10, stiffness 50, speed 0, dt 0.02 gives 100/1.12 ≈
 /// 89.3, then the result is capped.
 /// </summary>
 public static float Acceleration(float length,float rest,float radialSpeed,float stiffness,float damping,float dt,float cap){if(!Finite(length)||!Finite(rest)||!Finite(radialSpeed)||!Finite(stiffness)||!Finite(damping)||!Finite(dt)||!Finite(cap)||length<=rest||rest<0||stiffness<0||damping<0||dt<=0||dt>1||cap<=0)return 0;double denom=1d+dt*damping+dt*dt*stiffness;return(float)Math.Max(0,Math.Min(cap,(stiffness*(length-rest)+damping*radialSpeed)/denom));}
 public static bool Finite(float value){return!float.IsNaN(value)&&!float.IsInfinity(value);}
 public static bool EndpointUsable(bool exists,bool active,bool alive,bool allowDead){return exists&&active&&(alive||allowDead);}
 /// <summary>
 /// Throw speed is 22 / sqrt(mass ratio), with the ratio floored at 0.5 and the result kept within
 /// 12–24. Ratio 1 gives 22; ratio 4 gives 11, raised to 12.
 /// </summary>
 public static bool ThrowReady(float elapsed,float lift,float distance,float scale){return elapsed>=.6f&&(lift>=.2f*scale||distance<=3*scale);}public static float ThrowSpeed(float mass,float heroMass){return(float)Math.Max(12,Math.Min(24,22/Math.Sqrt(Math.Max(.5,mass/Math.Max(.01,heroMass)))));}
 /// <summary>
 /// Any non-finite or non-positive limit forces a break, as does exceeding the length limit or
 /// reaching the lifetime.
 /// </summary>
 public static bool MustBreak(float length,float maximum,float age,float lifetime){return!Finite(length)||!Finite(maximum)||!Finite(age)||!Finite(lifetime)||maximum<=0||lifetime<=0||length>maximum||age>=lifetime;}
}
}
