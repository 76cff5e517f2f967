/*
 * Keeps a list of projectiles in flight, together with helpers that read and write members by name
 * through reflection. ProjectileTracker.Refresh rebuilds Flights at most every 0.1 s. It finds
 * components of listed projectile types, resolved once through R, plus rigidbodies with
 * projectile-like names. It then estimates each one's velocity from physics, sampled motion or
 * reflected fields. R caches type, member and method lookups, so repeated name-based access does
 * not search again.
 */
namespace MarvelPrototype;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

internal sealed class FlightRef{public Transform Transform;public Rigidbody Body;public Component Marker;public UnitRef Owner;public Vector3 Velocity;}
internal static class ProjectileTracker{
    /// <summary>
    /// Between scans this holds the previous scan's results.
    /// </summary>
    public static readonly List<FlightRef> Flights=new List<FlightRef>();
    static readonly List<Type> types=new List<Type>();
    static readonly Dictionary<int,Sample> motion=new Dictionary<int,Sample>();
    struct Sample{internal Vector3 Position;internal float Time;}
    static float nextScan;static bool discovered;
    public static void Refresh(){
        if(Time.time<nextScan)return;nextScan=Time.time+.1f;
        // Type names are resolved only on the first scan. Names not found then are never retried.
        if(!discovered){discovered=true;foreach(var name in new[]{"MarvelPrototype.LokiEnergyProjectile","MarvelPrototype.WidowProjectile","MarvelPrototype.HawkeyeArrow","MarvelPrototype.CaptainBullet","MarvelPrototype.IronManProjectile","ProjectileHit","ProjectileEntity","ProjectileStick","ProjectileMovement","ProjectilePhysics","ProjectileHoming"}){var t=R.Type(name);if(t!=null&&typeof(Component).IsAssignableFrom(t)&&!types.Contains(t))types.Add(t);}}
        // seen deduplicates by transform. Typed markers are added first, so a name-matched
        // rigidbody already covered is skipped.
        Flights.Clear();var seen=new HashSet<int>();
        foreach(var type in types)foreach(Component marker in UnityEngine.Object.FindObjectsOfType(type))Add(marker,seen,false);
        foreach(Rigidbody body in UnityEngine.Object.FindObjectsOfType<Rigidbody>()){var n=body.name.ToLowerInvariant();if(n.Contains("arrow")||n.Contains("bolt")||n.Contains("projectile")||n.Contains("bullet")||n.Contains("cannonball"))Add(body,seen,true);}
    }
    static void Add(Component marker,HashSet<int> seen,bool fallback){
        if(!marker||!marker.gameObject.activeInHierarchy)return;
        // Looks for a body on the marker, then in its children, then in reflected fields named rig
        // or rigidbody.
        var body=marker.GetComponent<Rigidbody>()??marker.GetComponentInChildren<Rigidbody>()??R.Get<Rigidbody>(marker,"rig",null)??R.Get<Rigidbody>(marker,"rigidbody",null);
        // Name-matched rigidbodies that belong to a unit are not projectiles.
        if(fallback&&World.Get(marker)!=null)return;
        // A body belonging to a unit is dropped, so the marker's own transform is tracked instead.
        if(body&&World.Get(body)!=null)body=null;
        // The owner comes from the first non-null of these fields that maps to a unit.
        var owner=World.Get((R.Get(marker,"ownUnit")??R.Get(marker,"spawner")??R.Get(marker,"owner")??R.Get(marker,"unit")) as Component);
        var xf=body?body.transform:marker.transform;if(!seen.Add(xf.GetInstanceID()))return;
        var v=body?body.velocity:Vector3.zero;
        // Kinematic or slow projectiles: sample their actual travel since the previous scan.
        int key=xf.GetInstanceID();
        // For example, 2 m of travel over 0.1 s gives 20 m/s.
        if((!body||body.isKinematic||v.sqrMagnitude<1)&&motion.TryGetValue(key,out var last)&&Time.time>last.Time)v=(xf.position-last.Position)/(Time.time-last.Time);
        if(v.sqrMagnitude<1&&R.Get(marker,"velocity") is Vector3 mv)v=mv;
        // As a last resort, looks at Projectile-named behaviours for a velocity of at least 1 m/s,
        // or a speed above 1 along their direction or forward.
        if(v.sqrMagnitude<1)foreach(var behaviour in marker.GetComponents<MonoBehaviour>()){
            if(!behaviour||!behaviour.GetType().Name.StartsWith("Projectile"))continue;
            object behaviourVelocity=R.Get(behaviour,"velocity");
            if(behaviourVelocity is Vector3 directVelocity&&directVelocity.sqrMagnitude>=1){v=directVelocity;break;}
            float speed=R.Get(behaviour,"speed",R.Get(behaviour,"movementSpeed",0f));
            if(speed>1){v=R.Vector(R.Get(behaviour,"direction"),xf.forward).normalized*speed;break;}
        }
        motion[key]=new Sample{Position=xf.position,Time=Time.time};
        Flights.Add(new FlightRef{Transform=xf,Body=body,Marker=marker,Owner=owner,Velocity=v});
        // The sample table is dropped wholesale past 2048 entries. Velocities rebuild from the
        // next samples.
        if(motion.Count>2048)motion.Clear();
    }
}
internal static class R{
    /// <summary>
    /// Includes static and non-public members, so private fields of other code can be read.
    /// </summary>
    const BindingFlags Flags=BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
    static readonly Dictionary<Type,Dictionary<string,MemberInfo>> Members=new Dictionary<Type,Dictionary<string,MemberInfo>>();
    static readonly Dictionary<Type,Dictionary<string,MethodInfo[]>> Methods=new Dictionary<Type,Dictionary<string,MethodInfo[]>>();
    static readonly Dictionary<string,Type> Types=new Dictionary<string,Type>();

