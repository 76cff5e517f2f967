/*
 * Short-lived battle visuals for the archer. HawkeyePuffs builds clustered blobs that grow and
 * fade, HawkeyePulse draws expanding rings, and HawkeyeArc draws jittering line arcs. HawkeyeSmoke
 * keeps a static registry of live clouds, which other code queries to decide whether a line of
 * sight is blocked.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace MarvelPrototype;

public sealed class HawkeyePuffs:MonoBehaviour{
 readonly System.Collections.Generic.List<Transform> parts=new();readonly System.Collections.Generic.List<Vector3> offsets=new();Material material;float start,end,radius;bool smoke;
 /// <summary>
 /// The parts are spread in a golden-angle spiral (2.39996 rad) with radius growing by √((i +
 /// 0.5)/count), giving even coverage. Cloud parts sit at four height layers.
 /// </summary>
 internal void Build(Color color,float size,float seconds,int count,bool cloud){HawkeyeAssets.Ensure();radius=size;start=Time.time;end=start+seconds;smoke=cloud;material=new Material(Shader.Find("Sprites/Default")??HawkeyeAssets.Cable.shader){name="Hawkeye_FinitePuff",color=color};var materials=Enumerable.Repeat(material,8).ToArray();for(int i=0;i<count;i++){float a=i*2.39996f;var offset=new Vector3(Mathf.Cos(a),cloud?.25f+.13f*(i%4):Mathf.Sin(i)*.25f,Mathf.Sin(a))*size*Mathf.Sqrt((i+.5f)/count)*.65f;var part=HawkeyeAssets.Part("Puff",transform);part.GetComponent<MeshRenderer>().sharedMaterials=materials;offsets.Add(offset);parts.Add(part.transform);}}
 /// <summary>
 /// Offsets expand from 55% to full size over the first quarter of life. Smoke holds 0.46 alpha
 /// until life reaches 0.77 and then fades, while impacts fade linearly.
 /// </summary>
 void Update(){if(!World.InBattle||Time.time>=end){Destroy(gameObject);return;}float life=(Time.time-start)/(end-start);for(int i=0;i<parts.Count;i++)if(parts[i]){parts[i].localPosition=offsets[i]*(.55f+.45f*Mathf.Min(1,life*4))+Vector3.up*(smoke?Mathf.Sin(Time.time*.9f+i)*.1f:life*.3f);parts[i].localScale=Vector3.one*radius*(smoke?.42f:.13f+life*.33f);}var c=material.color;c.a=smoke?Mathf.Min(.46f,(1-life)*2):Mathf.Max(0,.46f*(1-life));material.color=c;}
 void OnDestroy(){if(material)Destroy(material);}
}
/// <summary>
/// The material is shared and the line starts hidden until the delay ends. Destruction falls 0.55 s
/// after the delayed start.
/// </summary>
public sealed class HawkeyePulse:MonoBehaviour{LineRenderer line;float radius,start,end;internal void Begin(float size,float delay){radius=size;start=Time.time+delay;end=start+.55f;line=gameObject.AddComponent<LineRenderer>();line.sharedMaterial=Assets.Web(true);line.positionCount=33;line.widthMultiplier=.035f;}
 /// <summary>
 /// Point 32 sits at 2π, the same spot as point 0, which closes the ring.
 /// </summary>
 void Update(){if(!World.InBattle||Time.time>=end){Destroy(gameObject);return;}float t=Mathf.Clamp01((Time.time-start)/.55f);line.enabled=Time.time>=start;line.startColor=line.endColor=new Color(.72f,.5f,1,1-t);for(int i=0;i<33;i++){float a=i*Mathf.PI/16;line.SetPosition(i,transform.position+new Vector3(Mathf.Cos(a),.12f,Mathf.Sin(a))*radius*t);}}
}
/// <summary>
/// Points are in local space, so the arc follows its parent.
/// </summary>
public sealed class HawkeyeArc:MonoBehaviour{LineRenderer line;float end;int seed;internal void Begin(int i){seed=i;end=Time.time+.65f;line=gameObject.AddComponent<LineRenderer>();line.sharedMaterial=Assets.Web(true);line.positionCount=7;line.widthMultiplier=.016f;line.useWorldSpace=false;}
 void Update(){if(!World.InBattle||Time.time>=end){Destroy(gameObject);return;}for(int j=0;j<7;j++)line.SetPosition(j,new Vector3(Mathf.Sin(j*3+seed+Time.time*26)*.19f,j*.11f-.3f,Mathf.Cos(j*2+seed)*.15f));}
}
public sealed class HawkeyeSmoke:MonoBehaviour{
 internal static readonly HashSet<HawkeyeSmoke> Clouds=new();UnitRef source;float end;
 /// <summary>
 /// The cloud lasts 5 s and is raised 0.45 above the impact point.
 /// </summary>
 internal static void Spawn(UnitRef owner,Vector3 point){var g=new GameObject("Marvel_Hawkeye_SmokeCloud");g.transform.position=point+Vector3.up*.45f;var s=g.AddComponent<HawkeyeSmoke>();s.source=owner;s.end=Time.time+5;Clouds.Add(s);var p=g.AddComponent<HawkeyePuffs>();p.Build(new Color(.49f,.53f,.57f,.45f),3.3f,5,15,true);}
 /// <summary>
 /// The test is a segment against a sphere of radius 2.706 centered 0.35 above the cloud. The
 /// observer is only checked for null. Expired or ownerless clouds never block sight.
 /// </summary>
 internal static bool Obscured(UnitRef observer,Vector3 from,Vector3 to){foreach(var cloud in Clouds){if(!cloud||Time.time>=cloud.end||cloud.source==null||observer==null)continue;var c=cloud.transform.position+Vector3.up*.35f;if(HawkeyeRules.SmokeIntersects(from.x,from.y,from.z,to.x,to.y,to.z,c.x,c.y,c.z,2.7059999f))return true;}return false;}
 /// <summary>
 /// Removing the cloud in both OnDisable and OnDestroy keeps the registry free of dead clouds.
 /// </summary>
 void Update(){if(!World.InBattle||source==null||!source.Unit||Time.time>=end)Destroy(gameObject);}void OnDisable()=>Clouds.Remove(this);void OnDestroy()=>Clouds.Remove(this);
}
