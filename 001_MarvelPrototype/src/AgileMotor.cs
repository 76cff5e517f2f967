/*
 * Wraps an IronManMotor and adds speed, reach and leg-length limits around its movement, posing
 * and jump calls. The constructor records how the hips, torso and head are turned relative to the
 * unit's facing. Roll later reapplies those offsets while spinning all three bodies about the
 * facing axis with torque, so the character keeps its build-time pose through the spin.
 */
#nullable disable
using UnityEngine;
using static MarvelPrototype.R;
namespace MarvelPrototype {
 internal sealed class AgileMotor {
  readonly UnitRef self;
  internal readonly IronManMotor Native;
  bool begun;
  readonly Quaternion hipOffset,torsoOffset,headOffset;
  internal float MaxSpeed=10,MaxUp=7,Reach=.75f,Leg=1.04f;
  /// <summary>
  /// Offsets are taken against the flat facing, or against world forward when Forward is nearly
  /// zero. A missing Torso or Head falls back to the hip offset.
  /// </summary>
  internal AgileMotor(UnitRef u){self=u;Native=new IronManMotor(u,true);var forward=Quaternion.LookRotation(u.Forward.sqrMagnitude>.01f?u.Forward:Vector3.forward);hipOffset=Quaternion.Inverse(forward)*u.Main.rotation;torsoOffset=Torso?Quaternion.Inverse(forward)*Torso.rotation:hipOffset;headOffset=Head?Quaternion.Inverse(forward)*Head.rotation:hipOffset;}
  internal Rigidbody Left=>Native.Left;internal Rigidbody Right=>Native.Right;internal Rigidbody FootL=>Native.FootL;internal Rigidbody FootR=>Native.FootR;internal Rigidbody Torso=>Native.Torso;internal Rigidbody Head=>Native.Head;internal bool Grounded=>Native.Grounded;
  internal Vector3 Point(Rigidbody body)=>Native.Point(body);internal Vector3 Hand(bool left)=>Native.Hand(left);
  internal void Begin(){if(begun)return;begun=true;Native.Begin();}
  internal void Hold(Vector3 facing,float crouch=1,bool support=true,float lean=0){Native.EnsureAuthority();Native.Stabilize(facing,crouch,lean,support,.75f);}
  internal void Gait(Vector3 direction,float speed,float crouch=1,bool air=false)=>Native.Gait(direction,speed,crouch,air);
  internal void Drive(Vector3 direction,float speed,UnitRef target=null)=>Native.Drive(direction,Mathf.Min(MaxSpeed,speed),target);
  /// <summary>
  /// Arm goals are clamped to Reach from a shoulder point beside the torso, and foot goals to Leg
  /// from the unit position, both scaled by Scale. For example, with Scale 1, an arm goal 2 m from
  /// the shoulder is pulled in to 0.75 m along the same line.
  /// </summary>
  internal void Pose(Rigidbody limb,Vector3 goal,float force=140){if(!limb||limb==self.Main)return;Vector3 root=Torso?Torso.position:self.Position;if(limb==Left||limb==Right){Vector3 shoulder=root+Vector3.Cross(Vector3.up,self.Forward)*(limb==Left?-.25f:.25f)*self.Scale+Vector3.up*.12f*self.Scale;goal=shoulder+Vector3.ClampMagnitude(goal-shoulder,Reach*self.Scale);}else if(limb==FootL||limb==FootR)goal=self.Position+Vector3.ClampMagnitude(goal-self.Position,Leg*self.Scale);Native.Pose(limb,goal,Mathf.Min(200,force));}
  internal void Turn(Vector3 direction){Transform facing=Get<Transform>(self.Data,"characterForwardObject",null);if(facing&&direction.sqrMagnitude>.01f)facing.rotation=Quaternion.LookRotation(UnitRef.Flat(direction).normalized,Vector3.up);}
  /// <summary>
  /// The jump only happens when FindFloor(0) reports ground. The velocity is clamped to
  /// max(MaxSpeed, MaxUp)×1.3, which is 13 with the defaults.
  /// </summary>
  internal bool Jump(Vector3 velocity){if(!Native.FindFloor(0))return false;self.AddVelocity(Vector3.ClampMagnitude(velocity,Mathf.Max(MaxSpeed,MaxUp)*1.3f),16);return true;}
  internal void Accelerate(Vector3 a)=>Native.Accelerate(a);
  /// <summary>
  /// A phase of 0.5 with axisSign 1 rolls 180° about the facing axis. A phase of 1 completes a full
  /// turn back to the start.
  /// </summary>
  internal void Roll(Vector3 facing,float phase,float axisSign){Native.EnsureAuthority();Quaternion target=Quaternion.LookRotation(facing,Vector3.up)*Quaternion.Euler(0,0,axisSign*phase*360);Rotate(self.Main,target*hipOffset);Rotate(Torso,target*torsoOffset);Rotate(Head,target*headOffset);}
  /// <summary>
  /// This applies proportional-derivative torque: the error angle in radians times 135, minus
  /// angular velocity times 8, capped at 190. Angles over 180° are mapped to the short way round,
  /// so 270° becomes −90°. Non-finite values skip the step.
  /// </summary>
  static void Rotate(Rigidbody body,Quaternion goal){if(!body||body.isKinematic)return;Quaternion delta=goal*Quaternion.Inverse(body.rotation);delta.ToAngleAxis(out float angle,out Vector3 axis);if(angle>180)angle-=360;if(!HulkRules.Finite(angle)||!HulkCombat.Finite(axis))return;body.AddTorque(Vector3.ClampMagnitude(axis*angle*.017453292f*135-body.angularVelocity*8,190),ForceMode.Acceleration);}
  /// <summary>
  /// The caps are 1.6×MaxSpeed and 1.5×MaxUp, which are 16 and 10.5 with the defaults.
  /// </summary>
  internal void Limit(){HulkCombat.Cap(self,MaxSpeed*1.6f);self.CapOwnMotion(MaxSpeed*1.6f,MaxUp*1.5f);}
  internal void Dispose(bool restore){Native.Dispose(restore,false);begun=false;}
 }
}