    public static Type Type(string name){Type cached;if(Types.TryGetValue(name,out cached))return cached;foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies()){Type type=assembly.GetType(name,false);if(type!=null){Types[name]=type;return type;}}return null;}
    /// <summary>
    /// Walks up the base types because private members of a base class are not returned for a
    /// derived type. Fields win over properties, and misses are cached as null.
    /// </summary>
    static MemberInfo Member(Type t,string name){Dictionary<string,MemberInfo> table;if(!Members.TryGetValue(t,out table))Members[t]=table=new Dictionary<string,MemberInfo>();MemberInfo cached;if(table.TryGetValue(name,out cached))return cached;for(Type c=t;c!=null;c=c.BaseType){cached=(MemberInfo)c.GetField(name,Flags)??c.GetProperty(name,Flags);if(cached!=null)break;}table[name]=cached;return cached;}
    /// <summary>
    /// Passing a Type reads a static member. Missing or write-only members give null.
    /// </summary>
    public static object Get(object obj,string name){if(obj==null)return null;var mi=Member(obj as Type??obj.GetType(),name);if(mi is FieldInfo f)return f.GetValue(obj is Type?null:obj);if(mi is PropertyInfo p&&p.CanRead)return p.GetValue(obj is Type?null:obj,null);return null;}
    /// <summary>
    /// Returns the fallback when the member is missing or its boxed value is not exactly T. For
    /// example, a double field read as float gives the fallback.
    /// </summary>
    public static T Get<T>(object obj,string name,T fallback=default(T)){var v=Get(obj,name);return v is T?(T)v:fallback;}
    /// <summary>
    /// Readonly fields and get-only properties are refused with false.
    /// </summary>
    public static bool Set(object obj,string name,object value){if(obj==null)return false;var mi=Member(obj as Type??obj.GetType(),name);if(mi is FieldInfo f&&!f.IsInitOnly){f.SetValue(obj is Type?null:obj,value);return true;}if(mi is PropertyInfo p&&p.CanWrite){p.SetValue(obj is Type?null:obj,value,null);return true;}return false;}
    /// <summary>
    /// Returns the first overload with the given parameter count, or any overload when count is
    /// negative. Argument types are not compared.
    /// </summary>
    public static MethodInfo Method(Type type,string name,int count=-1){if(type==null)return null;Dictionary<string,MethodInfo[]> table;if(!Methods.TryGetValue(type,out table))Methods[type]=table=new Dictionary<string,MethodInfo[]>();MethodInfo[] cached;if(!table.TryGetValue(name,out cached))table[name]=cached=type.GetMethods(Flags).Where(m=>m.Name==name).ToArray();for(int i=0;i<cached.Length;i++)if(count<0||cached[i].GetParameters().Length==count)return cached[i];return null;}
    public static object Call(object obj,string name,params object[] args){if(obj==null)return null;var m=Method(obj as Type??obj.GetType(),name,args.Length);return m==null?null:m.Invoke(obj is Type?null:obj,args);}
    /// <summary>
    /// Reports whether an enumerable yields at least one item, disposing the enumerator afterwards.
    /// </summary>
    public static bool Any(object obj){var e=obj as IEnumerable;if(e==null)return false;var en=e.GetEnumerator();try{return en.MoveNext();}finally{(en as IDisposable)?.Dispose();}}
    /// <summary>
    /// Reads x, y and z by name from any vector-like object. Missing parts keep the fallback's
    /// values.
    /// </summary>
    public static Vector3 Vector(object value,Vector3 fallback){if(value is Vector3 v)return v;if(value==null)return fallback;return new Vector3(Get(value,"x",fallback.x),Get(value,"y",fallback.y),Get(value,"z",fallback.z));}
    /// <summary>
    /// Strips by-ref so ref or out parameter types can be passed. Non-Vector3 types need a
    /// parameterless constructor.
    /// </summary>
    public static object VectorLike(Type type,Vector3 value){if(type.IsByRef)type=type.GetElementType();if(type==typeof(Vector3))return value;var o=Activator.CreateInstance(type);Set(o,"x",value.x);Set(o,"y",value.y);Set(o,"z",value.z);return o;}
    public static Component Component(object obj){return obj as Component;}
}
