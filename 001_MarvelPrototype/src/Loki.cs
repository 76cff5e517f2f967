/*
 * Builds and drives a skinned character look for a unit, and spawns short-lived battle effects:
 * jittering line arcs, puffs and a synthesized pulse sound. LokiVisual reads mesh assets, binds a
 * skin rig to the motor's limbs, steps it every LateUpdate and destroys the meshes it made on
 * teardown. Effect objects destroy themselves when their time runs out or the battle ends. The
 * pulse clip is generated once, cached, and freed by Release.
 */
using System.Collections.Generic;
using UnityEngine;
namespace MarvelPrototype;
public sealed class LokiVisual:MonoBehaviour {
 internal UnitRef Self;
 internal IronManMotor Motor;
 internal PhysicalSkinRig Skin;
 private bool disposed;
 private readonly List<Mesh> meshes=new();
 /// <summary>
 /// With alien set, the Chitauri mesh, Alien material and Chitauri art form are used, and no cape
 /// is added.
 /// </summary>
 internal void Build(UnitRef unit,IronManMotor motor,bool alien=false){Self=unit;Motor=motor;LokiAssets.Ensure();
  MeshAsset body=MeshAsset.Read(alien?"ChitauriMesh.bin":"LokiMesh.bin");
  Skin=new PhysicalSkinRig(unit,body,alien?"Chitauri":"Loki"){CoherentBody=true};Add(body,alien?LokiAssets.Alien:LokiAssets.Costume);
  if(!alien)Add(MeshAsset.Read("LokiCape.bin"),LokiAssets.Costume);
  // Binding happens only after every mesh has been added, then the rig is committed before the art
  // form is chosen.
  Skin.Bind(motor.Torso,motor.Head,motor.Left,motor.Right,motor.FootL,motor.FootR);Skin.Commit(true);unit.Art.Use(alien?WobblerForm.Chitauri:WobblerForm.Loki,1f);
 }
 /// <summary>
 /// Each created mesh is kept so OnDestroy can destroy it later.
 /// </summary>
 private void Add(MeshAsset a,Material material){Mesh m=Skin.Mesh(a,"Loki_AuthoredBody");meshes.Add(m);var r=Skin.Renderer(m,"Loki_Skin");r.sharedMaterial=material;Self.Art.Replace(r);}
 internal Vector3 Hand(bool left)=>Skin==null?Self.Hand(left).position:Skin.Hand(left);
 private void LateUpdate(){if(!disposed&&Skin!=null&&Self!=null&&Self.Main)Skin.Step(Self.Scale,1f,0f,0f);}
 /// <summary>
 /// The disposed flag makes teardown run at most once.
 /// </summary>
 private void OnDestroy(){if(disposed)return;disposed=true;Skin?.Dispose();Skin=null;foreach(var m in meshes)if(m)Object.Destroy(m);meshes.Clear();}
}
internal static class LokiEffects {
 internal static readonly Color Green=new(.25f,.93f,.54f,.9f),Blue=new(.4f,.81f,1,.95f);
 private static AudioClip pulse;
 internal static void Arc(Vector3 a,Vector3 b,Color color,float life=.18f,float width=.035f){
  new GameObject("Marvel_Loki_FiniteEnergy").AddComponent<LokiEnergyTrace>().Begin(a,b,color,life,width);
 }
 internal static void Burst(Vector3 p,float radius,Color color,float life=.35f){if(World.InBattle)HawkeyeEffects.Puff(p,color,radius,life);}
 internal static void Sound(Vector3 point,bool portal=false){
  // Synthesizes 0.65 s at 22050 Hz (n = 14332 samples): a sweeping tone plus a 390 Hz partial,
  // shaped by a sine envelope and a linear fade to zero.
  if(!pulse){int rate=22050,n=(int)(rate*.65f);var s=new float[n];for(int i=0;i<n;i++){float t=i/(float)rate;s[i]=(Mathf.Sin(t*(180f-t*95f)*Mathf.PI*2f)*.35f+Mathf.Sin(t*390f*Mathf.PI*2f)*.08f)*Mathf.Sin(Mathf.PI*t/.65f)*(1-t/.65f);}
   pulse=AudioClip.Create("Loki_ProceduralEnergyPulse",n,1,rate,false);pulse.SetData(s,0);}
  var source=new GameObject("Marvel_Loki_FiniteSound"){transform={position=point}}.AddComponent<AudioSource>();
  source.clip=pulse;source.spatialBlend=1;source.minDistance=3;source.maxDistance=65;source.pitch=portal?.6f:1.15f;source.volume=portal?.65f:.35f;source.Play();
  // The 1.4 s lifetime outlasts the 0.65 s clip even at portal pitch 0.6.
  source.gameObject.AddComponent<LokiTimedObject>().End=Time.time+1.4f;
 }
 internal static void Release(){if(pulse)Object.Destroy(pulse);pulse=null;}
}
public sealed class LokiTimedObject:MonoBehaviour{internal float End;private void Update(){if(!World.InBattle||Time.time>=End)Object.Destroy(gameObject);}}
public sealed class LokiEnergyTrace:MonoBehaviour{
 private LineRenderer line;private Vector3 a,b;private Color color;private float end,start,width;
 /// <summary>
 /// Life is clamped to 0.02–1.5 s, and a green channel above 0.86 selects Magic, so Green (0.93)
 /// gets Magic and Blue (0.81) gets Energy.
 /// </summary>
 internal void Begin(Vector3 from,Vector3 to,Color c,float life,float w){LokiAssets.Ensure();a=from;b=to;color=c;start=Time.time;end=start+Mathf.Clamp(life,.02f,1.5f);width=w;line=gameObject.AddComponent<LineRenderer>();line.sharedMaterial=c.g>.86f?LokiAssets.Magic:LokiAssets.Energy;line.positionCount=13;}
 private void Update(){if(!World.InBattle||Time.time>=end){Destroy(gameObject);return;}
  // f falls from 1 to 0 over the life, so halfway a 0.035 width becomes 0.0175 and alpha halves.
  float f=Mathf.Clamp01((end-Time.time)/(end-start));line.widthMultiplier=width*f;line.startColor=line.endColor=new Color(color.r,color.g,color.b,color.a*f);
  Vector3 along=(b-a),side=Vector3.Cross(along.normalized,Vector3.up).normalized;
  // The sin(p·π) factor pins both ends to a and b while the middle points wiggle sideways.
  for(int i=0;i<13;i++){float p=i/12f;line.SetPosition(i,Vector3.Lerp(a,b,p)+side*Mathf.Sin(i*2.8f+Time.time*35f)*Mathf.Sin(p*Mathf.PI)*.05f);}
 }
}
