/*
 * Finds effect and projectile prefabs already loaded by the game, keeps one best candidate per
 * NativeAssetKind, and spawns copies of them as projectiles or short-lived visual effects. Scan
 * walks outward from content-database collections and loaded prefabs through serialized object
 * references, and Consider and Score rate each visual GameObject by keywords in its provenance,
 * name and script type names. Prepare turns each pick into a cached, script-free template, and
 * Clone instantiates that template only once a later frame has started. NativeTabsVfx builds timed
 * effects and line strokes on top of Clone, and NativeVfxLifetime destroys them and keeps a shared
 * count that caps how many exist at once.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace MarvelPrototype {
 internal static class NativeTabsAssets {
  /// <summary>
  /// Best candidate per kind from all scans so far; an entry is replaced only by a strictly higher
  /// score or when its prefab has been destroyed.
  /// </summary>
  static readonly Dictionary<NativeAssetKind,Pick> picks=new Dictionary<NativeAssetKind,Pick>();
  static readonly Dictionary<NativeAssetKind,Template> templates=new Dictionary<NativeAssetKind,Template>();
  /// <summary>
  /// Instance IDs already visited in the current scan, mapped to the provenance path they were
  /// reached by; cleared at the start of each scan.
  /// </summary>
  static readonly Dictionary<int,string> seen=new Dictionary<int,string>();
  sealed class Pick{internal GameObject Prefab;internal int Score;internal string Evidence;}
  sealed class Template{internal GameObject Root;internal GameObject Source;internal int Frame;}
  static float nextScan;
  const BindingFlags Flags=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance;
  internal static void Scan(bool force=false){
   // Unscaled time keeps the 90-second throttle running while the game is paused or slowed; force
   // bypasses it.
   if(!force && Time.unscaledTime<nextScan)return; nextScan=Time.unscaledTime+90f;
   if(World.UnitType==null)return;
   Queue<Tuple<UnityEngine.Object,string,int>> queue=new Queue<Tuple<UnityEngine.Object,string,int>>();
   object db=R.Call(R.Type("DM.ContentDatabase"),"Instance");
   // Every parameterless GetAll* method with an enumerable return type is invoked, and the Unity
   // objects it yields become depth-0 roots, so a failing method skips only its own results.
   if(db!=null)foreach(var m in db.GetType().GetMethods(Flags).Where(m=>m.Name.StartsWith("GetAll") && m.GetParameters().Length==0 && typeof(System.Collections.IEnumerable).IsAssignableFrom(m.ReturnType))){
    try{var e=m.Invoke(db,null) as System.Collections.IEnumerable;if(e!=null)foreach(object o in e){var u=o as UnityEngine.Object;if(u)queue.Enqueue(Tuple.Create(u,"ContentDatabase."+m.Name+"/"+u.name,0));}}
    catch(Exception e){Launcher.WarnOnce("native_scan_"+m.Name,"Native asset enumeration skipped "+m.Name+": "+e.GetBaseException().Message);}
   }
   // Objects with no valid scene are assets rather than live scene objects; names starting with
   // Marvel_ are this code's own templates and clones and are excluded.
   foreach(GameObject go in Resources.FindObjectsOfTypeAll<GameObject>()) if(go && !go.scene.IsValid() && !go.name.StartsWith("Marvel_")) queue.Enqueue(Tuple.Create((UnityEngine.Object)go,"loaded prefab/"+go.name,0));
   seen.Clear(); int budget=40000;
   // The 40000 dequeue budget bounds a scan on large reference graphs, so a scan that runs out may
   // miss deeper candidates.
   while(queue.Count>0 && budget-->0){
    // Destroyed objects, repeat visits and anything deeper than 8 reference hops are skipped;
    // depth grows by one on each pass through References.
    var item=queue.Dequeue();UnityEngine.Object current=item.Item1; if(!current || seen.ContainsKey(current.GetInstanceID()) || item.Item3>8)continue;seen[current.GetInstanceID()]=item.Item2;
    // A component is handled through its GameObject so its whole hierarchy is rated and traversed.
    GameObject go=current as GameObject;Component c=current as Component; if(!go && c)go=c.gameObject;
    if(go){
     // Actual generated weapons often only retain a small hitbox reference in their prefab.
     // Inspect attached implementation, but do not descend into Marvel's own cloned failures.
     if(go.scene.IsValid() || go.name.StartsWith("Marvel_"))continue;
     // Hierarchies holding a unit component are traversed but never picked, which keeps whole
     // characters out of the candidate list.
     if(!go.GetComponentInChildren(World.UnitType,true))Consider(go,item.Item2);
     foreach(MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true)) if(b)References(b,item.Item2+"/"+b.GetType().Name,item.Item3+1,queue);
    }else References(current,item.Item2,item.Item3+1,queue);
   }
   // Templates for current picks are built or refreshed here, so the one-frame wait in Clone is
   // usually over before the first spawn.
   foreach(var kv in picks.OrderBy(p=>p.Key)){if(!kv.Value.Prefab)continue;Prepare(kv.Key,kv.Value);Launcher.LogInfo("NATIVE_TABS_ASSET "+kv.Key+" = "+kv.Value.Prefab.name+"; source="+kv.Value.Evidence+"; score="+kv.Value.Score);}
   Launcher.LogInfo("Native TABS scan inspected "+seen.Count+" actual assets; selected "+picks.Count+" categories. No fabricated resource paths.");
  }
  static void References(object instance,string path,int depth,Queue<Tuple<UnityEngine.Object,string,int>> queue){
   // Fields are collected level by level up the class chain, stopping before Unity's base classes
   // so only the game's own serialized data is followed.
   for(Type type=instance.GetType();type!=null && type!=typeof(UnityEngine.Object) && type!=typeof(Component) && type!=typeof(MonoBehaviour);type=type.BaseType)
    foreach(FieldInfo f in type.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly)){
     if(f.IsStatic) continue;
     // Only fields that can hold Unity objects directly or inside a non-string collection can lead
     // to more assets.
     bool isObject=typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType), isCollection=typeof(System.Collections.IEnumerable).IsAssignableFrom(f.FieldType) && f.FieldType!=typeof(string);
     if(!isObject&&!isCollection)continue;
     try{object value=f.GetValue(instance);var one=value as UnityEngine.Object;if(one)queue.Enqueue(Tuple.Create(one,path+"."+f.Name+"/"+one.name,depth));
      else if(value is System.Collections.IEnumerable) {int left=4000;foreach(object o in (System.Collections.IEnumerable)value){if(left--<=0)break;var child=o as UnityEngine.Object;if(child)queue.Enqueue(Tuple.Create(child,path+"."+f.Name+"/"+child.name,depth));}}
     }catch{}
    }
  }
  static void Consider(GameObject go,string provenance){
   bool visual=go.GetComponentsInChildren<Renderer>(true).Length>0;
   bool rigidbody=go.GetComponent<Rigidbody>()!=null;
   // Counts a collider only when it belongs to the root Rigidbody, meaning it would move with the
   // object as one body.
   bool collider=go.GetComponentsInChildren<Collider>(true).Any(c=>c.attachedRigidbody==go.GetComponent<Rigidbody>());
   if(!visual)return;
   // Keyword matching runs over provenance, name and script type names together, lower-cased.
   string text=(provenance+" "+go.name+" "+string.Join(" ",go.GetComponentsInChildren<MonoBehaviour>(true).Where(c=>c).Select(c=>c.GetType().Name))).ToLowerInvariant();
   bool decorativeProjectile=text.Contains("projectile")||text.Contains("arrow")||text.Contains("bullet");
   foreach(NativeAssetKind kind in Enum.GetValues(typeof(NativeAssetKind))){
    // Kinds with underlying value 3 or below, plus FireProjectile, are flown as real projectiles,
    // so they need a root Rigidbody, a matching collider and projectile-like wording.
    bool direct=(int)kind<=3||kind==NativeAssetKind.FireProjectile;
    if(direct && (!rigidbody||!collider||!decorativeProjectile))continue;
    // Other kinds are only accepted when something visible is emitted, a particle system or a line
    // renderer.
    bool effect=direct||go.GetComponentsInChildren<ParticleSystem>(true).Length>0||go.GetComponentsInChildren<LineRenderer>(true).Length>0;
    if(!effect)continue;
    int score=Score(kind,text);
    if(score<=0)continue;
    // Projectile-like objects lose 12 points for the effect kinds so true effects outrank them.
    if(!direct&&decorativeProjectile)score-=12;
    Pick previous;if(!picks.TryGetValue(kind,out previous)||!previous.Prefab||score>previous.Score)picks[kind]=new Pick{Prefab=go,Score=score,Evidence=provenance};
   }
  }
  static int Score(NativeAssetKind kind,string text){
   string[] words=kind==NativeAssetKind.FireProjectile?new[]{"fireball","firebolt","fire bolt","flame","fire"}:kind==NativeAssetKind.Beam?new[]{"energybeam","energy beam","laserbeam","laser beam","beam"}:kind==NativeAssetKind.Fire?new[]{"fire","flame"}:kind==NativeAssetKind.Muzzle?new[]{"muzzle","gunfire","gun fire"}:kind==NativeAssetKind.Dust?new[]{"dust","groundimpact","ground impact"}:kind==NativeAssetKind.Smoke?new[]{"smoke"}:kind==NativeAssetKind.Explosion?new[]{"explosion","explode","bomb"}:kind==NativeAssetKind.Lightning?new[]{"lightning","electric","thunder","zeus"}:kind==NativeAssetKind.Missile?new[]{"missile","rocket","bomb"}:kind==NativeAssetKind.Energy?new[]{"energy","plasma","laser","magicbolt","magic bolt","fireball","magic","wizard"}:kind==NativeAssetKind.Bullet?new[]{"bullet","pistol","musket","gun"}:kind==NativeAssetKind.Arrow?new[]{"arrow","bow"}:new[]{"hit effect","hiteffect","impact","hitfx"};
   // Each matched keyword adds 45 minus 5 times its list position; for Beam, text containing
   // "laser beam" scores 30 and the contained "beam" another 25, giving 55.
   int score=0;for(int i=0;i<words.Length;i++) if(text.Contains(words[i])) score+=45-i*5;
   // Keep shield fire and unrelated magic from becoming Hulk attack assets.
   if(kind==NativeAssetKind.Impact && (text.Contains("explosive")||text.Contains("fire")||text.Contains("ice")||text.Contains("magic")))score-=30;
   return Math.Max(0,score);
  }
  internal static GameObject Clone(NativeAssetKind kind,UnitRef owner,Vector3 position,Quaternion rotation,bool projectile){
   // A missing or destroyed pick triggers one throttled rescan before the kind is reported
   // unavailable with a single warning and null.
   Pick pick;if(!picks.TryGetValue(kind,out pick)||!pick.Prefab){Scan(false);if(!picks.TryGetValue(kind,out pick)||!pick.Prefab){Launcher.WarnOnce("native_missing_"+kind,"No validated native "+kind+" prefab loaded. Native adapter reports unavailable; caller selects its explicitly permitted fallback. See NATIVE_TABS_ASSET inventory.");return null;}} 
   Template source=Prepare(kind,pick);
   // Template scripts are removed by Destroy, which completes at the end of a frame, so cloning
   // waits until a later frame and until no scripts remain; on the frame a template is first
   // prepared this returns null.
   if(!NativeTemplateRules.Ready(source.Frame,Time.frameCount,source.Root.GetComponentsInChildren<MonoBehaviour>(true).Length))return null;
   // Instantiating under an inactive parent keeps the copy from running Awake or OnEnable while it
   // is adjusted.
   GameObject host=new GameObject("Marvel_NativePrefab_Initialization");host.SetActive(false);
   GameObject go=null;
   try{
    go=UnityEngine.Object.Instantiate(source.Root,host.transform,false);go.SetActive(false);go.name="Marvel_Native_"+kind+"_"+pick.Prefab.name;
    // Projectiles get solid colliders, with those on the root body switched on so they hit
    // targets.
    if(projectile)foreach(Collider c in go.GetComponentsInChildren<Collider>(true)){c.isTrigger=false;if(c.attachedRigidbody==go.GetComponent<Rigidbody>())c.enabled=true;}
    // Effects lose all collision and physics so they cannot push or block anything.
    if(!projectile){foreach(Collider c in go.GetComponentsInChildren<Collider>(true))c.enabled=false;foreach(Rigidbody r in go.GetComponentsInChildren<Rigidbody>(true)){r.isKinematic=true;r.useGravity=false;}}
    // Unparenting before the finally block destroys the host is what lets the clone survive; it is
    // returned inactive for the caller to activate.
    go.transform.SetParent(null,false);go.transform.SetPositionAndRotation(position,rotation);
    return go;
   }catch{if(go)UnityEngine.Object.Destroy(go);throw;}finally{UnityEngine.Object.Destroy(host);}
  }
  static Template Prepare(NativeAssetKind kind,Pick pick){
   Template old;
   // A cached template is reused only while it exists and was built from the same prefab as the
   // current pick.
   if(templates.TryGetValue(kind,out old) && old.Root && old.Source==pick.Prefab)return old;
   if(old!=null && old.Root)UnityEngine.Object.Destroy(old.Root);
   GameObject hidden=new GameObject("Marvel_NativeTemplate_Initialization");hidden.SetActive(false);
   GameObject go=null;
   try{
    go=UnityEngine.Object.Instantiate(pick.Prefab,hidden.transform,false);go.SetActive(false);go.name="Marvel_NativeTemplate_"+kind;
    // Every script is disabled at once and destroyed, so the template keeps only renderers,
    // colliders, physics and particle data and no game logic.
    foreach(MonoBehaviour m in go.GetComponentsInChildren<MonoBehaviour>(true))if(m){m.enabled=false;UnityEngine.Object.Destroy(m);}
    // DontDestroyOnLoad only accepts root objects, hence the unparenting first; the template then
    // survives scene changes.
    go.transform.SetParent(null,false);UnityEngine.Object.DontDestroyOnLoad(go);
    Template t=new Template{Root=go,Source=pick.Prefab,Frame=Time.frameCount};templates[kind]=t;return t;
   }catch{if(go)UnityEngine.Object.Destroy(go);throw;}finally{UnityEngine.Object.Destroy(hidden);}
  }
  internal static GameObject Projectile(NativeAssetKind kind,UnitRef owner,Vector3 position,Vector3 direction){
   // Non-finite inputs and directions shorter than about 0.003 are rejected because LookRotation
   // needs a usable direction.
   if(!HulkCombat.Finite(position)||!HulkCombat.Finite(direction)||direction.sqrMagnitude<0.00001f)return null;
   return Clone(kind,owner,position,Quaternion.LookRotation(direction.normalized),true);
  }
  internal static void IgnoreFriends(GameObject projectile,UnitRef owner){
   foreach(Collider c in projectile.GetComponentsInChildren<Collider>(true)){
    // Each projectile collider is made to ignore every collider of living units on the owner's
    // team, then every collider under same-team shield systems.
    foreach(UnitRef u in World.Units.Where(u=>(bool)u.Unit && u.Team==owner.Team))foreach(Collider other in u.Unit.GetComponentsInChildren<Collider>(true))if(other && c)Physics.IgnoreCollision(c,other,true);
    foreach(CaptainShieldSystem s in UnityEngine.Object.FindObjectsOfType<CaptainShieldSystem>())if(s && s.Captain && s.Captain.Self.Team==owner.Team)foreach(Collider o in s.GetComponentsInChildren<Collider>(true))if(o && c)Physics.IgnoreCollision(c,o,true);
   }
  }
  internal static Quaternion Alignment(GameObject projectile,out Vector3 tip){
   // Projectile direction must always be along its visual projectile/weapon axis.
   Bounds b=new Bounds();bool any=false;
   // The 8 corners of each mesh's local bounds are carried through world space into the
   // projectile's own space, building one box over all meshes.
   foreach(MeshFilter f in projectile.GetComponentsInChildren<MeshFilter>(true)) if(f.sharedMesh){
    Bounds mb=f.sharedMesh.bounds;
    for(int i=0;i<8;i++){
     Vector3 p=mb.center+Vector3.Scale(mb.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
     p=projectile.transform.InverseTransformPoint(f.transform.TransformPoint(p));
     if(!any){b=new Bounds(p,Vector3.zero);any=true;}else b.Encapsulate(p);
    }
   }
   // The longest side of that box is taken as the flight axis, ties favoring z, then y; a box
   // sized (0.1, 0.1, 1.2) gives z.
   int axis=b.size.z>=b.size.x&&b.size.z>=b.size.y?2:b.size.y>=b.size.x?1:0;
   Vector3 main=axis==2?Vector3.forward:axis==1?Vector3.up:Vector3.right;
   // The first child named like a tip or arrowhead decides which end is the front; the axis flips
   // when that child lies behind the box center.
   foreach(Transform t in projectile.GetComponentsInChildren<Transform>(true))if(t!=projectile.transform && (t.name.ToLowerInvariant().Contains("tip") || t.name.ToLowerInvariant().Contains("arrowhead"))){if(Vector3.Dot(projectile.transform.InverseTransformPoint(t.position)-b.center,main)<0f)main=-main;break;}
   tip=b.center+(axis==2?main*b.extents.z:axis==1?main*b.extents.y:main*b.extents.x);
   // With no meshes the box stays zero-sized, so the axis is forward and the tip is the local
   // origin.
   return Quaternion.FromToRotation(main,Vector3.forward);
  }
  /// <summary>
  /// Resetting nextScan lets the next Scan run at once instead of waiting out the throttle.
  /// </summary>
  internal static void Clear(){foreach(Template t in templates.Values)if(t.Root)UnityEngine.Object.Destroy(t.Root);templates.Clear();picks.Clear();seen.Clear();nextScan=0f;}
 }

 internal static class NativeTemplateRules {
  /// <summary>
  /// A template prepared at frame 100 is not ready at frame 100, and is ready at frame 101 once its
  /// script count is 0.
  /// </summary>
  internal static bool Ready(int preparedFrame,int currentFrame,int pendingScripts)=>currentFrame>preparedFrame&&pendingScripts==0;
 }

 internal static class NativeTabsVfx {
  internal static GameObject Spawn(NativeAssetKind kind,Vector3 point,float scale=1f,float seconds=1f,Transform parent=null){
   // Effects are cosmetic, but leaked GameObjects destabilize the long live campaign.
   if(!World.InBattle || NativeVfxLifetime.Active>=Mathf.RoundToInt(100f*MarvelVfx.Budget)) return null;
   // Generated clean arrows/bullets are dozens of GameObjects per unit. The vivid cosmetic
   // path uses native muzzle flare, dust, arc and bright beam/fire/lightning/smoke/explosion.
   if(kind==NativeAssetKind.Impact)return null;
   GameObject go=NativeTabsAssets.Clone(kind,null,point,Quaternion.identity,false);if(!go)return null;
   // Scale multiplies the template's own scale within 0.12 to 4; parenting keeps the current world
   // position.
   go.transform.localScale*=Mathf.Clamp(scale,0.12f,4f);if(parent)go.transform.SetParent(parent,true);
   // The lifetime component is attached before activation so the effect is counted and timed from
   // its first frame.
   go.AddComponent<NativeVfxLifetime>().Begin(seconds);
   go.SetActive(true);
   // Smoke systems are switched to looping so they last until the lifetime ends.
   foreach(ParticleSystem c in go.GetComponentsInChildren<ParticleSystem>(true))if(c){if(kind==NativeAssetKind.Smoke){var main=c.main;main.loop=true;}c.Play(true);}
   return go;
  }
  internal static bool Arc(Vector3 from,Vector3 to,float width=0.055f,float seconds=0.18f)
   =>Stroke(NativeAssetKind.Lightning,from,to,width,seconds);
  internal static bool Beam(Vector3 from,Vector3 to,float width,float seconds)
   =>Stroke(NativeAssetKind.Beam,from,to,width,seconds);
  static bool Stroke(NativeAssetKind kind,Vector3 from,Vector3 to,float width,float seconds){
   if(!HulkCombat.Finite(from)||!HulkCombat.Finite(to))return false;
   GameObject go=Spawn(kind,from,1f,seconds);if(!go)return false;
   // The effect is pointed from start to end; a near-zero length falls back to pointing up.
   Vector3 delta=to-from;float length=delta.magnitude;go.transform.rotation=Quaternion.LookRotation(length>.001f?delta/length:Vector3.up);
   foreach(LineRenderer line in go.GetComponentsInChildren<LineRenderer>(true)){
    // At least two points are used; entries beyond the line's own count stay zero.
    int count=Math.Max(2,line.positionCount);Vector3[] local=new Vector3[count];line.GetPositions(local);
    // The original point spread along local z is measured so the authored sideways shape can be
    // reused at any length.
    float localLength=local.Max(v=>v.z)-local.Min(v=>v.z);line.useWorldSpace=true;line.positionCount=count;
    for(int j=0;j<count;j++){
     float amount=(float)j/(count-1);
     Vector3 offset=localLength>.001f?local[j]/localLength:Vector3.zero;offset.z=0;
     // Points are spaced evenly from start to end and offset by the authored x and y shape; the
     // wobble is 2.5 percent of length capped at 0.25, so 4 units gives 0.1.
     line.SetPosition(j,Vector3.Lerp(from,to,amount)+go.transform.rotation*offset*Mathf.Min(.25f,length*.025f));
    }
    line.widthMultiplier=Mathf.Clamp(width,.015f,.2f);
   }
   return true;
  }
 }

 public sealed class NativeVfxLifetime:MonoBehaviour{
  internal static int Active;float end;bool counted;
  /// <summary>
  /// Life is held within 0.04 to 15 seconds, and counted marks that this instance added to Active.
  /// </summary>
  internal void Begin(float life){end=Time.time+Mathf.Clamp(life,.04f,15f);Active++;counted=true;}
  /// <summary>
  /// Effects are also removed as soon as the battle ends, not only when their time runs out.
  /// </summary>
  void Update(){if(!World.InBattle||Time.time>=end)Destroy(gameObject);}
  /// <summary>
  /// Only instances that were counted decrement, and Active never goes below zero.
  /// </summary>
  void OnDestroy(){if(counted)Active=Math.Max(0,Active-1);counted=false;}
 }
}
